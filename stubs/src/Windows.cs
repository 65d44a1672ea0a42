// Stand-in for the host's ribbon, palette and badge UI (the host is the CAD program that loads
// the plug-ins). Plain objects that hold the state the parts set and raise the events the host
// raises; nothing is drawn. WPF-typed members have no WPF-typed backing field, so these classes
// load where WPF is missing. Only the members that the parts call.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;

namespace Autodesk.Internal.Windows
{
    /// <summary>How a UI item is badged; Off is another name for no badge.</summary>
    public enum HighlightMode
    {
        NoHighlight = 0,
        Off = NoHighlight,
        Highlight,
        Animation,
        Busy,
    }

    /// <summary>Whether new badges animate.</summary>
    public static class Badge
    {
        public static bool EnableAnimations { get; set; }
    }

    /// <summary>Puts a badge adorner on a WPF element.</summary>
    public static class UIHighlighter
    {
        public enum AdornerType
        {
            Text,
        }

        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<object, object> badged = new System.Runtime.CompilerServices.ConditionalWeakTable<object, object>();

        public static void Highlight(FrameworkElement element, bool show, AdornerType type, Autodesk.AutoCAD.Internal.Windows.Util.AdornerPosition position)
        {
            badged.Remove(element);
            if (show)
                badged.Add(element, position);
        }
    }
}

namespace Autodesk.AutoCAD.Internal.Windows
{
    public static class Util
    {
        public enum AdornerPosition
        {
            TopLeft,
            TopRight,
            BottomLeft,
            BottomRight,
        }

        /// <summary>The first element in the visual tree below root whose Uid is uid, or null.</summary>
        public static DependencyObject FindChildByUID(DependencyObject root, string uid)
        {
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i++)
            {
                DependencyObject child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
                if (child is UIElement element && element.Uid == uid)
                    return child;
                DependencyObject found = FindChildByUID(child, uid);
                if (found != null)
                    return found;
            }
            return null;
        }
    }
}

namespace Autodesk.Windows
{
    using Autodesk.Internal.Windows;

    public class RibbonItem
    {
        public string Id { get; set; }
        public HighlightMode Highlight { get; set; }
        public bool IsInitialized { get; private set; }

        public event EventHandler Initialized;

        /// <summary>The host calls this once the item is built.</summary>
        public void Initialize()
        {
            IsInitialized = true;
            Initialized?.Invoke(this, EventArgs.Empty);
        }
    }

    public class ApplicationMenuItem : RibbonItem
    {
    }

    public class RibbonMenuButton : RibbonItem
    {
        public ObservableCollection<RibbonItem> Items { get; } = new ObservableCollection<RibbonItem>();
        public HighlightMode HighlightDropDown { get; set; }

        public event EventHandler DropDownOpened;

        /// <summary>The host calls this when the user opens the drop-down.</summary>
        public void OpenDropDown() => DropDownOpened?.Invoke(this, EventArgs.Empty);
    }

    public class RibbonSplitButton : RibbonMenuButton
    {
    }

    public class RibbonRowPanel : RibbonItem
    {
        public List<RibbonItem> Items { get; } = new List<RibbonItem>();
    }

    /// <summary>A panel's content: its dialog launcher, main items and slide-out items.</summary>
    public class RibbonPanelSource
    {
        public RibbonItem DialogLauncher { get; set; }
        public List<RibbonItem> MainPanelItemsView { get; } = new List<RibbonItem>();
        public List<RibbonItem> SlideOutPanelItemsView { get; } = new List<RibbonItem>();
    }

    public class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; }
        public bool HighlightPanelTitleBar { get; set; }
        public bool HighlightWhenCollapsed { get; set; }
    }

    public class RibbonTab
    {
        public string Id { get; set; }
        public List<RibbonPanel> Panels { get; } = new List<RibbonPanel>();
    }

    public enum RibbonAutoHideMode
    {
        Static,
        PanelTitles,
        TabTitles,
    }

    public class RibbonControl
    {
        private Delegate loaded;

        public List<RibbonTab> Tabs { get; } = new List<RibbonTab>();
        public List<RibbonPanel> FloatingPanels { get; } = new List<RibbonPanel>();
        public RibbonTab ActiveTab { get; set; }
        public RibbonAutoHideMode AutoHideMode { get; set; }
        public bool IsLoaded { get; private set; }

        public event RoutedEventHandler Loaded
        {
            add { loaded = Delegate.Combine(loaded, value); }
            remove { loaded = Delegate.Remove(loaded, value); }
        }

        /// <summary>The host calls this once the ribbon is shown.</summary>
        public void Load()
        {
            IsLoaded = true;
            loaded?.DynamicInvoke(this, null);
        }
    }

    public static class ComponentManager
    {
        public static RibbonControl Ribbon { get; set; }
        public static RibbonMenuButton HelpButton { get; set; }
        public static bool IsDialogLauncherButtonWide { get; set; }
    }
}

