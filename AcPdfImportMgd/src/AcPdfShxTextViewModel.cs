/*
 * Presents a settings manager, reached through a native pointer, as a read-only model for binding.
 * Each property and the PropertyChanged event forward to fields of a nested ViewModelImp. The
 * constructor stores the pointer in a new ViewModelImp and then calls rebuild on it before
 * returning. Disposing the view model disposes the ViewModelImp, which disposes its definition
 * collection only when that collection is disposable.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;

using Autodesk.AutoCAD.Underlay.PdfShxText;

internal partial class AcPdfShxTextViewModel : ISettingsModel, IDisposable
{
    // ISettingsModel Members

    virtual public event PropertyChangedEventHandler PropertyChanged {  add { m_imp.m_propertyChanged += value; }  remove { m_imp.m_propertyChanged -= value; }  }
    /// <summary>
    /// The same collection instance is returned on each call, so bound views see in-place changes
    /// to it.
    /// </summary>
    virtual public ObservableCollection<IFontDefinition> FontDefinitions { get { return m_imp.m_definitions; } }
    virtual public bool IsCreateTextOnCurrentLayer { get { return m_imp.m_isCreateTextOnCurrentLayer; } }
    virtual public bool IsBestFontMatch { get { return m_imp.m_isBestFontMatch; } }
    virtual public string SampleText { get { return m_imp.m_sampleText; } }
    virtual public uint SuccessThreshold { get { return m_imp.m_successThreshold; } }



    // Public members

    public unsafe AcPdfShxTextViewModel(AcPdfShxText.ISettingsManager* settings)
    {
        m_imp = new ViewModelImp(settings);
        // rebuild is called only after ViewModelImp's constructor has stored the settings pointer
        // and created the empty definition collection.
        m_imp.rebuild();
    }



    // Private members

    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            if (m_imp != null)
            {
                m_imp.Dispose();
            }
        }
    }

    public void Dispose()
    {
        Dispose(true); // true: safe to programmatically free both managed and unmanaged objects
        GC.SuppressFinalize(this); // we have been Disposed, do not call Finalize
    }


    // Internal member, not exposed to C# code
    private ViewModelImp m_imp;

    public partial class ViewModelImp : IDisposable
    {
        // Public members

        public ObservableCollection<IFontDefinition> m_definitions;
        /// <summary>
        /// The constructor does not set these three fields, so they stay false, false and 0 until
        /// they are assigned elsewhere.
        /// </summary>
        public bool m_isCreateTextOnCurrentLayer;
        public bool m_isBestFontMatch;
        public PropertyChangedEventHandler m_propertyChanged;
        public string m_sampleText;
        /// <summary>
        /// The pointer is stored as given and is not released by Dispose here.
        /// </summary>
        unsafe public AcPdfShxText.ISettingsManager* m_settings;
        public uint m_successThreshold;

        unsafe public ViewModelImp(AcPdfShxText.ISettingsManager* settings)
        {
            m_definitions = new ObservableCollection<IFontDefinition>();
            m_propertyChanged = null;
            m_sampleText = null;
            m_settings = settings;
        }
        unsafe public void notifyPropertyChanged(char* name) 
        {
            if (m_propertyChanged != null)
            {
                // name must point to a null-terminated buffer, because the string constructor
                // reads up to the first null character.
                m_propertyChanged(this, new PropertyChangedEventArgs(new string(name)));
            }
        }


        // Private members

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The as-cast yields null for a collection that does not implement IDisposable,
                // and in that case nothing is disposed.
                IDisposable definitions = m_definitions as IDisposable;
                if (definitions != null)
                {
                    definitions.Dispose();
                }
            }
        }

        public void Dispose()
        {
            Dispose(true); // true: safe to programmatically free both managed and unmanaged objects
            GC.SuppressFinalize(this); // we have been Disposed, do not call Finalize
        }
    };
}
