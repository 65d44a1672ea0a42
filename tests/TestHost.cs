using System;
using System.IO;
using Autodesk.AutoCAD.CustomMigrator;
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
        public string UserSupport => Path.Combine(Folder, "Roaming", "Support");
        public string CachedSupport => Path.Combine(Folder, "UserDataCache", "en-US", "Support");

        public TestHost()
        {
            Directory.CreateDirectory(UserSupport);
            Directory.CreateDirectory(CachedSupport);
            HostApplicationServices.Current = new HostApplicationServices
            {
                RoamableRootFolder = Path.Combine(Folder, "Roaming"),
                UserRegistryProductRootKey = UserKey,
                MachineRegistryProductRootKey = UserKey,
                Product = "HostStandIn",
                releaseMarketVersion = "2025",
            };
            MigUtil.UserDataCacheFolder = Path.Combine(Folder, "UserDataCache");
            MigUtil.ProductLanguageFolder = "en-US";
        }

        public void Dispose()
        {
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\HostStandIn", false);
            Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(@"Software\HostStandIn", false);
            HostApplicationServices.Current = null;
            Directory.Delete(Folder, true);
        }
    }
}
