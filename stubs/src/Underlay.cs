// Stand-in for the host's PDF-import settings (the host is the CAD program that loads the
// plug-ins): the interfaces its settings dialog binds, and its native settings as plain unmanaged
// structs with only the fields that the wrappers read.
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Autodesk.AutoCAD.Underlay.PdfImport
{
    /// <summary>The PDF-import settings as the host's dialog binds them.</summary>
    public interface IImportModel
    {
    }

    /// <summary>The host's native PDF-import settings.</summary>
    public struct IAcPdfImportSettings
    {
    }
}

namespace Autodesk.AutoCAD.Underlay.PdfShxText
{
    /// <summary>One SHX font that PDF text may be recognized as.</summary>
    public interface IFontDefinition : INotifyPropertyChanged
    {
        string BigFontName { get; }
        string BigFontPath { get; }
        string CacheDwgPath { get; }
        bool IsEnabled { get; }
        string ShxFontName { get; }
        string ShxFontPath { get; }
        string SortKey { get; }
    }

    /// <summary>The SHX text recognition settings as the host's dialog binds them.</summary>
    public interface ISettingsModel : INotifyPropertyChanged
    {
        ObservableCollection<IFontDefinition> FontDefinitions { get; }
        bool IsCreateTextOnCurrentLayer { get; }
        bool IsBestFontMatch { get; }
        string SampleText { get; }
        uint SuccessThreshold { get; }
    }

    /// <summary>The host's native SHX text recognition settings.</summary>
    public static class AcPdfShxText
    {
        /// <summary>A font definition; texts are null-terminated UTF-16 strings.</summary>
        public unsafe struct FontDef
        {
            public char* shxFontName;
            public char* shxFontPath;
            public char* bigFontName;
            public char* bigFontPath;
            public char* cacheDwgPath;
        }

        /// <summary>The settings: fontDefCount definitions with an enabled flag each, and the options.</summary>
        public unsafe struct ISettingsManager
        {
            public FontDef* fontDefs;
            public byte* fontDefEnabled;
            public int fontDefCount;
            public byte isCreateTextOnCurrentLayer;
            public byte isBestFontMatch;
            public char* sampleText;
            public uint successThreshold;
        }
    }
}
