using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Security;
using System.Xml.Serialization;
using Autodesk.Internal.Windows;
using Autodesk.Windows;

namespace Autodesk.AutoCAD.AcSeamless
{
    /// <summary>
    /// An abstraction for Badge animation functionality
    /// </summary>
    public static class BadgeAnimationsManager
    {
        private static HashSet<String> visitedTabs = null;
        private static Stack<bool> badgeAnimationStack = null;
        private static bool appLevelBadgeAnimations = false;
        private static bool clearVisitedTabsDeferred = false;

        /// <summary>
        /// Retrieve persistent visitedTabs from SoftwareProfiles
        /// </summary>
        /// <returns>True in the case of success</returns>
        public static bool DeserializeVisitedTabs()
        {
            // Loads only after InitializeVisitedTabs created the set; the stored state is read as
            // XML of a string array.
            if (visitedTabs == null || !Updates.CurrentProductUpdateState.HasValue)
                return false;

            Updates.PerProductUpdateState state = Updates.CurrentProductUpdateState.Value;

            if (state.VisitedTabs == null || state.VisitedTabs.Length == 0)
                return false;

            try
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(String[]));
                    ms.Write(state.VisitedTabs, 0, state.VisitedTabs.Length);
                    ms.Seek(0, SeekOrigin.Begin);
                    var tabs = serializer.Deserialize(ms) as String[];
                    // A deserialized null leaves visitedTabs null, which makes every later tab
                    // check report not visited.
                    visitedTabs = tabs != null ? new HashSet<String>(tabs) : null;
                }
            }
            catch (Exception ex) when (ex is SerializationException || ex is SecurityException || ex is InvalidOperationException)
            {
                // Unreadable data resets to an empty set, so every tab animates again.
                visitedTabs = new HashSet<String>();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Persist visitedTabs in SoftwareProfiles
        /// </summary>
        /// <returns>True in the case of success</returns>
        public static bool SerializeVisitedTabs()
        {
            if (visitedTabs == null || !Updates.CurrentProductUpdateState.HasValue)
                return false;

            Updates.PerProductUpdateState state = Updates.CurrentProductUpdateState.Value;

            try
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(String[]));
                    serializer.Serialize(ms, visitedTabs.ToArray());
                    // PerProductUpdateState is a struct, so the changed copy must be written back
                    // to take effect.
                    state.VisitedTabs = ms.ToArray();
                    Updates.CurrentProductUpdateState = state;
                    return true;
                }
            }
            catch (Exception ex) when (ex is SerializationException || ex is SecurityException || ex is InvalidOperationException)
            {
                return false;
            }
        }

        private static void InitializeVisitedTabs()
        {
            if (visitedTabs == null)
            {
                visitedTabs = new HashSet<String>();

                RibbonControl ribbon = ComponentManager.Ribbon;

                if (ribbon != null && ribbon.ActiveTab != null)
                {
                    // The current tab is marked visited, so it never animates unless persistent
                    // animations clear the set.
                    visitedTabs.Add(ribbon.ActiveTab.Id);
                }

                // Since this method may be called inside BeginTabAnimations, after EnablePersistentAnimations
                // is called, we need to clear the tab entries outside of the scope of this method
                // in order to satisfy a pre-animation-end check (e.g. [LeftMouseDown]).  The flag
                // stays set until BeginTabAnimations has done that clear.
                if (!clearVisitedTabsDeferred)
                {
                    DeserializeVisitedTabs();
                }
            }
        }

        /// <summary>
        /// Enable persistent animations across the application, ignoring
        /// BeginAnimations/EndAnimations calls
        /// </summary>
        public static void EnablePersistentAnimations()
        {
            appLevelBadgeAnimations = true;
            clearVisitedTabsDeferred = true;

            if (visitedTabs != null)
            {
                visitedTabs.Clear();
            }
        }

        /// <summary>
        /// Allow the global badge animations state to determine animations
        /// accross the application
        /// </summary>
        public static void DisablePersistentAnimations()
        {
            appLevelBadgeAnimations = false;
        }

        /// <summary>
        /// Check state of application-level badge animations
        /// </summary>
        /// <returns> True if application-level badge animations are enabled.  Otherwise, False</returns>
        public static bool PersistentAnimationsEnabled()
        {
            return appLevelBadgeAnimations;
        }

        /// <summary>
        /// Enables tracking of badge animations
        /// </summary>
        public static void BeginAnimations()
        {
            if (badgeAnimationStack == null)
            {
                badgeAnimationStack = new Stack<bool>();
            }

            // The previous state is pushed so EndAnimations can restore it, allowing nested calls.
            badgeAnimationStack.Push(Badge.EnableAnimations);
            InitializeVisitedTabs();

            if (appLevelBadgeAnimations)
            {
                Badge.EnableAnimations = true;
            }
        }

        /// <summary>
        /// Disables tracking of badge animations
        /// </summary>
        public static void EndAnimations()
        {
            // Throws if EndAnimations is called before any Begin call, because the stack is still
            // null.
            if (badgeAnimationStack.Count > 0)
            {
                Badge.EnableAnimations = badgeAnimationStack.Pop();
            }
            else
            {
                Badge.EnableAnimations = false;
            }
        }

        /// <summary>
        /// Requests to enable badge animations based on the id of the
        /// parent control (e.g. RibbonTab)
        /// </summary>
        ///
        /// This call is not handled as part of the badge animation stack and should
        /// be paired with EndTabAnimations
        /// <param name="tabId">Tab context along which to track animations</param>
        /// <returns> True if animations should be enabled for this html badge marker</returns>
        public static bool BeginTabAnimations(string tabId)
        {
            if (badgeAnimationStack == null)
            {
                badgeAnimationStack = new Stack<bool>();
            }

            badgeAnimationStack.Push(Badge.EnableAnimations);
            InitializeVisitedTabs();

            // The set may be rebuilt inside InitializeVisitedTabs, so the deferred clear happens
            // here, after that, so the tab just added is cleared too.
            if (clearVisitedTabsDeferred)
            {
                visitedTabs.Clear();
                clearVisitedTabsDeferred = false;
            }

            // Each tab animates once; it is marked visited immediately, before the animation ends.
            if (visitedTabs != null && !visitedTabs.Contains(tabId))
            {
                Badge.EnableAnimations = true;
                visitedTabs.Add(tabId);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Disables tracking of badge animations
        /// </summary>
        public static void EndTabAnimations()
        {
            // Pops the state pushed by BeginTabAnimations, so every Begin call must be paired with
            // an End.
            EndAnimations();
        }

        /// <summary>
        /// Check is the tab was visited with animations enabled
        /// </summary>
        /// <param name="tabId">Tab to check</param>
        /// <returns>True if the tab was visited</returns>
        public static bool IsTabVisited(String tabId)
        {
            return visitedTabs != null && visitedTabs.Contains(tabId);
        }
    }
}
