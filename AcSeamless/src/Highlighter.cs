/*
 * Records which user-interface items should be highlighted and applies those marks to the help
 * button, the ribbon, the status bar and WPF windows. It also keeps per-dialog lists that MFC and
 * WinForms dialogs read back through the getter methods. Each public setter first stores the
 * request in a static dictionary keyed by uid, then walks the live UI if it exists. Stored
 * requests are replayed later from event handlers: when a ribbon tab loads or activates, when the
 * module named by PointCloudModule loads, when the status bar becomes ready, or when a registered
 * WPF type raises its class-level event. Ribbon and status-bar changes are bracketed by
 * BadgeAnimationsManager begin and end calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Internal.Windows;
using Autodesk.Internal.Windows;
using System.Windows;
using Autodesk.Windows.Palettes;
using Autodesk.Windows;
using Autodesk.AutoCAD.Ribbon;
using Autodesk.AutoCAD.StatusBar;
using Autodesk.AutoCAD.Windows.Features;
using System.Windows.Controls;
using System.Windows.Threading;
using Autodesk.AutoCAD.AcSeamless.NativeMethods;

namespace Autodesk.AutoCAD.AcSeamless
{
    public static partial class Highlighter
    {
        /// <summary>
        /// Compared, ignoring case, as a suffix of each loaded module's file name in
        /// DynamicLinker_ModuleLoaded; a match replays every stored status-bar request.
        /// </summary>
        private static readonly string PointCloudModule = "AcPointCloud.crx";
        /// <summary>
        /// Id of the help-menu entry that mirrors the help button's drop-down highlight; matched
        /// ignoring case.
        /// </summary>
        private static readonly string HelpButtonId = "AcShowNew";
        /// <summary>
        /// Last mode set through SetHelpButtonHighlight, only ever Highlight or NoHighlight;
        /// HelpMenu_CollectionChanged reapplies it after the menu's items change.
        /// </summary>
        private static HighlightMode highlightHelpButton = HighlightMode.NoHighlight;
        /// <summary>
        /// Per dialog name, the MFC control ids and modes to highlight; created on the first
        /// SetMFCDialogHighlight call and handed out by reference.
        /// </summary>
        private static Dictionary<string, List<HighlightItemInfo>> highlightItemsMFC;
        /// <summary>
        /// Per dialog name, a map from control name to the highlight mode stored as its int value.
        /// </summary>
        private static Dictionary<string, Dictionary<string, int>> highlightItemsWinForms;
        /// <summary>
        /// Last requested mode per ribbon uid; null until the first SetRibbonHighlight, and the tab
        /// handlers do nothing while it is null. NoHighlight entries are kept, so replays also
        /// clear marks.
        /// </summary>
        private static Dictionary<string, HighlightMode> highlightItemsRibbon;
        /// <summary>
        /// Last requested mode per status-bar uid, replayed by DynamicLinker_ModuleLoaded; null
        /// until the first SetStatusBarHighlight.
        /// </summary>
        private static Dictionary<string, HighlightMode> highlightItemsStatusBar;
        /// <summary>
        /// Created on first use with a 200 ms interval and reused, delaying the highlight of an
        /// activated tab that hasn't been visited.
        /// </summary>
        private static DispatcherTimer tabActivatedTimer = null;
        /// <summary>
        /// Same as tabActivatedTimer but with a 500 ms interval, for the TabLoaded path.
        /// </summary>
        private static DispatcherTimer tabLoadedTimer = null;

        /// <summary>
        /// Tracks one WPF root type: the live root instance and, per control uid, the found control,
        /// its adorner position and its last requested mode. Weak references let closed windows be
        /// collected.
        /// </summary>
        class WPFHighlightData
        {
            public Type RootType
            {
                get; set;
            }
            /// <summary>
            /// Set by the class handler to the instance that raised the event most recently; null
            /// until one has, and reset to null once its target is collected.
            /// </summary>
            public WeakReference<FrameworkElement> RootInstance
            {
                get; set;
            }
            /// <summary>
            /// A null value means the uid isn't yet bound to a control in the current root; the
            /// class handler searches only for those.
            /// </summary>
            public Dictionary<string, WeakReference<FrameworkElement>> ControlInstances
            {
                get; set;
            }
            /// <summary>
            /// Fixed when the uid is first registered; later calls with another position don't
            /// change it.
            /// </summary>
            public Dictionary<string, Util.AdornerPosition> ControlHighlightPositions
            {
                get; set;
            }
            public Dictionary<string, HighlightMode> ControlHighlightModes
            {
                get; set;
            }
        }
        /// <summary>
        /// Keyed by the root WPF type passed to SetWPFItemHighlight; created on its first call.
        /// </summary>
        private static Dictionary<System.Type, WPFHighlightData> registeredHighlightTypes;

        //Help Button
        public static void SetHelpButtonHighlight(bool isActive)
        {
            // With no help button the request isn't even recorded, so a later CollectionChanged
            // has nothing to reapply.
            RibbonMenuButton helpButton = ComponentManager.HelpButton;
            if (helpButton == null)
            {
                return;
            }
            // Kept so HelpMenu_CollectionChanged can restore the drop-down mark after the menu is
            // rebuilt.
            highlightHelpButton = isActive ? HighlightMode.Highlight : HighlightMode.NoHighlight;
            BadgeAnimationsManager.BeginAnimations();
            helpButton.HighlightDropDown = highlightHelpButton;
            BadgeAnimationsManager.EndAnimations();
        }

        /// <summary>
        /// When the drop-down opens, copies the button's drop-down mode onto the first item whose
        /// Id matches HelpButtonId, so the entry inside the menu shows the same mark as the button,
        /// then stops.
        /// </summary>
        public static void HelpButton_DropDownOpened(object sender, EventArgs e)
        {
            RibbonMenuButton helpButton = ComponentManager.HelpButton;
            if (helpButton == null)
            {
                return;
            }
            foreach (RibbonItem item in helpButton.Items)
            {
                if (string.Equals(item.Id, HelpButtonId, StringComparison.OrdinalIgnoreCase))
                {
                    ApplicationMenuItem appMenuItem = item as ApplicationMenuItem;
                    appMenuItem.Highlight = helpButton.HighlightDropDown;
                    return;
                }
            }
        }

        /// <summary>
        /// On any change to the help menu's items, clears the drop-down mark and sets it back only
        /// if the HelpButtonId entry is still present, so removing that entry removes the badge.
        /// Does nothing while no highlight is requested.
        /// </summary>
        public static void HelpMenu_CollectionChanged(object sender, EventArgs e)
        {
            if (highlightHelpButton == HighlightMode.NoHighlight)
            {
                return;
            }
            RibbonMenuButton helpButton = ComponentManager.HelpButton;
            if (helpButton == null)
            {
                return;
            }
            helpButton.HighlightDropDown = HighlightMode.NoHighlight;
            foreach (RibbonItem item in helpButton.Items)
            {
                if (string.Equals(item.Id, HelpButtonId, StringComparison.OrdinalIgnoreCase))
                {
                    helpButton.HighlightDropDown = highlightHelpButton;
                    return;
                }
            }
        }

        //RibbonPaletteSet
        public static void RibbonPaletteSet_TabLoaded(object sender, EventArgs e)
        {
            // Only a loaded tab that is the active tab of a statically shown ribbon is handled
            // here; tabs loaded in the background or while the ribbon auto-hides are skipped.
            RibbonTab tab = sender as RibbonTab;
            if (tab == null || highlightItemsRibbon == null)
            {
                return;
            }

            RibbonControl ribbon = ComponentManager.Ribbon;
            if (ribbon == null)
            {
                return;
            }

            if (ribbon.AutoHideMode != RibbonAutoHideMode.Static)
            {
                return;
            }

            if (ribbon.ActiveTab != tab)
            {
                return;
            }

            // A tab already visited gets every stored mode at once; a first visit waits for the
            // timer and then goes through SetActiveTabHighlightWithAnimation, which adds the
            // per-tab animation bracket.
            if (BadgeAnimationsManager.IsTabVisited(tab.Id))
            {
                foreach (string uid in highlightItemsRibbon.Keys)
                {
                    SetTabHighlight(tab, uid, highlightItemsRibbon[uid]);
                }
            }
            else
            {
                if (tabLoadedTimer == null)
                {
                    tabLoadedTimer = new DispatcherTimer();
                    tabLoadedTimer.Interval = TimeSpan.FromMilliseconds(500);
                }
                // Each call adds a handler and the tick handler removes one and stops the timer,
                // so each start leads to one highlight pass.
                tabLoadedTimer.Tick += TabLoadedTimer_Tick;
                tabLoadedTimer.Start();
            }
        }

        /// <summary>
        /// Runs once per start: unhooks itself and stops the timer before highlighting, so a later
        /// Start needs a fresh subscription.
        /// </summary>
        private static void TabLoadedTimer_Tick(object sender, EventArgs e)
        {
            DispatcherTimer timer = sender as DispatcherTimer;
            if (timer != null)
            {
                timer.Tick -= TabLoadedTimer_Tick;
                timer.Stop();
                SetActiveTabHighlightWithAnimation();
            }
        }

        /// <summary>
        /// Same flow as TabLoaded but without the active-tab and auto-hide checks, and with the 200
        /// ms timer.
        /// </summary>
        public static void RibbonPaletteSet_TabActivated(object sender, EventArgs e)
        {
            RibbonTab tab = sender as RibbonTab;
            if (tab == null || highlightItemsRibbon == null)
            {
                return;
            }
            if (BadgeAnimationsManager.IsTabVisited(tab.Id))
            {
                foreach (string uid in highlightItemsRibbon.Keys)
                {
                    SetTabHighlight(tab, uid, highlightItemsRibbon[uid]);
                }
            }
            else
            {
                if (tabActivatedTimer == null)
                {
                    tabActivatedTimer = new DispatcherTimer();
                    tabActivatedTimer.Interval = TimeSpan.FromMilliseconds(200);
                }
                tabActivatedTimer.Tick += TabActivatedTimer_Tick;
                tabActivatedTimer.Start();
            }
        }

        private static void TabActivatedTimer_Tick(object sender, EventArgs e)
        {
            DispatcherTimer timer = sender as DispatcherTimer;
            if (timer != null)
            {
                timer.Tick -= TabActivatedTimer_Tick;
                timer.Stop();
                SetActiveTabHighlightWithAnimation();
            }
        }

        /// <summary>
        /// Applies every stored ribbon mode to whichever tab is active when the timer fires, which
        /// may differ from the tab that started the timer, inside BeginTabAnimations and
        /// EndTabAnimations keyed by that tab's Id.
        /// </summary>
        private static void SetActiveTabHighlightWithAnimation()
        {
            if (ComponentManager.Ribbon == null)
            {
                return;
            }

            RibbonTab tab = ComponentManager.Ribbon.ActiveTab;
            BadgeAnimationsManager.BeginTabAnimations(tab.Id);
                foreach (string uid in highlightItemsRibbon.Keys)
                {
                    SetTabHighlight(tab, uid, highlightItemsRibbon[uid]);
                }
            BadgeAnimationsManager.EndTabAnimations();
        }

        //Module Loaded event
        public static void DynamicLinker_ModuleLoaded(object sender, DynamicLinkerEventArgs e)
        {
            // Status-bar requests made before that module loads are applied again once it does;
            // any other module is ignored.
            if (highlightItemsStatusBar == null)
            {
                return;
            }

            if (e.FileName.EndsWith(PointCloudModule, StringComparison.OrdinalIgnoreCase))
            {
                foreach (string uid in highlightItemsStatusBar.Keys)
                {
                    SetStatusBarHighlightInternal(uid, highlightItemsStatusBar[uid]);
                }
            }
        }

        /// <summary>
        /// Stores the mode for uid, then applies it at once if the ribbon exists; otherwise the tab
        /// handlers apply it later. Clearing walks all tabs so a mark on any tab is removed;
        /// setting touches only the active tab and floating panels, leaving other tabs to be marked
        /// when they are activated.
        /// </summary>
        public static void SetRibbonHighlight(string uid, HighlightMode mode)
        {
            if (highlightItemsRibbon == null)
            {
                highlightItemsRibbon = new Dictionary<string, HighlightMode>();
            }
            highlightItemsRibbon[uid] = mode;
            if (RibbonServices.RibbonPaletteSet == null)
            {
                return;
            }
            RibbonControl ribbon = ComponentManager.Ribbon;
            if (ribbon == null)
            {
                return;
            }
            BadgeAnimationsManager.BeginAnimations();
            if (mode == HighlightMode.NoHighlight)
            {
                foreach (RibbonTab tab in ribbon.Tabs)
                {
                    SetTabHighlight(tab, uid, mode);
                }
            }
            else
            {
                SetTabHighlight(ribbon.ActiveTab, uid, mode);
                foreach (RibbonPanel panel in ribbon.FloatingPanels)
                {
                    SetPanelHighlight(panel, uid, mode);
                }
            }
            BadgeAnimationsManager.EndAnimations();
        }

        /// <summary>
        /// Applies one uid's mode to every panel of the tab; a null tab is ignored.
        /// </summary>
        public static void SetTabHighlight(RibbonTab tab, string uid, HighlightMode mode)
        {
            if (tab == null)
            {
                return;
            }
            foreach (RibbonPanel panel in tab.Panels)
            {
                SetPanelHighlight(panel, uid, mode);
            }
        }

        /// <summary>
        /// Searches the panel source's dialog launcher, main items and slide-out items for uid,
        /// setting the mode on each match. NoHighlight clears both panel flags whether or not uid
        /// was found. Otherwise a match anywhere marks the collapsed panel and a match in the
        /// slide-out part also marks the title bar; these flags are only turned on here.
        /// </summary>
        private static void SetPanelHighlight(RibbonPanel panel, string uid, HighlightMode mode)
        {
            RibbonPanelSource source = panel.Source;
            if (source == null)
            {
                return;
            }
            bool found = SetDialogLauncherHighlight(source.DialogLauncher, uid, mode);

            foreach (RibbonItem item in source.MainPanelItemsView)
            {
                // The |= keeps scanning after a match, so every matching item gets the mode.
                found |= SetPanelItemsHighlight(item, uid, mode);
            }
            bool foundInSlideOutPanel = false;
            foreach (RibbonItem item in source.SlideOutPanelItemsView)
            {
                foundInSlideOutPanel |= SetPanelItemsHighlight(item, uid, mode);
            }
            found |= foundInSlideOutPanel;
            if (mode == HighlightMode.NoHighlight)
            {
                panel.HighlightPanelTitleBar = false;
                panel.HighlightWhenCollapsed = false;
                return;
            }
            if (found)
            {
                panel.HighlightWhenCollapsed = true;
            }
            if (foundInSlideOutPanel)
            {
                panel.HighlightPanelTitleBar = true;
            }
        }

        /// <summary>
        /// The launcher is matched by MenuMacroId, not Id; a null item or one that isn't a
        /// DialogLauncher returns false.
        /// </summary>
        private static bool SetDialogLauncherHighlight(Autodesk.Windows.RibbonItem item, string uid, HighlightMode mode)
        {
            DialogLauncher dialogLauncher = item as DialogLauncher;
            if (dialogLauncher == null)
            {
                return false;
            }
            if (string.Equals(uid, dialogLauncher.MenuMacroId, StringComparison.OrdinalIgnoreCase))
            {
                dialogLauncher.Highlight = mode;
                return true;
            }
            return false;
        }

        /// <summary>
        /// A row panel is searched one level deep through its Items; any other item is tested
        /// directly.
        /// </summary>
        private static bool SetPanelItemsHighlight(Autodesk.Windows.RibbonItem item, string uid, HighlightMode mode)
        {
            bool found = false;
            if (item is RibbonRowPanel)
            {
                RibbonRowPanel rrp = item as RibbonRowPanel;
                foreach (RibbonItem childitem in rrp.Items)
                {
                    found |= SetRibbonItemHighlight(childitem, uid, mode);
                }
            }
            else
            {
                found = SetRibbonItemHighlight(item, uid, mode);
            }
            return found;
        }

        /// <summary>
        /// Picks the matching rule: command buttons by MenuMacroId, split buttons by Id and through
        /// their drop-down list, everything else by Id.
        /// </summary>
        private static bool SetRibbonItemHighlight(RibbonItem item, string uid, HighlightMode mode)
        {
            bool found = false;
            if (item is RibbonCommandButton)
            {
                found = SetCommandButtonHighlight(item as RibbonCommandButton, uid, mode);
            }
            else if (item is RibbonSplitButton)
            {
                found = SetSplitButtonHighlight(item as RibbonSplitButton, uid, mode);
            }
            else
            {
                found = SetItemHighlightById(item, uid, mode);
            }
            return found;
        }

        private static bool SetCommandButtonHighlight(RibbonCommandButton rcb, string uid, HighlightMode mode)
        {
            if (string.Equals(uid, rcb.MenuMacroId, StringComparison.OrdinalIgnoreCase))
            {
                rcb.Highlight = mode;
                return true;
            }
            return false;
        }

        /// <summary>
        /// The split button matches on its own Id, and each command button in its drop-down list is
        /// searched too; other item kinds in the list are skipped. A match in the list gives the
        /// arrow Animation for any mode but NoHighlight, e.g. a Highlight request on a list item
        /// shows as Animation on the arrow.
        /// </summary>
        private static bool SetSplitButtonHighlight(RibbonSplitButton rsb, string uid, HighlightMode mode)
        {
            bool found = false;
            if (string.Equals(uid, rsb.Id, StringComparison.OrdinalIgnoreCase))
            {
                rsb.Highlight = mode;
                found = true;
            }
            bool foundInDropList = false;
            foreach (RibbonItem item in rsb.Items)
            {
                RibbonCommandButton rcb = item as RibbonCommandButton;
                if (rcb != null)
                {
                    foundInDropList |= SetRibbonItemHighlight(rcb, uid, mode);
                }
            }
            if (foundInDropList)
            {
                rsb.HighlightDropDown = (mode == HighlightMode.NoHighlight ? HighlightMode.NoHighlight : HighlightMode.Animation);
            }
            found |= foundInDropList;
            return found;
        }

        /// <summary>
        /// Turns an on/off flag and optional mode name into a mode: inactive gives NoHighlight;
        /// active with a null or empty Reason gives Highlight; otherwise Reason is parsed as a
        /// case-sensitive HighlightMode name, and any text Enum.Parse rejects also gives Highlight.
        /// </summary>
        public static HighlightMode GetHighlightModeFromReason(bool isActive, string Reason)
        {
            HighlightMode mode = HighlightMode.NoHighlight;
            if (isActive)
            {
                if (string.IsNullOrEmpty(Reason))
                {
                    mode = HighlightMode.Highlight;
                }
                else
                {
                    try
                    {
                        mode = (HighlightMode)Enum.Parse(typeof(HighlightMode), Reason);
                    }
                    catch (Exception)
                    {
                        mode = HighlightMode.Highlight;
                    }
                }
            }
            return mode;
        }

        /// <summary>
        /// Fallback for item kinds without a specific rule; matched on Id ignoring case.
        /// </summary>
        private static bool SetItemHighlightById(Autodesk.Windows.RibbonItem item, string uid, HighlightMode mode)
        {
            if (string.Equals(uid, item.Id, StringComparison.OrdinalIgnoreCase))
            {
                item.Highlight = mode;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Stored before applying so DynamicLinker_ModuleLoaded can replay it.
        /// </summary>
        public static void SetStatusBarHighlight(string uid, HighlightMode mode)
        {
            if (highlightItemsStatusBar == null)
            {
                highlightItemsStatusBar = new Dictionary<string, HighlightMode>();
            }
            highlightItemsStatusBar[uid] = mode;
            SetStatusBarHighlightInternal(uid, mode);
        }
        
        /// <summary>
        /// Before the status bar exists, a handler capturing this uid and mode is attached to
        /// StatusBarIsReady; each call made before creation adds its own handler.
        /// </summary>
        static void SetStatusBarHighlightInternal(string uid, HighlightMode mode)
        {
            if (StatusBarService.IsStatusBarCreated)
            {
                SetStatusBarHighlightInternal_Helper(StatusBarService.StatusBar as AppStatusBar, uid, mode);
            }
            else
            {
                StatusBarService.StatusBarIsReady += delegate (object sender, EventArgs args)
                {
                    AppStatusBar statusBar = sender as AppStatusBar;
                    SetStatusBarHighlightInternal_Helper(statusBar, uid, mode);
                };
            }
        }

        /// <summary>
        /// Searches tray items by HelpID, then panes, overflow panes and additional items, setting
        /// the mode on each match; the animation bracket runs even when statusBar is null.
        /// </summary>
        private static void SetStatusBarHighlightInternal_Helper(AppStatusBar statusBar, string uid, HighlightMode mode)
        {
            bool found = false;
            BadgeAnimationsManager.BeginAnimations();
            if (statusBar != null)
            {
                foreach (TrayItem sbitem in statusBar.TrayItems)
                {
                    found |= SetStatusBarItemHighlight(sbitem, uid, mode);
                }
                foreach (Pane item in statusBar.Panes)
                {
                    found |= SetStatusBarPaneHighlight(item, uid, mode);
                }
                foreach (Pane item in statusBar.OverflowPanes)
                {
                    found |= SetStatusBarPaneHighlight(item, uid, mode);
                }
                // Among the additional items, the popup pane whose items come from
                // CustomizationItemsProvider (the last one if several) gets Animation, or
                // NoHighlight when clearing, but only when uid matched among those additional
                // items.
                PopupPane customizedItem = null;
                bool foundInAdditionalItems = false;
                foreach (Pane item in statusBar.AdditionalItems)
                {
                    foundInAdditionalItems |= SetStatusBarPaneHighlight(item, uid, mode);
                    PopupPane popupPane = item as PopupPane;
                    if (popupPane != null && popupPane.ItemsProvider is Autodesk.AutoCAD.Windows.CustomizationItemsProvider)
                    {
                        customizedItem = popupPane;
                    }
                }
                if (customizedItem != null && foundInAdditionalItems)
                {
                    customizedItem.Highlight = (mode == HighlightMode.NoHighlight ? HighlightMode.NoHighlight : HighlightMode.Animation);
                }
            }
            BadgeAnimationsManager.EndAnimations();

        }

        /// <summary>
        /// Matches on HelpID ignoring case; a null item returns false.
        /// </summary>
        private static bool SetStatusBarItemHighlight(StatusBarItem sbitem, string uid, HighlightMode mode)
        {
            if (sbitem != null && string.Equals(uid, sbitem.HelpID, StringComparison.OrdinalIgnoreCase))
            {
                sbitem.Highlight = mode;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Records uid for dialogName with its mode as an int. With show true it is added unless
        /// that id is already listed, so a repeat with another mode keeps the first mode. With show
        /// false the dialog's whole list is cleared regardless of uid, leaving an empty list; for
        /// an unknown dialog it does nothing.
        /// </summary>
        public static void SetMFCDialogHighlight(string dialogName, int uid, bool show = true, HighlightMode mode = HighlightMode.NoHighlight)
        {
            if (highlightItemsMFC == null)
            {
                highlightItemsMFC = new Dictionary<string, List<HighlightItemInfo>>();
            }
            if (highlightItemsMFC.ContainsKey(dialogName))
            {
                if (show)
                {
                    if (highlightItemsMFC[dialogName].Any(item => item.ItemId == uid))
                    {
                        return;
                    }
                    highlightItemsMFC[dialogName].Add(new HighlightItemInfo(uid,Convert.ToInt32(mode)));
                }
                else
                {
                    highlightItemsMFC[dialogName].Clear();
                }
            }
            else
            {
                if (show)
                {
                    highlightItemsMFC[dialogName] = new List<HighlightItemInfo>(){ new HighlightItemInfo(uid, Convert.ToInt32(mode)) };
                }
            }
        }

        /// <summary>
        /// Returns the stored list itself, so callers see later changes; null when the name is null
        /// or was never recorded, and an empty list after a clear.
        /// </summary>
        public static List<HighlightItemInfo> GetMFCDialogHighlightItems(string dialogName)
        {
            if (highlightItemsMFC != null && dialogName != null && highlightItemsMFC.ContainsKey(dialogName))
            {
                return highlightItemsMFC[dialogName];
            }
            return null;
        }

        /// <summary>
        /// Unlike the MFC list, a repeat overwrites the control's mode, and NoHighlight is stored
        /// as its int value rather than removing the entry.
        /// </summary>
        public static void SetWinFormsDialogHighlight(string dialogName, string controlName, HighlightMode mode = HighlightMode.NoHighlight)
        {
            if (highlightItemsWinForms == null)
            {
                highlightItemsWinForms = new Dictionary<string, Dictionary<string, int>>();
            }
            if (!highlightItemsWinForms.ContainsKey(dialogName))
            {
                highlightItemsWinForms.Add(dialogName, new Dictionary<string, int>());
            }
            highlightItemsWinForms[dialogName][controlName] = Convert.ToInt32(mode);
        }

        /// <summary>
        /// Returns the stored dictionary itself; null when the name is null or never recorded.
        /// </summary>
        public static Dictionary<string, int> GetWinFormsDialogHighlightItems(string dialogName)
        {
            if (highlightItemsWinForms != null && dialogName != null && highlightItemsWinForms.ContainsKey(dialogName))
            {
                return highlightItemsWinForms[dialogName];
            }
            return null;
        }

        /// <summary>
        /// Registers uid under a root WPF type, storing its mode and adorner position, then redraws
        /// text adorners on roots whose uids are all bound. Binding of controls to uids happens in
        /// the class handler. The only value returned is true.
        /// </summary>
        public static bool SetWPFItemHighlight(Type controlType, string uid, HighlightMode mode, string position)
        {
            if(registeredHighlightTypes == null)
            {
                registeredHighlightTypes = new Dictionary<Type, WPFHighlightData>();
            }
            // TopRight unless position is given; Enum.Parse throws on text that isn't an
            // AdornerPosition name.
            Util.AdornerPosition AdornerPos = Util.AdornerPosition.TopRight;
            if(!string.IsNullOrEmpty(position))
            {
                AdornerPos = (Util.AdornerPosition)Enum.Parse(typeof(Util.AdornerPosition),position);
            }

            //first time to handle the control type of uid
            if (!registeredHighlightTypes.ContainsKey(controlType))
            {
                // On the first request for a type, its tracking entry is created and a class
                // handler registered, once per type, so it also runs for instances created later.
                registeredHighlightTypes.Add(controlType, new WPFHighlightData()
                {
                    RootType = controlType,
                    RootInstance = null,
                    ControlInstances= new Dictionary<string, WeakReference<FrameworkElement>>(),
                    ControlHighlightPositions= new Dictionary<string, Util.AdornerPosition>(),
                    ControlHighlightModes= new Dictionary<string, HighlightMode>(),
                });

                //find the UI loaded event
                RoutedEvent LoadedEvent = null;
                // Windows hook Loaded and user controls hook SizeChanged; any other type gets an
                // entry but no handler, so its RootInstance stays null and nothing is drawn for
                // it.
                if(typeof(Window).IsAssignableFrom(controlType))
                {
                    LoadedEvent = Window.LoadedEvent;
                }
                else if(typeof(UserControl).IsAssignableFrom(controlType))
                {
                    LoadedEvent = UserControl.SizeChangedEvent;
                }
                //set the highlight fro new instance when it gets created/loaded
                if (LoadedEvent != null)
                {
                    EventManager.RegisterClassHandler(controlType, LoadedEvent, new RoutedEventHandler((sender, e) =>
                    {
                        FrameworkElement Instance = sender as FrameworkElement;
                        // The instance that loads last is kept. A new instance, such as a window
                        // opened again, unbinds every uid so its controls are searched below.
                        if(registeredHighlightTypes[controlType].RootInstance == null)
                        {
                            registeredHighlightTypes[controlType].RootInstance = new WeakReference<FrameworkElement>(Instance);
                        }
                        else
                        {
                            FrameworkElement ExistingInstance = null;
                            if (!registeredHighlightTypes[controlType].RootInstance.TryGetTarget(out ExistingInstance) || ExistingInstance != Instance)
                            {
                                registeredHighlightTypes[controlType].RootInstance = new WeakReference<FrameworkElement>(Instance);
                                foreach (string key in registeredHighlightTypes[controlType].ControlInstances.Keys.ToList())
                                    registeredHighlightTypes[controlType].ControlInstances[key] = null;
                            }
                        }
                        // Only unbound uids are looked up in the instance through
                        // Util.FindChildByUID; a uid not found stays null and is tried again on
                        // the next event, e.g. a later SizeChanged once the control exists.
                        foreach(string key in registeredHighlightTypes[controlType].ControlInstances.Keys.ToList())
                        {
                            if(registeredHighlightTypes[controlType].ControlInstances[key] == null)
                            {
                                FrameworkElement ControlInstance = Util.FindChildByUID(Instance, key) as FrameworkElement;
                                if (ControlInstance != null)
                                {
                                    registeredHighlightTypes[controlType].ControlInstances[key] = new WeakReference<FrameworkElement>(ControlInstance);
                                    // Uses the mode last requested for this uid.
                                    UIHighlighter.Highlight(ControlInstance, (registeredHighlightTypes[controlType].ControlHighlightModes[key] != HighlightMode.NoHighlight), UIHighlighter.AdornerType.Text, registeredHighlightTypes[controlType].ControlHighlightPositions[key]);
                                }
                            }
                        }
                    }));
                }
            }

            //Add UID to registeredHighlightTypes
            if (!registeredHighlightTypes[controlType].ControlInstances.ContainsKey(uid))
            {
                // A new uid starts unbound; its position is recorded only here.
                registeredHighlightTypes[controlType].ControlInstances.Add(uid, null);
                registeredHighlightTypes[controlType].ControlHighlightPositions.Add(uid, AdornerPos);
            }
            // The mode is overwritten on each call, so the last request wins.
            registeredHighlightTypes[controlType].ControlHighlightModes[uid] = mode;

            //for beginning of the session when the dialog is already loaded, in this case, we need to try to set the highlight manually again.
            foreach (KeyValuePair<System.Type, WPFHighlightData> entry in registeredHighlightTypes)
            {
                // Every registered type is revisited, not only controlType. A live root is redrawn
                // only when all its uids are bound; with uid A bound and B still null, nothing for
                // that type is redrawn in this call.
                if(entry.Value.RootInstance != null)
                {
                    FrameworkElement Instance = null;
                    if (entry.Value.RootInstance.TryGetTarget(out Instance))
                    {
                        if(!entry.Value.ControlInstances.Values.Any(x=>x == null))
                        {
                            foreach(KeyValuePair<string, WeakReference<FrameworkElement>> item in entry.Value.ControlInstances)
                            {
                                FrameworkElement ControlInstance = null;
                                // Each bound control gets its own uid's last requested mode.
                                if (item.Value.TryGetTarget(out ControlInstance))
                                {
                                    UIHighlighter.Highlight(ControlInstance, (entry.Value.ControlHighlightModes[item.Key] != HighlightMode.NoHighlight), UIHighlighter.AdornerType.Text, entry.Value.ControlHighlightPositions[item.Key]);
                                }
                            }
                        }
                    }
                    else
                    {
                        // A collected root drops all its uids, positions and modes; the type stays
                        // registered, so a later call for it reuses the existing class handler.
                        entry.Value.RootInstance = null;
                        entry.Value.ControlInstances.Clear();
                        entry.Value.ControlHighlightPositions.Clear();
                        entry.Value.ControlHighlightModes.Clear();
                    }
                }
            }
            return true;
        }
    }
}
