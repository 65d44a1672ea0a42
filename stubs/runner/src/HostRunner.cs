// Stand-in for the host (the CAD program that loads the plug-ins): the shortest runner that does
// the host's part. It sets up the host's settings under one data folder, builds a small ribbon and
// status bar, loads the plug-in assembly named on its command line, starts its extension
// application, then reads command names from standard input, one a line (prompts read the lines
// after them), runs each and prints the ribbon and status-bar items that carry a badge. At the end
// of input it terminates the plug-in.
//   mono HostRunner.exe PLUGIN.dll [DATA_FOLDER]
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Ribbon;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.StatusBar;
using Autodesk.Internal.Windows;
using Autodesk.Windows;

static class HostRunner
{
    const string RegistryRoot = @"Software\HostStandIn\R25.0";
    const string ProductKey = RegistryRoot + @"\ACAD-8001:409";

    static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: HostRunner.exe PLUGIN.dll [DATA_FOLDER]");
            return 2;
        }
        // By default the data folder beside the sources (stubs/runner/data), three up from bin/Debug/net48.
        string data = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "data"));
        SetUpHost(data);
        BuildUI();

        Assembly plugin = Assembly.LoadFrom(args[0]);
        Type[] types;
        try { types = plugin.GetTypes(); }
        catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
        // The host looks only at the public classes; others may not even load here (WPF fields).
        types = types.Where(t => t.IsPublic && t.IsClass).ToArray();
        var applications = types.Where(t => typeof(IExtensionApplication).IsAssignableFrom(t) && !t.IsAbstract)
            .Select(t => (IExtensionApplication)Activator.CreateInstance(t)).ToList();
        foreach (var application in applications)
            Report("Initialize", () => application.Initialize());

        // Start-up is over: the host opens a drawing and shows its ribbon.
        Autodesk.AutoCAD.Internal.Utils.LeaveStartupUi();
        Application.DocumentManager.Add("Drawing1.dwg");
        Report("RibbonPaletteSetCreated", () => RibbonServices.CreateRibbonPaletteSet());
        Report("Idle", Application.RaiseIdle);

        var commands = types.SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static))
            .Where(m => m.GetCustomAttribute<CommandMethodAttribute>() != null)
            .Where(m => m.GetCustomAttributes<EnvVarExistsConditionAttribute>().All(c => c.IsMet))
            .ToDictionary(m => m.GetCustomAttribute<CommandMethodAttribute>().GlobalName, StringComparer.OrdinalIgnoreCase);
        Console.WriteLine("Commands: " + string.Join(", ", commands.Keys));

        while (true)
        {
            Console.Write("\nCommand: ");
            string line = Console.ReadLine()?.Trim();
            if (line == null)
                break;
            if (line.Length == 0)
                continue;
            if (!commands.TryGetValue(line, out MethodInfo command))
            {
                Console.WriteLine($"Unknown command \"{line}\".");
                continue;
            }
            Report(command.Name, () => command.Invoke(null, null));
            PrintBadges();
        }
        Console.WriteLine();
        foreach (var application in applications)
            Report("Terminate", () => application.Terminate());
        return 0;
    }

    /// <summary>Runs one step of the host's; an exception is reported and the host goes on.</summary>
    static void Report(string step, Action action)
    {
        try
        {
            action();
        }
        catch (Exception e)
        {
            while (e is TargetInvocationException && e.InnerException != null)
                e = e.InnerException;
            Console.WriteLine($"[host] {step} failed: {e.GetType().Name}: {e.Message}");
        }
    }

    /// <summary>The host's folders, registry keys and product, and the installed update with its highlights.</summary>
    static void SetUpHost(string data)
    {
        HostApplicationServices.SetUp(data, ProductKey);
        using (var update = Registry.LocalMachine.CreateSubKey(RegistryRoot + @"\ACAD-8001\ProductInfo\HostStandIn 2025 Update 1"))
        {
            update.SetValue("SPNum", "1");
            update.SetValue("HighlightsFile", Path.Combine(data, "Update", "acad.update"));
        }
    }

    /// <summary>A ribbon with a Home and an Insert tab, a help button and a status bar.</summary>
    static void BuildUI()
    {
        var ribbon = new RibbonControl();
        foreach (var tab in new[] { new[] { "Home", "ID_Line", "ID_Circle", "ID_Text" }, new[] { "Insert", "ID_Insert", "ID_Xref" } })
        {
            var source = new Autodesk.Windows.RibbonPanelSource();
            var row = new RibbonRowPanel();
            row.Items.AddRange(tab.Skip(1).Select(macro => new RibbonCommandButton { Id = macro.Substring(3), MenuMacroId = macro }));
            source.MainPanelItemsView.Add(row);
            var ribbonTab = new RibbonTab { Id = tab[0] };
            ribbonTab.Panels.Add(new RibbonPanel { Source = source });
            ribbon.Tabs.Add(ribbonTab);
        }
        ribbon.ActiveTab = ribbon.Tabs[0];
        ComponentManager.Ribbon = ribbon;
        ComponentManager.HelpButton = new RibbonMenuButton { Id = "Help" };
        ComponentManager.HelpButton.Items.Add(new ApplicationMenuItem { Id = "AcShowNew" });
        var statusBar = new AppStatusBar();
        statusBar.TrayItems.Add(new TrayItem { HelpID = "SB_Isolate" });
        statusBar.Panes.Add(new Pane { HelpID = "SB_Snap" });
        StatusBarService.CreateStatusBar(statusBar);
    }

    static void PrintBadges()
    {
        foreach (var tab in ComponentManager.Ribbon.Tabs)
        {
            var items = tab.Panels.SelectMany(p => p.Source.MainPanelItemsView.Concat(p.Source.SlideOutPanelItemsView))
                .SelectMany(i => i is RibbonRowPanel row ? row.Items : new[] { i }.ToList());
            foreach (var item in items.Where(i => i.Highlight != HighlightMode.NoHighlight))
                Console.WriteLine($"  ribbon {tab.Id}/{item.Id}{(item is RibbonCommandButton b ? " (" + b.MenuMacroId + ")" : "")}: {item.Highlight}");
        }
        if (ComponentManager.HelpButton.HighlightDropDown != HighlightMode.NoHighlight)
            Console.WriteLine($"  help button: {ComponentManager.HelpButton.HighlightDropDown}");
        var bar = (AppStatusBar)StatusBarService.StatusBar;
        foreach (var item in bar.TrayItems.Cast<StatusBarItem>().Concat(bar.Panes).Where(i => i.Highlight != HighlightMode.NoHighlight))
            Console.WriteLine($"  status bar {item.HelpID}: {item.Highlight}");
    }
}
