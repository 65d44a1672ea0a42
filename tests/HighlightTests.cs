/*
 * Tests the badging of new features through the plug-in's commands and static helpers, against a
 * ribbon, status bar and help button built in the constructor. Commands read their answers from
 * Console.In, which Answer replaces and Dispose restores. Badge reads back the Highlight of the
 * one button with a given macro on a tab. RunDispatcher pumps the WPF dispatcher for a fixed time
 * so timers can fire on the test thread. InstallUpdateWithHighlights records an installed update 2
 * with a highlights file, five sessions and stored revisions of 1, before a test starts the
 * plug-in.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using Autodesk.AutoCAD.AcSeamless;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Ribbon;
using Autodesk.AutoCAD.StatusBar;
using Autodesk.Internal.Windows;
using Autodesk.Windows;
using Autodesk.Windows.Palettes;
using Xunit;

namespace Tests
{
    /// <summary>Badging what is new: the commands, the refresh, later tabs and the visited tabs.</summary>
    public class HighlightTests : IDisposable
    {
        private readonly TestHost host = new TestHost();
        /// <summary>
        /// Captured before any test swaps the input, so Dispose can put the original reader back.
        /// </summary>
        private readonly TextReader originalIn = Console.In;
        /// <summary>
        /// Both tabs hold an ID_Line button, so a badge meant for one tab can be checked not to
        /// appear on the other.
        /// </summary>
        private RibbonTab home, insert;
        private TrayItem isolate;

        public HighlightTests()
        {
            // The host's UI: a ribbon with two tabs, a help button and a status bar.
            home = Tab("Home", "ID_Line", "ID_Text");
            insert = Tab("Insert", "ID_Line", "ID_Block");
            // Home starts as the active tab, where the first test expects HighlightUI to act.
            ComponentManager.Ribbon = new RibbonControl { ActiveTab = home };
            ComponentManager.Ribbon.Tabs.Add(home);
            ComponentManager.Ribbon.Tabs.Add(insert);
            ComponentManager.HelpButton = new RibbonMenuButton();
            // The AcShowNew item under the help button is what lets HighlightNew badge the help
            // drop-down.
            ComponentManager.HelpButton.Items.Add(new ApplicationMenuItem { Id = "AcShowNew" });
            // Matched by HelpID: the highlights file names SB_Isolate for this tray item.
            isolate = new TrayItem { HelpID = "SB_Isolate" };
            var statusBar = new AppStatusBar();
            statusBar.TrayItems.Add(isolate);
            StatusBarService.CreateStatusBar(statusBar);
            // The host is process-wide, so an earlier test may already have opened a document; one
            // is added only when none is active.
            if (Application.DocumentManager.MdiActiveDocument == null)
                Application.DocumentManager.Add("Drawing1.dwg");
        }

        public void Dispose()
        {
            // The console is restored before the host is disposed.
            Console.SetIn(originalIn);
            host.Dispose();
        }

        /// <summary>
        /// Builds one panel with one row and one button per macro. Button Ids join the macro and
        /// the tab id, for example ID_Line_Home, so the same macro on two tabs gives two distinct
        /// buttons.
        /// </summary>
        private static RibbonTab Tab(string id, params string[] macros)
        {
            var source = new Autodesk.Windows.RibbonPanelSource();
            var row = new RibbonRowPanel();
            foreach (string macro in macros)
                row.Items.Add(new RibbonCommandButton { Id = macro + "_" + id, MenuMacroId = macro });
            source.MainPanelItemsView.Add(row);
            var tab = new RibbonTab { Id = id };
            tab.Panels.Add(new RibbonPanel { Source = source });
            return tab;
        }

        /// <summary>
        /// Walks panels, rows and buttons. Single throws if the macro is missing or appears twice
        /// on the tab, so each assertion is about exactly one button.
        /// </summary>
        private static HighlightMode Badge(RibbonTab tab, string macro) =>
            tab.Panels.SelectMany(p => p.Source.MainPanelItemsView).OfType<RibbonRowPanel>().SelectMany(r => r.Items).OfType<RibbonCommandButton>().Single(b => b.MenuMacroId == macro).Highlight;

        /// <summary>
        /// Each line of the string answers one prompt in turn, and an empty line is an empty
        /// answer.
        /// </summary>
        private static void Answer(string lines) => Console.SetIn(new StringReader(lines));

        /// <summary>Lets the host's UI thread run its timers for a while.</summary>
        private static void RunDispatcher(int milliseconds)
        {
            // PushFrame runs a nested loop until the timer's first tick clears Continue. Stopping
            // the timer inside the tick keeps it from firing again. For example,
            // RunDispatcher(600) pumps for about 600 ms.
            var frame = new DispatcherFrame();
            var stop = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(milliseconds) };
            stop.Tick += (s, e) => { stop.Stop(); frame.Continue = false; };
            stop.Start();
            Dispatcher.PushFrame(frame);
        }

        [Fact]
        public void HighlightUIAndUnhighlightUIBadgeAndClearTheButtonOnTheActiveTab()
        {
            RibbonServices.CreateRibbonPaletteSet();

            // Answering ID_Line badges the Home button as Busy. The Home ID_Text button and the
            // Insert ID_Line button stay plain.
            Answer("ID_Line\n");
            Commands.HighlightUI();
            Assert.Equal(HighlightMode.Busy, Badge(home, "ID_Line"));
            Assert.Equal(HighlightMode.NoHighlight, Badge(home, "ID_Text"));
            Assert.Equal(HighlightMode.NoHighlight, Badge(insert, "ID_Line"));

            // An empty answer clears nothing.
            Answer("\n");
            Commands.UnhighlightUI();
            Assert.Equal(HighlightMode.Busy, Badge(home, "ID_Line"));

            // Naming the macro again clears its badge.
            Answer("ID_Line\n");
            Commands.UnhighlightUI();
            Assert.Equal(HighlightMode.NoHighlight, Badge(home, "ID_Line"));
        }

        private void InstallUpdateWithHighlights()
        {
            // Items with UpdateVersion 2 belong to the installed update, and MFC item 1100 is from
            // version 1. HighlightNew later exposes only 1201 for OPTIONS.
            string file = Path.Combine(host.Folder, "acad.update");
            File.WriteAllText(file, @"<Highlights>
  <HighlightItem><UpdateVersion>2</UpdateVersion><ItemType>WPF</ItemType><TypeName>Autodesk.AutoCAD.Customization.RibbonCommandButton, HostStandIn</TypeName><MenuMacroID>ID_Text</MenuMacroID></HighlightItem>
  <HighlightItem><UpdateVersion>2</UpdateVersion><ItemType>WPF</ItemType><TypeName>Autodesk.AutoCAD.StatusBar.TrayItem, HostStandIn</TypeName><HelpID>SB_Isolate</HelpID><Reason>Animation</Reason></HighlightItem>
  <HighlightItem><UpdateVersion>2</UpdateVersion><ItemType>MFC</ItemType><Id>1201</Id><DialogId>OPTIONS</DialogId></HighlightItem>
  <HighlightItem><UpdateVersion>2</UpdateVersion><ItemType>WinForms</ItemType><Id>checkNew</Id><DialogId>PLOT</DialogId></HighlightItem>
  <HighlightItem><UpdateVersion>1</UpdateVersion><ItemType>MFC</ItemType><Id>1100</Id><DialogId>OPTIONS</DialogId></HighlightItem>
</Highlights>");
            // Update 2 is installed and there are five sessions, so the first run counts as done.
            // The stored revisions are 1 and 1, so update 2 is newer than what the last session
            // saw.
            host.Install(2, file);
            host.Sessions(5);
            host.StoredRevisions(1, 1);
        }

        [Fact]
        public void HighlightNewTurnsTheBadgesOfTheUpdateOnAndOff()
        {
            InstallUpdateWithHighlights();
            host.StartPlugin();
            RibbonServices.CreateRibbonPaletteSet();

            // No sets SHOWNEWSTATE to 0 and leaves the ribbon button plain.
            Answer("No\n");
            Commands.HighlightNew();
            Assert.Equal(0, Application.GetSystemVariable("SHOWNEWSTATE"));
            Assert.Equal(HighlightMode.NoHighlight, Badge(home, "ID_Text"));

            // Yes sets the variable to 1 and badges every kind of item in the file. The tray item
            // takes its Animation reason, and the help drop-down, MFC and WinForms items are
            // badged as well.
            Answer("Yes\n");
            Commands.HighlightNew();
            Assert.Equal(1, Application.GetSystemVariable("SHOWNEWSTATE"));
            Assert.Equal(HighlightMode.Highlight, Badge(home, "ID_Text"));
            Assert.Equal(HighlightMode.Animation, isolate.Highlight);
            Assert.Equal(HighlightMode.Highlight, ComponentManager.HelpButton.HighlightDropDown);
            Assert.Equal(new[] { 1201 }, PaletteService.AcSeamlessHost.GetMFCDialogHighlightItems("OPTIONS").Select(x => x.ItemId).ToArray());
            // WinForms badges come back as a map from control Id to the mode as an int.
            Assert.Equal((int)HighlightMode.Highlight, Highlighter.GetWinFormsDialogHighlightItems("PLOT")["checkNew"]);

            // The system variable set elsewhere turns the badges off too, and the host hears of it.
            bool told = false;
            // The handler is attached before the variable is set, so the event raised by that
            // change can be seen.
            PaletteService.AcSeamlessHost.HighlightStateChanged += (s, e) => told = true;
            Application.SetSystemVariable("SHOWNEWSTATE", 0);
            Assert.True(told);
            Assert.Equal(HighlightMode.NoHighlight, Badge(home, "ID_Text"));
            Assert.Equal(HighlightMode.NoHighlight, isolate.Highlight);
            Assert.Equal(HighlightMode.NoHighlight, ComponentManager.HelpButton.HighlightDropDown);
            // Clearing leaves no MFC items for OPTIONS at all, rather than items with a cleared
            // mode.
            Assert.Empty(PaletteService.AcSeamlessHost.GetMFCDialogHighlightItems("OPTIONS"));
        }

        [Fact]
        public void TabsLoadedOrActivatedLaterGetTheStoredBadges()
        {
            RibbonServices.CreateRibbonPaletteSet();
            // What the plug-in's RegisterRibbonEvents hooks once the ribbon is up.
            RibbonServices.RibbonPaletteSet.TabLoaded += Highlighter.RibbonPaletteSet_TabLoaded;
            RibbonServices.RibbonPaletteSet.TabActivated += Highlighter.RibbonPaletteSet_TabActivated;
            // A highlight set for a macro on a tab that is not active leaves its button plain for
            // now.
            Highlighter.SetRibbonHighlight("ID_Block", HighlightMode.Highlight);
            Assert.Equal(HighlightMode.NoHighlight, Badge(insert, "ID_Block"));

            // Activating Insert, then pumping for 600 ms, gives any delayed badging time to run
            // before the check.
            RibbonServices.RibbonPaletteSet.ActivateTab(insert);
            RunDispatcher(600);
            Assert.Equal(HighlightMode.Highlight, Badge(insert, "ID_Block"));

            // The visited tab's content is rebuilt and loaded again: it is badged at once.
            var rebuilt = Tab("Insert", "ID_Block");
            // The new panels hold fresh buttons with no badge. Raising TabLoaded for the already
            // visited tab must badge them at once, with no activation or dispatcher pumping.
            insert.Panels.Clear();
            insert.Panels.AddRange(rebuilt.Panels);
            RibbonServices.RibbonPaletteSet.OnTabLoaded(insert);
            Assert.Equal(HighlightMode.Highlight, Badge(insert, "ID_Block"));
        }

        [Fact]
        public void ADelayedRefreshRunsEachTimeItIsAsked()
        {
            host.StartPlugin();
            int refreshed = 0;
            EventHandler count = (s, e) => refreshed++;
            Highlight.HighlightRefreshed += count;
            // Each request is followed by a pause well past its 10 ms delay. Two requests must
            // refresh twice, so a finished delayed refresh must not block a later one.
            Highlight.RefreshHighlightsDelayed(10);
            RunDispatcher(300);
            Highlight.RefreshHighlightsDelayed(10);
            RunDispatcher(300);
            // The event is static, so the handler is removed to stop it counting in later tests.
            Highlight.HighlightRefreshed -= count;

            Assert.Equal(2, refreshed);
        }

        /// <summary>The host starts afresh: no tab has been seen in this process yet.</summary>
        private static void FreshVisitedTabs() =>
            typeof(BadgeAnimationsManager).GetField("visitedTabs", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);

        [Fact]
        public void VisitedTabsAreKeptInTheUpdateStateAndReadBack()
        {
            InstallUpdateWithHighlights();
            host.StartPlugin();
            // Insert is visited during tab animations. Terminate and a new start then check that
            // it is read back from the stored update state, not from memory.
            BadgeAnimationsManager.BeginTabAnimations("Insert");
            BadgeAnimationsManager.EndTabAnimations();

            AcSeamless.SeamlessObj.Terminate();
            host.StartPlugin();
            // Read back at the next start, even while the ribbon has no active tab yet.
            FreshVisitedTabs();
            ComponentManager.Ribbon.ActiveTab = null;
            BadgeAnimationsManager.BeginAnimations();
            BadgeAnimationsManager.EndAnimations();
            Assert.True(BadgeAnimationsManager.IsTabVisited("Insert"));

            // Enabling persistent animations empties the set. Insert counts as unvisited until
            // DeserializeVisitedTabs reads the stored list again.
            BadgeAnimationsManager.EnablePersistentAnimations();
            Assert.False(BadgeAnimationsManager.IsTabVisited("Insert"));
            Assert.True(BadgeAnimationsManager.DeserializeVisitedTabs());
            Assert.True(BadgeAnimationsManager.IsTabVisited("Insert"));

            // Persistent animations asked for before any tab was seen: the active tab animates too.
            FreshVisitedTabs();
            ComponentManager.Ribbon.ActiveTab = home;
            Assert.True(BadgeAnimationsManager.BeginTabAnimations("Home"));
            BadgeAnimationsManager.EndTabAnimations();
            BadgeAnimationsManager.DisablePersistentAnimations();
        }
    }
}
