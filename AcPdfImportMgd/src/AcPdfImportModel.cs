using System;
using Autodesk.AutoCAD.Underlay.PdfImport;

/// <summary>
/// Wraps a raw pointer to native import settings; this class never allocates or frees what it
/// points to, so the caller keeps ownership and must keep it alive while the model is used.
/// </summary>
internal unsafe class AcPdfImportModel : IImportModel, IDisposable
{
    public AcPdfImportModel(IAcPdfImportSettings* pSettings)
    {
        m_pSettings = pSettings;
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



    // Internal member, not exposed to C# code
    private IAcPdfImportSettings* m_pSettings;
}
