using System;
using System.IO;
using Autodesk.AutoCAD.AcSeamless;
using Microsoft.Win32;
using Autodesk.AutoCAD.DatabaseServices;

namespace Tests
{
    /// <summary>
    /// Does the host's part for a test: a data folder with the roaming and cached support folders,
    /// the host's folders and registry keys, and the migrator's folders. The registry keys under
    /// the host's root are removed again afterwards.
    /// </summary>
    internal sealed class TestHost : IDisposable
    {
        public const string Root = @"Software\HostStandIn\R25.0";
        public const string UserKey = Root + @"\ACAD-8001:409";

        public string Folder { get; } = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "host_" + Guid.NewGuid().ToString("N"))).FullName;
        public string UserSupport => Path.Combine(Folder, "roaming", "Support");
        public string CachedSupport => Path.Combine(Folder, "UserDataCache", "en-US", "Support");

        public TestHost()
        {
            HostApplicationServices.SetUp(Folder, UserKey);
            Directory.CreateDirectory(CachedSupport);
        }

        /// <summary>The installed update, as the installer records it.</summary>
        public void Install(int update, string highlightsFile, string product = "ACAD-8001")
        {
            using (var key = Autodesk.AutoCAD.Runtime.Registry.LocalMachine.CreateSubKey($@"{Root}\{product}\ProductInfo\HostStandIn 2025 Update {update}"))
            {
                key.SetValue("SPNum", update.ToString());
                key.SetValue("HighlightsFile", highlightsFile);
            }
        }

        /// <summary>The sessions started so far; more than one means the user's first run is done.</summary>
        public void Sessions(int count)
        {
            using (var key = Autodesk.AutoCAD.Runtime.Registry.CurrentUser.CreateSubKey(UserKey + @"\MiniDump"))
                key.SetValue("SessionStartCount", count);
        }

        /// <summary>The update state stored by the last session.</summary>
        public void StoredRevisions(int previous, int current, string product = "ACAD-8001")
        {
            using (var key = Autodesk.AutoCAD.Runtime.Registry.CurrentUser.CreateSubKey($@"{Root}\Update\{product}"))
            {
                key.SetValue("PreviousRevision", previous.ToString());
                key.SetValue("CurrentRevision", current.ToString());
            }
        }

        public const string UpdateKey = Root + @"\Update\ACAD-8001";

        /// <summary>Starts the plug-in the way su_reloadconfig does.</summary>
        public AcSeamless StartPlugin()
        {
            var plugin = new AcSeamless { SeamlessState = AcSeamless.InitState.INIT_BY_COMMAND };
            plugin.Initialize();
            return plugin;
        }

        public void Dispose()
        {
            AcSeamless.SeamlessObj?.Terminate();
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\HostStandIn", false);
            Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(@"Software\HostStandIn", false);
            HostApplicationServices.Current = null;
            Directory.Delete(Folder, true);
        }
    }
}
