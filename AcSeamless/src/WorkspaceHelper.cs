/*
 * Finds where a ribbon panel is referenced across the workspaces of a CustomizationSection.
 * GetWSReferencesOf walks each workspace, its ribbon tabs and each tab's panel references,
 * skipping null collections, and yields one PanelReferenceInfo per reference whose PanelId equals
 * panelID.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Customization;

namespace Autodesk.AutoCAD.AcSeamless
{
    static class WorkspaceHelper
    {
        /// <summary>
        /// TabName holds the tab's TabId, not a display name.
        /// </summary>
        public struct PanelReferenceInfo
        {
            public string                           WorkspaceName { get; set; }
            public string                           TabName { get; set; }
            public WSRibbonPanelSourceReference     PanelReference { get; set; }
        }

        /// <summary>
        /// An iterator: nothing runs until the result is enumerated, and a panel placed in several
        /// tabs or workspaces yields one entry for each. string.Equals makes the match ordinal and
        /// case-sensitive.
        /// </summary>
        public static IEnumerable<PanelReferenceInfo> GetWSReferencesOf(CustomizationSection cui, string panelID)
        {
            if (cui.Workspaces != null)
            {
                // Go over each workspace in the cui we care about
                foreach (Workspace src in cui.Workspaces)
                {
                    if (src.WorkspaceRibbonRoot != null && src.WorkspaceRibbonRoot.WorkspaceTabs != null)
                    {
                        // Go over each tab in the workspace
                        foreach (WSRibbonTabSourceReference wsTab in src.WorkspaceRibbonRoot.WorkspaceTabs)
                        {
                            if (wsTab.Panels != null)
                            {
                                // Go over each panel reference in the tab
                                foreach (WSRibbonPanelSourceReference panelRef in wsTab.Panels)
                                {
                                    if (panelRef.PanelId.Equals(panelID))
                                    {
                                        yield return new PanelReferenceInfo
                                        {
                                            WorkspaceName = src.Name,
                                            TabName = wsTab.TabId,
                                            PanelReference = panelRef
                                        };
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
