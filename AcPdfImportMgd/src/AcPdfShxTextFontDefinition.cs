/*
 * Holds one SHX font and big font pairing as a read-only object that views can bind to. Every
 * property and the PropertyChanged event forward to a private FontDefImp, which owns the field
 * values and the list of subscribers. An instance is built from explicit names and paths, from a
 * native font definition pointer, or by copying another instance, and op_Assign copies field
 * values between existing instances. The value constructor derives a lower-case sort key from the
 * two font names. Disposing the outer object disposes its FontDefImp.
 */
using System;
using System.Windows.Media.Imaging; // PresentationCore.dll
using System.ComponentModel;

using Autodesk.AutoCAD.Underlay.PdfShxText;

internal partial class AcPdfShxTextFontDefinition : IFontDefinition, IDisposable
{
    // Properties

    virtual public string BigFontName { get { return m_imp.m_bigFontName; } }
    virtual public string BigFontPath { get { return m_imp.m_bigFontPath; } }
    virtual public string CacheDwgPath { get { return m_imp.m_cacheDwgPath; } }
    virtual public bool IsEnabled { get { return m_imp.m_isEnabled; } }
    virtual public string ShxFontName { get { return m_imp.m_shxFontName; } }
    virtual public string ShxFontPath { get { return m_imp.m_shxFontPath; } }
    virtual public string SortKey { get { return m_imp.m_sortKey; } }
    /// <summary>
    /// Subscribers are stored on the inner FontDefImp, so a call to its notifyPropertyChanged
    /// reaches handlers that were added through this event.
    /// </summary>
    virtual public event PropertyChangedEventHandler PropertyChanged 
    {  
        add { m_imp.m_propertyChanged += value; } 
        remove { m_imp.m_propertyChanged -= value; } 
    }
    // Public members

    public AcPdfShxTextFontDefinition(AcPdfShxTextFontDefinition other)
    {
        // A default FontDefImp is created before the null check, so a null source still gives a
        // usable object with null names and paths and a disabled state.
        m_imp = new FontDefImp();
        if (other != null)
        {
            // Values are copied into this object's own FontDefImp rather than shared with the
            // source, so a later op_Assign on either object leaves the other unchanged.
            m_imp.op_Assign(other.m_imp);
        }
    }
    public AcPdfShxTextFontDefinition(string bigFontName, string bigFontPath, string cacheDwgPath, bool isEnabled, string shxFontName, string shxFontPath)
    {
        m_imp = new FontDefImp(bigFontName, bigFontPath, cacheDwgPath, isEnabled, shxFontName, shxFontPath);
    }
    unsafe public AcPdfShxTextFontDefinition(AcPdfShxText.FontDef* fd, bool isEnabled)
    {
        m_imp = new FontDefImp(fd, isEnabled);
    }


    [System.Runtime.CompilerServices.SpecialName]
    public AcPdfShxTextFontDefinition op_Assign(AcPdfShxTextFontDefinition other)
    {
        // Assigning an object to itself skips the copy, and returning this lets the result be used
        // directly in another expression.
        if (this != other)  // (pointer) identity comparison
        {
            m_imp.op_Assign(other.m_imp);
        }
        return this;
    }



    // Private members

    protected virtual void Dispose(bool disposing)
    {
        // Only the explicit Dispose path releases the inner object, and a call with false releases
        // nothing.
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
    private FontDefImp m_imp;

    private partial class FontDefImp : IDisposable
    {
        // Public members

        public string m_bigFontName;
        public string m_bigFontPath;
        public string m_cacheDwgPath;
        public bool m_isEnabled;
        public BitmapSource m_preview;
        /// <summary>
        /// Holds the handlers added through the outer PropertyChanged event, and op_Assign does not
        /// copy it, so each object keeps its own subscribers.
        /// </summary>
        public PropertyChangedEventHandler m_propertyChanged;
        public string m_sampleText;
        public string m_shxFontName;
        public string m_shxFontPath;
        public string m_sortKey;

        public FontDefImp(string bigFontName, string bigFontPath, string cacheDwgPath, bool isEnabled, string shxFontName, string shxFontPath)
        {
            m_bigFontName = bigFontName;
            m_bigFontPath = bigFontPath;
            m_cacheDwgPath = cacheDwgPath;
            m_isEnabled = isEnabled;
            m_preview = null;
            m_propertyChanged = null;
            m_sampleText = null;
            m_shxFontName = shxFontName;
            m_shxFontPath = shxFontPath;
            // For example, SHX name "TXT" with a null big font name gives "txt" and "?", so the
            // key is "txt-?", and lower-casing makes ordering by this key ignore case.
            string shxLc = (string.IsNullOrEmpty(shxFontName)) ? "?" : shxFontName.ToLowerInvariant();
            string uniLc = (string.IsNullOrEmpty(bigFontName)) ? "?" : bigFontName.ToLowerInvariant();
            m_sortKey = string.Format("{0}-{1}", shxLc, uniLc);
        }

        public FontDefImp()
        {
            m_bigFontName = null;
            m_bigFontPath = null;
            m_cacheDwgPath = null;
            m_isEnabled = false;
            m_preview = null;
            m_propertyChanged = null;
            m_sampleText = null;
            m_shxFontName = null;
            m_shxFontPath = null;
            m_sortKey = string.Empty;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public FontDefImp op_Assign(FontDefImp other)
        {
            if (this != other)  // (pointer) identity comparison
            {
                m_bigFontName = other.m_bigFontName;
                m_bigFontPath = other.m_bigFontPath;
                m_cacheDwgPath = other.m_cacheDwgPath;
                m_isEnabled = other.m_isEnabled;
                // The preview bitmap reference is shared between both objects, not duplicated.
                m_preview = other.m_preview;
                m_sampleText = other.m_sampleText;
                m_shxFontName = other.m_shxFontName;
                m_shxFontPath = other.m_shxFontPath;
                m_sortKey = other.m_sortKey;
            }
            return this;
        }
        unsafe public void notifyPropertyChanged(char* name) 
        {
            if (m_propertyChanged != null)
            {
                // new string(char*) reads up to the first null character, so name must point to a
                // null-terminated buffer, and handlers receive the inner FontDefImp as the sender.
                m_propertyChanged(this, new PropertyChangedEventArgs(new string(name)));
            }
        }



        // Private members

        protected virtual void Dispose(bool disposing)
        {
        }

        public void Dispose()
        {
            Dispose(true); // true: safe to programmatically free both managed and unmanaged objects
            GC.SuppressFinalize(this); // we have been Disposed, do not call Finalize
        }
    };
}
