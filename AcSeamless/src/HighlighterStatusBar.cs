using System;
using Autodesk.AutoCAD.StatusBar;
using Autodesk.Internal.Windows;

namespace Autodesk.AutoCAD.AcSeamless
{
    public static partial class Highlighter
    {
        /// <summary>
        /// Panes match on their help id, as tray items do; the popup button of a customized pane is
        /// badged by the caller.
        /// </summary>
        private static bool SetStatusBarPaneHighlight(Pane pane, string uid, HighlightMode mode)
        {
            return SetStatusBarItemHighlight(pane, uid, mode);
        }
    }
}
