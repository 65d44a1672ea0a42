using System;

using Autodesk.AutoCAD.Underlay.PdfShxText;

internal partial class AcPdfShxTextFontDefinition
{
    private partial class FontDefImp
    {
        /// <summary>
        /// Copies the names and paths out of the native definition (null pointers give empty
        /// strings), so the native memory need not outlive this object.
        /// </summary>
        unsafe public FontDefImp(AcPdfShxText.FontDef* fd, bool isEnabled)
            : this(new string(fd->bigFontName), new string(fd->bigFontPath), new string(fd->cacheDwgPath), isEnabled, new string(fd->shxFontName), new string(fd->shxFontPath))
        {
        }
    }
}