namespace Autodesk.Windows.Palettes
{
    /// <summary>A badged control of an MFC dialog: its control ID and badge mode.</summary>
    public class HighlightItemInfo
    {
        public int ItemId { get; }
        public int Mode { get; }

        public HighlightItemInfo(int itemId, int mode)
        {
            ItemId = itemId;
            Mode = mode;
        }
    }

    /// <summary>What the host asks of the plug-in that badges its dialogs.</summary>
    public interface IAcSeamlessHost
    {
        List<HighlightItemInfo> GetMFCDialogHighlightItems(string dialogName);
        event EventHandler HighlightStateChanged;
        event EventHandler HighlightRefreshed;
    }

    public static class PaletteService
    {
        public static IAcSeamlessHost AcSeamlessHost { get; set; }
    }
}

namespace Autodesk.AutoCAD.Ribbon
{
    using Autodesk.Windows;

    public class RibbonCommandButton : RibbonItem
    {
        public string MenuMacroId { get; set; }
    }

    public class DialogLauncher : RibbonItem
    {
        public string MenuMacroId { get; set; }
    }

    /// <summary>The palette that holds the ribbon; it tells when a tab is loaded or activated.</summary>
    public class RibbonPaletteSet
    {
        public event EventHandler TabLoaded;
        public event EventHandler TabActivated;

        /// <summary>The stand-in's tabs are built with their content, so nothing is left to load.</summary>
        public void LoadInvisibleTabContents() { }

        /// <summary>The host calls this when a tab's content is built; the tab is the sender.</summary>
        public void OnTabLoaded(RibbonTab tab) => TabLoaded?.Invoke(tab, EventArgs.Empty);

        /// <summary>The host calls this when the user activates a tab; the tab is the sender.</summary>
        public void ActivateTab(RibbonTab tab)
        {
            ComponentManager.Ribbon.ActiveTab = tab;
            TabActivated?.Invoke(tab, EventArgs.Empty);
        }
    }

    public static class RibbonServices
    {
        public static RibbonPaletteSet RibbonPaletteSet { get; private set; }

        public static event EventHandler RibbonPaletteSetCreated;

        /// <summary>The host calls this when it creates the ribbon palette.</summary>
        public static RibbonPaletteSet CreateRibbonPaletteSet()
        {
            RibbonPaletteSet = new RibbonPaletteSet();
            RibbonPaletteSetCreated?.Invoke(RibbonPaletteSet, EventArgs.Empty);
            return RibbonPaletteSet;
        }
    }

    public static class RibbonUtilContent
    {
        /// <summary>Whether the help menu offers the new highlights.</summary>
        public static bool NewHighlightsAvaliable { get; set; }
    }
}

namespace Autodesk.AutoCAD.Windows
{
    /// <summary>Provides the items of the status bar's customization menu.</summary>
    public class CustomizationItemsProvider
    {
    }
}

namespace Autodesk.AutoCAD.StatusBar
{
    using Autodesk.Internal.Windows;

    public class StatusBarItem
    {
        public string HelpID { get; set; }
        public HighlightMode Highlight { get; set; }
    }

    public class TrayItem : StatusBarItem
    {
    }

    public class Pane : StatusBarItem
    {
    }

    public class PopupPane : Pane
    {
        public object ItemsProvider { get; set; }
    }

    public class AppStatusBar
    {
        public List<TrayItem> TrayItems { get; } = new List<TrayItem>();
        public List<Pane> Panes { get; } = new List<Pane>();
        public List<Pane> OverflowPanes { get; } = new List<Pane>();
        public List<Pane> AdditionalItems { get; } = new List<Pane>();
    }

    public static class StatusBarService
    {
        public static bool IsStatusBarCreated => StatusBar != null;
        public static object StatusBar { get; private set; }

        public static event EventHandler StatusBarIsReady;

        /// <summary>The host calls this when its status bar is built; the bar is the sender.</summary>
        public static void CreateStatusBar(AppStatusBar statusBar)
        {
            StatusBar = statusBar;
            StatusBarIsReady?.Invoke(statusBar, EventArgs.Empty);
        }
    }
}
