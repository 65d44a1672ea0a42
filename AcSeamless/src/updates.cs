/*
 * Builds, at startup, a per-product record of which update revision the user last saw and which
 * one is now installed, and uses it to choose the update highlights to show. The constructor reads
 * session data first. Then, for each product with an update revision, InitPerProductRegistry
 * compares the revisions stored under Root\Update\ProdID in the user registry with the installed
 * one and fills ProductUpdateStates. InitHighlightsList keeps the highlight items whose version
 * lies after the previous revision and up to the current one, and writes the revisions back.
 * InitProfileInfo attaches each product's registry profiles, and the static members reach the
 * shared instance through AcSeamless.SeamlessObj.ProductUpdateInfo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.AcSeamless.NativeMethods;
using Microsoft.Win32;
using Autodesk.AutoCAD.Ribbon;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.ApplicationServices;

namespace Autodesk.AutoCAD.AcSeamless
{
    /// <summary>
    /// Holds the update and highlight state for all products in one session. The static members
    /// below act on the instance stored in AcSeamless.SeamlessObj.ProductUpdateInfo, not on the
    /// instance they are called from.
    /// </summary>
    internal class Updates
    {
        /// <summary>
        /// Registry value names kept under each product's update key, which GetProductUpdateHKCU
        /// builds as Root\Update\ProdID. The current revision is also copied into the active
        /// profile as CurrentRevision[ProdID].
        /// </summary>
        private const string UPDATES_PREV_REV_KEY = "PreviousRevision";
        private const string UPDATES_CURR_REV_KEY = "CurrentRevision";
        private const string UPDATES_IS_FIRST_UPDATE = "IsFirstUpdate";
        private const string UPDATES_LAST_UPDATE_DATETIME = "LastUpdate";
        private const string UPDATES_VISITED_TABS = "VisitedTabs";
        internal const string UPDATESFOLDER = "Update";

        /// <summary>
        /// Filled by InitHighlightsList with the items of every product whose version falls in that
        /// product's (previous, current] revision range.
        /// </summary>
        public List<HighlightItem> HighlightItems { get; set; }
        /// <summary>
        /// Set when any product's state ends with IsFirstHighlight, or when the stored revisions
        /// were equal and a newer revision is installed.
        /// </summary>
        public bool IsFirstUpdate { get; set; }
        /// <summary>
        /// Set when a product still had unseen highlights (current revision above previous) at the
        /// time it was compared with the installed revision.
        /// </summary>
        public bool FirstUpdateShown { get; set; }
        /// <summary>
        /// True once any highlight item falls in range. The constructor uses it to gate
        /// NewUpdatePresent and the first-update case.
        /// </summary>
        public bool UpdatePresent { get; set; }
        /// <summary>
        /// Set when the installed revision is newer than the stored one. The constructor then keeps
        /// it only if UpdatePresent is also true.
        /// </summary>
        public bool NewUpdatePresent { get; set; }

        /// <summary>
        /// SessionStartCount from the MiniDump key; it is zero when the value is missing.
        /// </summary>
        public int SessionCount { get; set; }
        /// <summary>
        /// True from the second session on (SessionCount above 1). InitPerProductRegistry reads it,
        /// so it must be set before that method runs.
        /// </summary>
        public bool UserFirstRunDone { get; set; }
        public bool IsSecondaryInstall { get; set; }

        #region Public Properties
        /// <summary>
        /// Reads and writes the shared instance's flag. While AcSeamless.SeamlessObj is null, the
        /// getter returns false and the setter does nothing.
        /// </summary>
        public static bool CurrentUserFirstRunDone
        {
            get => AcSeamless.SeamlessObj != null &&
                   AcSeamless.SeamlessObj.ProductUpdateInfo.UserFirstRunDone;
            set
            {
                if (AcSeamless.SeamlessObj != null)
                {
                    AcSeamless.SeamlessObj.ProductUpdateInfo.UserFirstRunDone = value;
                }
            }
        }
        /// <summary>
        /// Per-product copy of the stored and installed revisions plus UI data. Because this is a
        /// struct, any change must be written back into ProductUpdateStates, as the constructor and
        /// InitProfileInfo do.
        /// </summary>
        public struct PerProductUpdateState
        {
            /// <summary>
            /// When true, InitHighlightsList writes the revisions back to the registry.
            /// </summary>
            public bool UpdateRegistry { get; set; }
            public bool IsFirstHighlight { get; set; }
            /// <summary>
            /// Previous and current revisions; highlight versions above the first and up to the
            /// second count as new. InitPerProductRegistry never stores a state with either one
            /// null.
            /// </summary>
            public uint? UpdatesPrevRevValue { get; set; }
            public uint? UpdatesCurrRevValue { get; set; }
            public ProductInfo ProdInfo { get; set; }
            public List<ProfileData> ProfileInfo { get; set; }
            public byte[] VisitedTabs { get; set; }
            public DateTime? LastUpdate { get; set; }
            /// <summary>
            /// Cleared only for a secondary install whose first run is done and that had no stored
            /// update key; otherwise it is true.
            /// </summary>
            public bool DoMerge { get; set; }

            /// <summary>
            /// Two states are equal when their ProdInfo root keys are equal, or when both lack a
            /// ProdInfo or root key. Any object that is not a PerProductUpdateState is unequal.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (obj is PerProductUpdateState)
                {
                    var a = ProdInfo?.productRootKey;
                    var b = (((PerProductUpdateState)obj).ProdInfo)?.productRootKey;
                    if (a != null)
                        return a.Equals(b);
                    return (b == null);
                }
                return false;
            }

            /// <summary>
            /// Requires ProdInfo to be set, because it is dereferenced directly.
            /// </summary>
            public override int GetHashCode() => ProdInfo.productRootKey.GetHashCode();
        }
        /// <summary>
        /// Looks up the shared dictionary using the current product's Root\ProdID. It returns null
        /// when there is no shared instance, the key can't be split or no entry exists. The setter
        /// only replaces an existing entry and ignores null.
        /// </summary>
        public static PerProductUpdateState? CurrentProductUpdateState
        {
            get
            {
                if (AcSeamless.SeamlessObj != null)
                {
                    var regKeyParts = Utils.SplitProductRegistryKey(null);
                    if (regKeyParts != null)
                    {
                        string key = String.Format("{0}\\{1}", regKeyParts.Value.Root, regKeyParts.Value.ProdID);
                        if (AcSeamless.SeamlessObj.ProductUpdateInfo.ProductUpdateStates.TryGetValue(key, out var state))
                        {
                            return state;
                        }
                    }
                }
                return null;
            }
            set
            {
                if (AcSeamless.SeamlessObj != null && value.HasValue)
                {
                    var regKeyParts = Utils.SplitProductRegistryKey(null);
                    if (regKeyParts != null)
                    {
                        string key = String.Format("{0}\\{1}", regKeyParts.Value.Root, regKeyParts.Value.ProdID);
                        var dictionary = AcSeamless.SeamlessObj.ProductUpdateInfo.ProductUpdateStates;
                        if (dictionary.ContainsKey(key))
                        {
                            dictionary[key] = value.Value;
                        }
                    }
                }
            }

        }
        /// <summary>
        /// Performs the same lookup as CurrentProductUpdateState but with the AutoCAD product ID
        /// under the same root. It therefore finds the base product's state when that product has
        /// one.
        /// </summary>
        public static PerProductUpdateState? BaseProductUpdateState
        {
            get
            {
                if (AcSeamless.SeamlessObj != null)
                {
                    var regKeyParts = Utils.SplitProductRegistryKey(null);
                    if (regKeyParts != null)
                    {
                        string key = String.Format("{0}\\{1}", regKeyParts.Value.Root, regKeyParts.Value.AutoCADProdID);
                        if (AcSeamless.SeamlessObj.ProductUpdateInfo.ProductUpdateStates.TryGetValue(key, out var state))
                        {
                            return state;
                        }
                    }
                }
                return null;
            }
        }
        /// <summary>
        /// Builds the update key from the current state's ProdInfo.productRootKey. A missing state
        /// or ProdInfo throws inside the try, and the property then returns null.
        /// </summary>
        public static string CurrentProductUpdateRegistryKey
        {
            get
            {
                try
                {
                    var updateState = CurrentProductUpdateState;
                    return GetProductUpdateHKCU(updateState.Value.ProdInfo.productRootKey);
                }
                catch { }
                return null;
            }
        }
        /// <summary>
        /// The current product's Root\ProdID, the same string the lookups above use as the
        /// dictionary key, or null when the key can't be split.
        /// </summary>
        public static string ProductRootKey
        {
            get
            {
                var regKeyParts = Utils.SplitProductRegistryKey(null);
                if (regKeyParts != null)
                {
                    return String.Format("{0}\\{1}", regKeyParts.Value.Root, regKeyParts.Value.ProdID);
                }
                return null;
            }
        }
        /// <summary>
        /// Saves the current product's VisitedTabs as a binary registry value. The badge manager
        /// serializes first, and the state is read only after that. Each failed step returns false
        /// without writing anything.
        /// </summary>
        public static bool CommitSerialization()
        {
            if (!BadgeAnimationsManager.SerializeVisitedTabs()) return false;

            if (!CurrentProductUpdateState.HasValue)
            {
                return false;
            }
            var visitedData = CurrentProductUpdateState.Value.VisitedTabs;
            if (ProductRootKey == null)
            {
                return false;
            }
            // ProductRootKey is split again here to form Root\Update\ProdID.
            var registry = GetProductUpdateHKCU(ProductRootKey);
            if (registry == null)
            {
                return false;
            }

            using (var reg = Utils.OpenRegistry(registry, true))
            {
                if(reg == null)
                {
                    return false;
                }
                reg.SetValue(UPDATES_VISITED_TABS, visitedData, RegistryValueKind.Binary);
            }

            return true;
        }

        #endregion

        /// <summary>
        /// Keyed by each product's productRootKey. Within this class only InitPerProductRegistry
        /// adds entries, and for a duplicate key the first state is kept.
        /// </summary>
        public Dictionary<string, PerProductUpdateState> ProductUpdateStates { get; set; } = new Dictionary<string, PerProductUpdateState>();
        /// <summary>
        /// Gives Root\ProdID\Update, a different layout from GetProductUpdateHKCU's
        /// Root\Update\ProdID. Any error returns null.
        /// </summary>
        private static string GetBaseProductHKCU()
        {
            try
            {
                var regKeyParts = Utils.SplitProductRegistryKey(null);
                if (regKeyParts != null)
                {
                    return String.Format("{0}\\{1}\\{2}", regKeyParts.Value.Root, regKeyParts.Value.ProdID, UPDATESFOLDER);
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        // Gets the static states of the current product from the registry
        public Updates()
        {
            // Both flags are read before any product is initialized, because
            // InitPerProductRegistry branches on them.
            IsSecondaryInstall = UserData.acudIsSecondaryInstall();
            InitPerLanguageRegistry();

            ServicePackInfo spi = new ServicePackInfo();
            List<ProductInfo> productInfo = spi.getProductInfo();
            foreach (var product in productInfo)
            {
                Logger.Log(Logger.LOGLEVEL.LOGINFO, $"[Registry] ServicePack Name: \"{product.name}\" Update Version: {product.update}");

                // Products with no update revision or no root key get no state and so no
                // highlights.
                if (product.update != null && !string.IsNullOrEmpty(product.productRootKey))
                {
                    InitPerProductRegistry(product.productRootKey, (uint)product.update);

                    string key = product.productRootKey;
                    if (!string.IsNullOrEmpty(key))
                    {
                        // InitPerProductRegistry can return without adding a state, hence this
                        // check. The struct is copied, changed and then stored back.
                        if (ProductUpdateStates.ContainsKey(key))
                        {
                            var psu = ProductUpdateStates[key];
                            psu.ProdInfo = product;
                            ProductUpdateStates[key] = psu;
                            Logger.Log(Logger.LOGLEVEL.LOGDEBUG, $"Previous Version:{psu.UpdatesPrevRevValue} Current Version:{psu.UpdatesCurrRevValue}");
                        }
                    }
                }
            }

            // Runs after the loop because it needs each state's ProdInfo, which only the loop
            // above sets.
            InitHighlightsList();

            //Featured updates
            NewUpdatePresent = UpdatePresent && NewUpdatePresent;
            // Highlights are flagged when a product still had unseen ones, or when this is a first
            // update and some item is in range. Both this line and the one above depend on
            // InitHighlightsList having set UpdatePresent.
            RibbonUtilContent.NewHighlightsAvaliable = FirstUpdateShown || (IsFirstUpdate && UpdatePresent);

            InitProfileInfo();
        }

		/// <summary>
		/// For each product with a highlights file, adds the items whose UpdateVersion lies in
		/// (previous, current]. With previous 3 and current 5, versions 4 and 5 are added and
		/// versions 3 and 6 are skipped. A load failure is logged, and the product's registry write
		/// still runs.
		/// </summary>
		private void InitHighlightsList()
		{
            Logger.Log(Logger.LOGLEVEL.LOGDEBUG,"Initializing Highlights...");
            HighlightItems = new List<HighlightItem>();
			foreach (var psu in ProductUpdateStates)
			{
                // updateState is a copy of the dictionary entry, so the adjustment below changes
                // only the values written to the registry.
                var updateState = psu.Value;
                if (updateState.ProdInfo != null && !string.IsNullOrWhiteSpace(updateState.ProdInfo.highlightsFile))
                {
                    Logger.Log(Logger.LOGLEVEL.LOGTRACE, $"{updateState.ProdInfo.name} PrevVer{updateState.UpdatesPrevRevValue} CurrVer{updateState.UpdatesCurrRevValue}");
                    bool hasUpdate = false;
                    try
                    {
                        HighlightList highlights = HighlightList.LoadXML(updateState.ProdInfo.highlightsFile);
                        if (highlights != null)
                        {
                            foreach (var highlightItem in highlights.Items)
                            {
                                if (highlightItem.UpdateVersion > updateState.UpdatesPrevRevValue &&
                                    highlightItem.UpdateVersion <= updateState.UpdatesCurrRevValue)
                                {
                                    if (!hasUpdate)
                                    {
                                        UpdatePresent = true;
                                    }
                                    hasUpdate = true;

                                    HighlightItems.Add(highlightItem);
                                    Logger.Log(Logger.LOGLEVEL.LOGTRACE, $"Adding HighlightItem - ID {highlightItem.Id} | {highlightItem.ElementID} | {highlightItem.HelpID} - Version {highlightItem.UpdateVersion}");
                                }
                                else
                                {
                                    Logger.Log(Logger.LOGLEVEL.LOGTRACE, $"Skipping HighlightItem - ID {highlightItem.Id} | {highlightItem.ElementID} | {highlightItem.HelpID} - Version {highlightItem.UpdateVersion}");
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogAndAssert(Logger.LOGLEVEL.LOGERROR, "HighlightFeaturedUpdates exception: " + ex.ToString());
                    }

                    // Writes go first to the product's update key and then to the active profile.
                    // A missing key or an unparsable root skips to the next product.
                    if (updateState.UpdateRegistry)
                    {
                        var productHKCU = GetProductUpdateHKCU(updateState.ProdInfo.productRootKey);
                        // Only this product's registry writes are skipped; the products after it
                        // are still handled.
                        if (productHKCU == null)
                            continue;

                        using (var registry = Utils.OpenRegistry(productHKCU, true))
                        {
                            if (registry == null)
                                continue;

                            // A first highlight with nothing in range is treated as seen: previous
                            // is raised to current and the flag is cleared before both are stored.
                            if (updateState.IsFirstHighlight && !hasUpdate)
                            {
                                updateState.UpdatesPrevRevValue = updateState.UpdatesCurrRevValue;
                                updateState.IsFirstHighlight = false;
                            }

                            registry.SetValue(UPDATES_PREV_REV_KEY, updateState.UpdatesPrevRevValue);
                            registry.SetValue(UPDATES_CURR_REV_KEY, updateState.UpdatesCurrRevValue);
                            registry.SetValue(UPDATES_IS_FIRST_UPDATE, updateState.IsFirstHighlight);

                        }
                        // InitPerProductRegistry reads this profile copy back on the next start
                        // and prefers it when it comes back as a string.
                        using (var registry = Utils.OpenRegistry(GetCurrentProfileKey(), true))
                        {
                            var updateExtendedData = Utils.SplitProductRegistryKey(updateState.ProdInfo.productRootKey);
                            if (!updateExtendedData.HasValue)
                            {
                                Logger.LogAndAssert(Logger.LOGLEVEL.LOGERROR, "Unable to parse product registry key: " + updateState.ProdInfo.productRootKey);
                                continue;
                            }
                            if (registry == null)
                                continue;

                            registry.SetValue(
                                string.Concat("CurrentRevision[", updateExtendedData.Value.ProdID, "]"),
                                updateState.UpdatesCurrRevValue);
                        }
                    }
                }
            }
		}

        // Initialize the update state for a given seamless-enabeled product
        private void InitPerProductRegistry(string rootKeyStr, uint currUpdateRev)
        {
            // If the update key can't be resolved, the product gets no state.
            string productHKCU = GetProductUpdateHKCU(rootKeyStr);
            if (productHKCU == null)
            {
                return;
            }
            // Starts with both revisions null. Any path that leaves one of them null ends in the
            // reset further down.
            var state = default(PerProductUpdateState);
            state.DoMerge = true;
            using (Autodesk.AutoCAD.Runtime.RegistryKey registry = Utils.OpenRegistry(productHKCU))
            {
                bool initSucceeded = false;
                if (registry != null)
                {
                    var prevRevision = registry.GetValue(UPDATES_PREV_REV_KEY);
                    var currRevision = registry.GetValue(UPDATES_CURR_REV_KEY);
                    
                    // Stored values are used only when both revisions exist. If either is missing,
                    // the state stays default and is later reset to the installed revision.
                    if (prevRevision != null && currRevision != null)
                    {
                        using (var currentProfile = Utils.OpenRegistry(GetCurrentProfileKey()))
                        {
                            var productData = Utils.SplitProductRegistryKey(rootKeyStr);
                            // An unparsable root key returns here, so the product gets no state.
                            if (!productData.HasValue)
                            {
                                Logger.LogAndAssert(Logger.LOGLEVEL.LOGERROR, "Unable to parse product registry key: " + rootKeyStr);
                                return;
                            }
                            // The "as string" cast yields null when the stored value is not a
                            // string, including the int default 0, or when the current profile's
                            // key cannot be opened. The per-product CurrentRevision is then used.
                            var profileCurrRevision = currentProfile?.GetValue(String.Concat("CurrentRevision[", productData.Value.ProdID, "]"), 0) as string;

                            var isFirstUpdate = registry.GetValue(UPDATES_IS_FIRST_UPDATE);
                            var lastUpdate = registry.GetValue(UPDATES_LAST_UPDATE_DATETIME);
                            var visitedData = registry.GetValue(UPDATES_VISITED_TABS, null);
                            // A bad value stops the conversions at that point: earlier ones are
                            // kept and the first-highlight flag is cleared. initSucceeded is set
                            // either way.
                            try
                            {
                                if(prevRevision != null)
                                    state.UpdatesPrevRevValue = Convert.ToUInt32(prevRevision);
                                if (currRevision != null)
                                    state.UpdatesCurrRevValue = Convert.ToUInt32(profileCurrRevision ?? currRevision);
                                state.IsFirstHighlight = isFirstUpdate == null ? false : Convert.ToBoolean(isFirstUpdate);
                                if (lastUpdate != null)
                                    state.LastUpdate = DateTime.Parse((string)lastUpdate);
                                if(visitedData != null)
                                    state.VisitedTabs = (byte[])visitedData;
                            }
                            catch (FormatException) { state.IsFirstHighlight = false; }
                            catch (OverflowException) { state.IsFirstHighlight = false; }

                            initSucceeded = true;
                        }
                    }
                }
                else
                {
                    // No stored key. On a secondary install, or before the first run completes,
                    // the installed revision counts as already seen, so nothing is highlighted and
                    // the registry is seeded.
                    if (IsSecondaryInstall || !UserFirstRunDone)
                    {
                        state.IsFirstHighlight = false;
                        state.UpdatesPrevRevValue = currUpdateRev;
                        state.UpdatesCurrRevValue = currUpdateRev;
                        state.VisitedTabs = null;
                        if (UserFirstRunDone)
                        {
                            state.DoMerge = false;
                        }
                        state.UpdateRegistry = true;
                    }
                    else if (!initSucceeded)
                    {
                        // A primary install past its first run starts from revision 0 with the
                        // first-highlight flag set. When the installed revision is above 0, every
                        // item up to it is therefore new.
                        state.IsFirstHighlight = true;
                        state.UpdatesPrevRevValue = 0U;
                        state.UpdatesCurrRevValue = 0U;
                        state.LastUpdate = new DateTime();
                        state.VisitedTabs = null;
                    }
                }
            }

            // Any product with a first update makes this a first update.
            IsFirstUpdate |= state.IsFirstHighlight;
            // If either revision is still null, the installed revision becomes both previous and
            // current. Nothing is shown, and the registry is seeded.
            if(state.UpdatesPrevRevValue == null || state.UpdatesCurrRevValue == null)
            {
                state.UpdatesPrevRevValue = currUpdateRev;
                state.UpdatesCurrRevValue = currUpdateRev;
                state.IsFirstHighlight = false;
                state.UpdateRegistry = true;
            }
            else
            {
                // A newer revision is installed. With stored previous and current both 2 and
                // installed 3, the user had seen everything, so this counts as a first update.
                // With stored 1 and 2, highlights were still pending, so FirstUpdateShown is set
                // instead. Either way previous becomes 2, current becomes 3, and the time is
                // stored as LastUpdate.
                if (state.UpdatesCurrRevValue < currUpdateRev)
                {
                    if (state.UpdatesCurrRevValue == state.UpdatesPrevRevValue)
                    {
                        state.IsFirstHighlight = true; //show full screen already after last update
                        IsFirstUpdate = true;
                    }
                    else
                    {
                        FirstUpdateShown = true;
                        state.IsFirstHighlight = false;
                    }
                    state.UpdatesPrevRevValue = state.UpdatesCurrRevValue;
                    state.UpdatesCurrRevValue = currUpdateRev;
                    state.UpdateRegistry = true;
                    NewUpdatePresent = true;
                    using (Autodesk.AutoCAD.Runtime.RegistryKey registry = Utils.OpenRegistry(productHKCU, true))
                    {
                        if (registry != null)
                        {
                            state.LastUpdate = DateTime.Now;
                            registry.SetValue(UPDATES_LAST_UPDATE_DATETIME, state.LastUpdate.Value.ToString());
                        }
                    }
                }
                else if(state.UpdatesCurrRevValue > currUpdateRev)
                {
                    // An older revision is installed: previous takes the stored current. With
                    // stored current 5 and installed 3, the range (5, 3] holds no items.
                    state.UpdatesPrevRevValue = state.UpdatesCurrRevValue;
                    state.UpdatesCurrRevValue = currUpdateRev;
                    state.UpdateRegistry = true;
                    state.IsFirstHighlight = false;
                }
                else
                {
                    // Same revision: highlights still pending from the last update keep
                    // FirstUpdateShown on, unless a first update was already found. The registry
                    // is rewritten only on a secondary install or before the first run is done.
                    if (!IsFirstUpdate && 
                        state.UpdatesCurrRevValue > state.UpdatesPrevRevValue &&
                        state.UpdatesCurrRevValue != null && 
                        state.UpdatesPrevRevValue != null)
                    {
                        FirstUpdateShown = true;
                    }
                    //even if this is first update, but First run not done, no update
                    state.UpdateRegistry = IsSecondaryInstall || !UserFirstRunDone;
                    state.IsFirstHighlight = false;
                }
            }

            // For a duplicate root key, the state added first is kept.
            var key = rootKeyStr;
            if (key != null && !ProductUpdateStates.ContainsKey(key))
            {
                ProductUpdateStates.Add(key, state);
            }
        }
        /// <summary>
        /// Reads the session count from the MiniDump key. A missing value gives 0 and leaves
        /// UserFirstRunDone false, and any error leaves both at their defaults.
        /// </summary>
        private void InitPerLanguageRegistry()
        {
            try
            {
                string userProductRootKey = HostApplicationServices.Current.UserRegistryProductRootKey;
                if (!string.IsNullOrEmpty(userProductRootKey))
                {
                    using (var registry = Utils.OpenRegistry(userProductRootKey + "\\MiniDump"))
                    {
                        if (registry != null)
                        {
                            SessionCount = Convert.ToInt32(registry.GetValue("SessionStartCount"));
                            UserFirstRunDone = (SessionCount > 1);
                        }
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// One profile found in the registry for a language variant of a product.
        /// </summary>
        public struct ProfileData
        {
            public int LanguageCode { get; set; }
            public string Name { get; set; }
            public string MenuFile { get; set; }
            public bool? IsAutoCADProfile { get; set; }
        }

        /// <summary>
        /// For each product, scans the sibling keys under its registry root that are named
        /// ProdID:Lang with a hex language, and keeps those starting with the product's ProdID. It
        /// records every profile that has a General Configuration subkey. A key such as ABC-1:409
        /// gives language code 1033.
        /// </summary>
        private void InitProfileInfo()
        {
            Logger.Log(Logger.LOGLEVEL.LOGINFO,"[Profile] Initializing...");
            var regex = new Regex("(?<ProdID>[\\w\\-]+):(?<Lang>[A-Fa-f0-9]+)");
            // Keys are copied to a list so that entries can be replaced inside the loop.
            foreach (var key in ProductUpdateStates.Keys.ToList())
            {
                var keyParts = Utils.SplitProductRegistryKey(key);
                if (!keyParts.HasValue)
                    continue;

                // Any error for a product is swallowed and leaves its stored ProfileInfo
                // unchanged, since the copy is written back only at the end.
                try
                {
                    var psu = ProductUpdateStates[key];
                    psu.ProfileInfo = new List<ProfileData>();

                    using (var products = Utils.OpenRegistry(keyParts.Value.Root, false))
                    { 
                        foreach (var prodKey in products.GetSubKeyNames())
                        {
                            var match = regex.Match(prodKey);
                            if (match.Success)
                            {
                                // This is a prefix test, so every language variant of this ProdID
                                // is taken.
                                if (prodKey.StartsWith(keyParts.Value.ProdID))
                                {
                                    using (var prod = products.OpenSubKey(prodKey))
                                    {
                                        if (prod == null)
                                            continue;

                                        using (var profiles = prod.OpenSubKey("Profiles"))
                                        {
                                            if (profiles == null)
                                                continue;

                                            foreach (var profileKey in profiles.GetSubKeyNames())
                                            {
                                                bool? isAcad = null;
                                                using (var profile = profiles.OpenSubKey(profileKey))
                                                {
                                                    // A stored IsPureAcadProfile above 0 marks an
                                                    // AutoCAD profile; a missing value leaves the flag
                                                    // null.
                                                    var pureAcadVal = profile.GetValue("IsPureAcadProfile");
                                                    if (pureAcadVal != null)
                                                    {
                                                        isAcad = ((int)pureAcadVal) > 0;
                                                    }
                                                }
                                                // Profiles without a General Configuration subkey
                                                // are skipped.
                                                using (var profileData = profiles.OpenSubKey(profileKey + "\\General Configuration"))
                                                {
                                                    if (profileData == null)
                                                        continue;

                                                    var menuFile = (string)profileData.GetValue("MenuFile");

                                                    psu.ProfileInfo.Add(new ProfileData {
                                                        LanguageCode = int.Parse(match.Groups["Lang"].Value, System.Globalization.NumberStyles.HexNumber),
                                                        MenuFile = menuFile,
                                                        Name = profileKey,
                                                        IsAutoCADProfile = isAcad });
                                                    Logger.Log(Logger.LOGLEVEL.LOGDEBUG, $"Profile {profileKey}, MenuFile {menuFile}, IsAutoCADProfile {isAcad}");
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Stores the filled copy back, because the struct was changed by value.
                    ProductUpdateStates[key] = psu;
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Gives Root\Update\ProdID for the given key. It returns null when that key or the current
        /// product's key can't be split.
        /// </summary>
        private static string GetProductUpdateHKCU(string rootKeyStr)
        {
            var updateExtendedData = Utils.SplitProductRegistryKey(rootKeyStr);
            var refExtendedData = Utils.SplitProductRegistryKey(null);
            if (updateExtendedData != null && refExtendedData != null)
            {
                return String.Format("{0}\\{1}\\{2}",
                    updateExtendedData.Value.Root, UPDATESFOLDER, updateExtendedData.Value.ProdID);
            }
            return null;
        }

        /// <summary>
        /// Returns the Profiles key path joined with the name held in its unnamed default value. It
        /// returns null when Profiles can't be opened.
        /// </summary>
        private static string GetCurrentProfileKey()
        {
            var registrybase = HostApplicationServices.Current.UserRegistryProductRootKey + "\\Profiles";
            using (var reg = Utils.OpenRegistry(registrybase))
            {
                if (reg == null)
                    return null;

                var profile = reg.GetValue(string.Empty);
                return String.Format("{0}\\{1}", registrybase, profile.ToString());
            }
        }

    }
}
