/*
 * Makes one object the palette service's seamless host: construction registers it and relays the
 * highlight state and refresh events from Highlight as its own, dialog highlight lookups are
 * passed to Highlighter, and finalization clears the registration.
 */
using Autodesk.AutoCAD.EditorInput;
using Autodesk.Internal.Windows;
using Autodesk.Windows;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Windows.Controls;
using Autodesk.AutoCAD.Internal.Substitute;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Internal.PropertyInspector;

namespace Autodesk.AutoCAD.AcSeamless
{
    class HighlighterHost : Autodesk.Windows.Palettes.IAcSeamlessHost
    {
        // Constructor
        public HighlighterHost()
        {
            Autodesk.Windows.Palettes.PaletteService.AcSeamlessHost = this;

            // Subscribers receive the original sender and args; with no subscribers the
            // null-conditional call does nothing.
            Highlight.HighlightStateChanged += (sender, args) => { HighlightStateChanged?.Invoke(sender, args); };
            Highlight.HighlightRefreshed += (sender, args) => { HighlightRefreshed?.Invoke(sender, args); };
        }

        // Destructor
        ~HighlighterHost()
        {
            // Finalization unregisters the host by setting the service's host back to null.
            Autodesk.Windows.Palettes.PaletteService.AcSeamlessHost = null;
        }

        // Declaring IAcSeamlessHost API
        public List<Autodesk.Windows.Palettes.HighlightItemInfo> GetMFCDialogHighlightItems(string dialogName)
        {
            return Highlighter.GetMFCDialogHighlightItems(dialogName);
        }

        public event EventHandler HighlightStateChanged;
        public event EventHandler HighlightRefreshed;
    }
}
