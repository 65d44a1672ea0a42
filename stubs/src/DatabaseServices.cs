// Stand-in for the host's database services (the host is the CAD program that loads the plug-ins).
// Only the members that the parts call.
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.CustomMigrator;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>A value passed from the host's script language, with its type code.</summary>
    public struct TypedValue
    {
        public short TypeCode { get; }
        public object Value { get; }

        public TypedValue(int typeCode, object value)
        {
            TypeCode = (short)typeCode;
            Value = value;
        }
    }

    /// <summary>The argument list the host hands to a script-language function.</summary>
    public sealed class ResultBuffer : IDisposable
    {
        private readonly List<TypedValue> values = new List<TypedValue>();

        public ResultBuffer(params TypedValue[] values)
        {
            this.values.AddRange(values);
        }

        public TypedValue[] AsArray() => values.ToArray();
        public void Dispose() { }
    }

    /// <summary>
    /// The host's folders, product and registry root keys. The host (or whoever plays its part)
    /// sets them before the plug-ins load. Registry keys have the form Root\ProdID:Lang.
    /// </summary>
    public class HostApplicationServices
    {
        public static HostApplicationServices Current { get; set; }

        public string RoamableRootFolder { get; set; }
        public string UserRegistryProductRootKey { get; set; }
        public string MachineRegistryProductRootKey { get; set; }
        public string Product { get; set; }
        public string releaseMarketVersion { get; set; }

        /// <summary>
        /// What the host sets up when it starts: its folders under one data folder (roaming with its
        /// Support folder, UserDataCache), its product and registry key (Root\ProdID:Lang) with a
        /// Default profile whose menu is roaming\Support\acad, the migrator's folders, and the
        /// running product's name (ACAD) for the native userdata library. The host's file system
        /// ignores case and the plug-in lower-cases the profile's menu path, so here the data folder's
        /// path is in lower case and the Support folder is also reached as support (a link).
        /// </summary>
        public static void SetUp(string dataFolder, string productKey)
        {
            string roaming = Path.Combine(dataFolder, "roaming");
            Directory.CreateDirectory(Path.Combine(roaming, "Support"));
            if (!Directory.Exists(Path.Combine(roaming, "support")))
                symlink("Support", Path.Combine(roaming, "support"));
            Current = new HostApplicationServices
            {
                RoamableRootFolder = roaming,
                UserRegistryProductRootKey = productKey,
                MachineRegistryProductRootKey = productKey,
                Product = "HostStandIn",
                releaseMarketVersion = "2025",
            };
            MigUtil.UserDataCacheFolder = Path.Combine(dataFolder, "UserDataCache");
            MigUtil.ProductLanguageFolder = "en-US";
            Environment.SetEnvironmentVariable("ACUD_PRODUCT", "ACAD");
            using (var profiles = Registry.CurrentUser.CreateSubKey(productKey + @"\Profiles"))
            {
                profiles.SetValue("", "Default");
                using (var general = profiles.CreateSubKey(@"Default\General Configuration"))
                    general.SetValue("MenuFile", Path.Combine(roaming, "Support", "acad"));
            }
        }

        [System.Runtime.InteropServices.DllImport("libc")]
        private static extern int symlink(string target, string linkPath);
    }
}
