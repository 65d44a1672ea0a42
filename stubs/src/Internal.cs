// Stand-in for the host's internal utilities, product information and telemetry (the host is the
// CAD program that loads the plug-ins). Only the members that the parts call.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.Internal
{
    public static class Utils
    {
        private static readonly List<Action> leaveStartupCallbacks = new List<Action>();
        private static bool startupLeft;

        /// <summary>False once start-up is over: the caller then runs its callback itself.</summary>
        public static bool RegisterLeaveStartupUiCallback(Action callback)
        {
            if (startupLeft)
                return false;
            leaveStartupCallbacks.Add(callback);
            return true;
        }

        /// <summary>The host calls this when its start-up UI is done.</summary>
        public static void LeaveStartupUi()
        {
            startupLeft = true;
            foreach (var callback in leaveStartupCallbacks.ToList())
                callback();
            leaveStartupCallbacks.Clear();
        }

        /// <summary>The stand-in shows no menus, so there is nothing to rebuild.</summary>
        public static void ReloadMenus(string workspace, bool reloadPartials, bool reloadEnterprise) { }
    }

    /// <summary>The host's usage telemetry. Not operational here: nothing is sent.</summary>
    public class CipUtils
    {
        private static readonly CipUtils instance = new CipUtils();

        public static CipUtils Instance() => instance;

        public bool IsOperational() => false;

        public string getMacroString(string macro) => macro;

        public void WaypointReachedWithAttributes(string waypoint, string state, Dictionary<string, string> attributes)
        {
            throw new InvalidOperationException("Telemetry is not operational.");
        }
    }

    /// <summary>An installed product and its installed update level.</summary>
    public class ProductInfo
    {
        public string name;
        public uint? update;
        public string productRootKey;
        public string highlightsFile;
    }

    /// <summary>
    /// Reads the installed updates from the machine registry: each product key Root\ProdID that
    /// holds ProductInfo\&lt;update name&gt; keys (values SPNum and HighlightsFile) gives one product at
    /// its highest SPNum. Root comes from the host's user registry product root key.
    /// </summary>
    public class ServicePackInfo
    {
        public List<ProductInfo> getProductInfo()
        {
            var products = new List<ProductInfo>();
            string rootKey = HostApplicationServices.Current?.UserRegistryProductRootKey;
            int split = rootKey == null ? -1 : rootKey.LastIndexOf('\\');
            if (split < 0)
                return products;
            string root = rootKey.Substring(0, split);
            using (var rootReg = Autodesk.AutoCAD.Runtime.Registry.LocalMachine.OpenSubKey(root))
            {
                if (rootReg == null)
                    return products;
                foreach (string prodId in rootReg.GetSubKeyNames().Where(x => !x.Contains(":")))
                {
                    using (var info = rootReg.OpenSubKey(prodId + "\\ProductInfo"))
                    {
                        if (info == null)
                            continue;
                        ProductInfo latest = null;
                        foreach (string updateName in info.GetSubKeyNames())
                        {
                            using (var update = info.OpenSubKey(updateName))
                            {
                                if (!uint.TryParse(update.GetValue("SPNum") as string, out uint level))
                                    continue;
                                if (latest == null || level > latest.update)
                                {
                                    latest = new ProductInfo
                                    {
                                        name = updateName,
                                        update = level,
                                        productRootKey = root + "\\" + prodId,
                                        highlightsFile = update.GetValue("HighlightsFile") as string,
                                    };
                                }
                            }
                        }
                        if (latest != null)
                            products.Add(latest);
                    }
                }
            }
            return products;
        }
    }

    /// <summary>The host's spell checker; the parts only name it.</summary>
    public static class SpellChecker
    {
    }
}

namespace Autodesk.AutoCAD.Internal.Substitute
{
    /// <summary>Marks the namespace; the parts name it and use nothing from it.</summary>
    public static class NamespaceMarker { }
}

namespace Autodesk.AutoCAD.Internal.PropertyInspector
{
    /// <summary>Marks the namespace; the parts name it and use nothing from it.</summary>
    public static class NamespaceMarker { }
}

namespace Autodesk.AutoCAD.GraphicsInterface
{
    /// <summary>Marks the namespace; the parts name it and use nothing from it.</summary>
    public static class NamespaceMarker { }
}

namespace Autodesk.AutoCAD.Geometry
{
    /// <summary>Marks the namespace; the parts name it and use nothing from it.</summary>
    public static class NamespaceMarker { }
}

namespace Autodesk.AutoCAD.Colors
{
    /// <summary>Marks the namespace; the parts name it and use nothing from it.</summary>
    public static class NamespaceMarker { }
}

namespace Autodesk.AutoCAD.Windows.Features
{
    /// <summary>Marks the namespace; the parts name it and use nothing from it.</summary>
    public static class NamespaceMarker { }
}
