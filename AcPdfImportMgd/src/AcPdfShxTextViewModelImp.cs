using System;

using Autodesk.AutoCAD.Underlay.PdfShxText;

internal partial class AcPdfShxTextViewModel
{
    public partial class ViewModelImp
    {
        /// <summary>
        /// Refills the definitions from the settings manager, one per native font definition with
        /// its enabled flag, and takes over the flags, sample text and threshold. No change is
        /// announced: the constructor runs this before any binding exists.
        /// </summary>
        unsafe public void rebuild()
        {
            m_definitions.Clear();
            for (int i = 0; i < m_settings->fontDefCount; i++)
            {
                m_definitions.Add(new AcPdfShxTextFontDefinition(&m_settings->fontDefs[i], m_settings->fontDefEnabled[i] != 0));
            }
            m_isCreateTextOnCurrentLayer = m_settings->isCreateTextOnCurrentLayer != 0;
            m_isBestFontMatch = m_settings->isBestFontMatch != 0;
            m_sampleText = new string(m_settings->sampleText);
            m_successThreshold = m_settings->successThreshold;
        }
    }
}
