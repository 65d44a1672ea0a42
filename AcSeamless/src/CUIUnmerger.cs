/*
 * Reverts ribbon and workspace customizations that earlier updates merged into the current
 * locale's menu files, one update revision at a time from the newest down. UnmergeCUIX picks each
 * profile's menu file and calls RunUnmerge once per revision to undo. RunUnmerge loads the file
 * into the CUI field, the ribbon and workspace passes edit that section in place, and the file is
 * saved only when every pass reports success. Elements a pass finds emptied are removed, and
 * elements that still hold content keep their place with their update version stepped back by one.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Autodesk.AutoCAD.Customization;
using static Autodesk.AutoCAD.AcSeamless.Updates;

namespace Autodesk.AutoCAD.AcSeamless
{
    internal partial class CUIUnmerger
    {
        /// <summary>
        /// Section loaded by RunUnmerge and shared by the unmerge passes, so it must be set before
        /// any of them runs; each RunUnmerge call replaces it with a freshly loaded copy of the
        /// file.
        /// </summary>
        private CustomizationSection CUI;

        #region Static methods


        /// <summary>
        /// Returns false if any revision fails to unmerge or save, but still works through the
        /// remaining revisions and profiles; any exception aborts the whole run and yields false.
        /// </summary>
        public static bool UnmergeCUIX(PerProductUpdateState updState, string taskFileName)
        {
            
            try
            {
                Logger.Log(Logger.LOGLEVEL.LOGDEBUG, "[Seamless] Unmerging CUI...");
                var success = true;

                var currentLocale = Utils.GetCurrentLocale();
                // Only profiles whose language code equals the current locale's LCID are
                // processed.
                var profileList = updState.ProfileInfo.Where(x => x.LanguageCode == currentLocale.LCID);
                foreach (ProfileData profile in profileList)
                {
                    var menuFile = profile.MenuFile;

                    if(!string.IsNullOrEmpty(menuFile))
                    { 

                        // A menu file given without an extension is given .cuix, so a name such as
                        // menu becomes menu.cuix.
                        if(string.IsNullOrEmpty(Path.GetExtension(menuFile)))
                        {
                            menuFile += ".cuix";
                        }

                        // Outside vanilla AutoCAD, each menu file is unmerged only for the task
                        // file that belongs to it.
                        if(!Utils.IsVanillaAutoCAD())
                        {
                            var menuFileName = Path.GetFileName(menuFile).ToLower();
                            var rootMenuFileName = string.Format("{0}.cuix", Utils.GetRootProductName());

                            bool isAutoCADProfile = true;

                            // An explicit flag on the profile wins; otherwise the profile counts
                            // as the AutoCAD one when its lower-cased menu file name equals the
                            // root product name with .cuix appended.
                            if(profile.IsAutoCADProfile.HasValue)
                            {
                                isAutoCADProfile = profile.IsAutoCADProfile.Value;
                            }
                            else
                            {
                                isAutoCADProfile = menuFileName.Equals(rootMenuFileName);
                            }

                             // Reduced, the test skips an AutoCAD profile unless the task file is
                             // the root product's .task file, and skips any other profile unless
                             // the task file is the current product's lower-cased .task file.
                             if ((!isAutoCADProfile || 
                                    !taskFileName.Equals(string.Format("{0}.task", Utils.GetRootProductName())) 
                                    )
                                    &&
                                 (isAutoCADProfile ||
                                    !taskFileName.Equals(string.Format("{0}.task", NativeMethods.UserData.GetProductName()?.ToLower())))
                                    )
                            {
                                        Logger.Log(Logger.LOGLEVEL.LOGTRACE, string.Format("Skipping unmerge for {0}", menuFile));
                                        continue;
                            }
                        }

                        var unmerger = new CUIUnmerger();
                        // Missing revision values count as 0.
                        uint PrevRev = updState.UpdatesPrevRevValue.HasValue ? updState.UpdatesPrevRevValue.Value : 0;
                        uint CurrRev = updState.UpdatesCurrRevValue.HasValue ? updState.UpdatesCurrRevValue.Value : 0;

                        // Revisions are undone newest first and CurrRev itself is kept: with
                        // PrevRev 5 and CurrRev 2 the loop reverts 5, 4 and 3, and when PrevRev is
                        // not above CurrRev nothing runs. Each RunUnmerge call reloads the file,
                        // so each revision starts from what the previous call saved.
                        for (uint r = PrevRev; r > CurrRev; r--)
                        {
                            success &= unmerger.RunUnmerge(menuFile, r,taskFileName);
                            Logger.Log(Logger.LOGLEVEL.LOGTRACE,  string.Format("Removed Update {0} from {1}", r, menuFile));
                        }
                    }
                }

                return success;
            }
            catch (Exception)
            {
                return false;
            }
        }
        #endregion

        #region instance methods

        /// <summary>
        /// Loads srcFile, applies the three passes for one revision and writes the file back only
        /// if all of them report success; a revision of 0 does nothing and returns false.
        /// </summary>
        public bool RunUnmerge(string srcFile,uint revertVersion, string taskFileName)
        {
            if (revertVersion <= 0) return false;

            CUI = new CustomizationSection(srcFile);
            if (CUI == null) return false;

            Logger.Log(Logger.LOGLEVEL.LOGDEBUG, string.Format("[Seamless] Unmerging {0}...",srcFile));
            // &= evaluates every pass even after one fails, so later passes still edit the
            // in-memory section, though nothing is saved then.
            bool success =  RunUnmergeRibbonMenuItem(revertVersion,taskFileName);
            success &= RunUnmergeRibbon(revertVersion,taskFileName);
            success &= RunUnmergeWorkspace(revertVersion,taskFileName);

            if(success)
            {
                success = CUI.Save();
            }

            return success;
        }

        /// <summary>
        /// Strips from item, depth first, every child tagged with revertVersion that ends up empty.
        /// Returns true when no children are left or item exposes no Items collection, so the
        /// caller may remove item itself; children with other versions stay and keep item alive.
        /// </summary>
        bool RecurseUnmergeRibbon(RibbonItem item, uint revertVersion)
        {
            var pi = item.GetType().GetProperty("Items");
            var items = pi?.GetValue(item) as CustomizationCollection;

            if (items != null)
            {
                //Need to copy the list here as we are removing items from the collection here..will get invalid as the indexes are off
                var recurseItems = from x in items.Cast<RibbonItem>().ToList() where x.Revision.UpdateVersion == revertVersion select x;
                foreach (var i in recurseItems)
                {
                    if (RecurseUnmergeRibbon(i, revertVersion))
                    {
                        // The parent's user version is read before the removal and written back
                        // after it, so that value is the same after the removal as before it.
                        var userVersion = item.Revision != null ? item.Revision.UserVersion : 0;
                        // Removal looks up the child's ElementID in the live collection, not its
                        // position in the copied list.
                        items.RemoveAt(items.IndexOf(i.ElementID));
                        if(item.Revision != null)
                        {
                            item.Revision.SerializedUserVersion = userVersion;
                        }

                        Logger.Log(Logger.LOGLEVEL.LOGTRACE, string.Format("{0} of type {1} removed.", i.ElementID, i.GetType().ToString()));
                    }
                    else
                    {
                        //Merged in previously..but not by Seamless...
                        i.Revision.SerializedUpdateVersion = (int)revertVersion - 1;
                        // Stepping back from revision 1 gives version 0, at which point the update
                        // type is reset to UpdateType_None as well.
                        if (i.Revision.SerializedUpdateVersion == 0)
                            i.Revision.SerializedUpdateType = UpdateType.UpdateType_None;

                        Logger.Log(Logger.LOGLEVEL.LOGTRACE, string.Format("{0} of type {1} version reverted to {2}.", i.ElementID, i.GetType().ToString(), i.Revision.SerializedUpdateVersion));
                    }
                }

                // True only when every child was removed.
                return items.Count == 0;
            }

            return true;
        }

        /// <summary>
        /// Handles top-level ribbon sources tagged with both this revision and this task file:
        /// emptied ones are dropped from the RibbonRoot collection matching their type, and the
        /// rest are stepped back one version. Always returns true.
        /// </summary>
        bool RunUnmergeRibbon(uint revertVersion,string taskFileName)
        {
            // The list is materialized up front because the loop removes elements from the
            // collections it was gathered from.
            var updates = RibbonHelper.GetUpdateElements(CUI, (int)revertVersion).Cast<RibbonItem>().ToList();

            foreach (var item in updates.Where(x => RibbonMerger.IsRibbonSourceType(x) && 
                                                        x.Revision != null && 
                                                        x.Revision.UpdateVersion == revertVersion && 
                                                        x.Revision.UpdateSource == taskFileName))
            {
                if (RecurseUnmergeRibbon(item, revertVersion))
                {
                    if (item is RibbonPanelSource)
                        CUI.MenuGroup.RibbonRoot.RibbonPanelSources.Remove((item as RibbonPanelSource));
                    else if (item is RibbonTabSource)
                        CUI.MenuGroup.RibbonRoot.RibbonTabSources.Remove((item as RibbonTabSource));
                    else if (item is RibbonTabSelector)
                        CUI.MenuGroup.RibbonRoot.RibbonTabSelectors.Remove((item as RibbonTabSelector));


                    Logger.Log(Logger.LOGLEVEL.LOGTRACE, string.Format("{0} of type {1} removed.", item.ElementID, item.GetType().ToString()));

                }
                else
                {
                    //Merged in previously..but not by Seamless...
                    item.Revision.SerializedUpdateVersion = (int)revertVersion - 1;
                    // At version 0 the update source is cleared as well as the type, unlike the
                    // child case in RecurseUnmergeRibbon.
                    if(item.Revision.SerializedUpdateVersion == 0)
                    {
                        item.Revision.SerializedUpdateType = UpdateType.UpdateType_None;
                        item.Revision.SerializedUpdateSource = null;
                    }

                    Logger.Log(Logger.LOGLEVEL.LOGTRACE, string.Format("{0} of type {1} version reverted to {2}.", item.ElementID, item.GetType().ToString(), item.Revision.SerializedUpdateVersion));

                }

            }


            return true;
        }

        /// <summary>
        /// Works in two stages. It first gathers matching workspaces, their matching tabs and those
        /// tabs' matching panels. It then removes or reverts them bottom up, panels before tabs
        /// before workspaces, so each container's emptiness check sees the removals below it.
        /// Always returns true.
        /// </summary>
        bool RunUnmergeWorkspace(uint revertVersion, string taskFileName)
        {
            var updates = new List<CustomizationElement>();

            foreach(Workspace ws in CUI.Workspaces)
            {
                if (ws.Revision != null &&
                    ws.Revision.UpdateVersion == revertVersion &&
                    ws.Revision.UpdateSource == taskFileName)
                {
                    updates.Add(ws);
                    // Tabs and panels are visited only under a workspace that itself matches; a
                    // missing ribbon root or panel list is treated as empty.
                    foreach (WSRibbonTabSourceReference tab in ws.WorkspaceRibbonRoot?.WorkspaceTabs ?? new WorkspaceRibbonTabCollection())
                    {
                        if (tab.Revision != null &&
                            tab.Revision.UpdateVersion == revertVersion &&
                            tab.Revision.UpdateSource == taskFileName)
                        {
                            updates.Add(tab);
                            foreach (WSRibbonPanelSourceReference panel in tab.Panels ?? new WorkspaceRibbonPanelCollection())
                            {
                                // Panels match on version alone; their update source is not
                                // compared.
                                if (panel.Revision.UpdateVersion == revertVersion)
                                {
                                    updates.Add(panel);
                                }
                            }
                        }
                    }
                }
            }


            // Kept containers are stepped back to the previous revision, so reverting revision 3
            // marks them 2.
            var ver = (int) revertVersion - 1;
            // Maps each tab that loses a panel to its user version as read before its first panel
            // removal, for restoring in the tab stage.
            Dictionary<WSRibbonTabSourceReference, int> tabRefDic = new Dictionary<WSRibbonTabSourceReference, int>();
            foreach (var panelRef in updates.Where(x => x is WSRibbonPanelSourceReference).Cast<WSRibbonPanelSourceReference>())
            {
                var p = panelRef.Parent as WSRibbonTabSourceReference;
                if (!tabRefDic.ContainsKey(p))
                    tabRefDic.Add(p,p.Revision != null ? p.Revision.UserVersion : 0 );
                p.Panels.Remove(panelRef);

            }

            // Same for the ribbon roots of processed tabs; a root's value is restored only when
            // its workspace survives.
            Dictionary<WSRibbonRoot, int> updateableRoots = new Dictionary<WSRibbonRoot, int>();
            foreach (var tabRef in updates.Where(x => x is WSRibbonTabSourceReference).Cast<WSRibbonTabSourceReference>())
            {
                var p = tabRef.Parent as WSRibbonRoot;
                if (!updateableRoots.ContainsKey(p))
                    updateableRoots.Add(p, p.Revision != null ? p.Revision.UserVersion : 0);
                // A tab emptied by the panel stage is dropped; one still holding panels is kept
                // and reverted.
                if (tabRef.Panels.Count == 0)
                {
                    p.WorkspaceTabs.Remove(tabRef);
                }
                else
                {
                    tabRef.Revision.SerializedUpdateVersion = ver;
                    // Only tabs that lost panels have a recorded user version, and it is restored
                    // on both the reference and its tab source.
                    if (tabRefDic.ContainsKey(tabRef))
                    {
                        if(tabRef.TabSource != null && tabRef.TabSource.Revision != null)
                        {
                            tabRef.TabSource.Revision.SerializedUserVersion = tabRefDic[tabRef];
                        }
                        tabRef.Revision.SerializedUserVersion = tabRefDic[tabRef];
                    }
                }
            }

            foreach (var wsroot in updates.Where(x => x is Workspace).Cast<Workspace>())
            {
                // Workspace emptiness is judged by its ribbon tabs alone.
                if (wsroot.WorkspaceRibbonRoot.WorkspaceTabs.Count == 0)
                {
                    CUI.Workspaces.Remove(wsroot);
                }
                else
                {
                    wsroot.Revision.SerializedUpdateVersion = ver;
                    wsroot.WorkspaceRibbonRoot.Revision.SerializedUpdateVersion = ver;
                    if (updateableRoots.ContainsKey(wsroot.WorkspaceRibbonRoot))
                    {
                        wsroot.WorkspaceRibbonRoot.Revision.SerializedUserVersion = updateableRoots[wsroot.WorkspaceRibbonRoot];
                    }
                }

            }

            return true;
        }
        #endregion
    }
}
