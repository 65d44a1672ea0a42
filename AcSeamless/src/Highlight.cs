/*
 * Holds the on/off state for showing new UI and mirrors it in the *SHOWNEWSTATE system variable.
 * The static constructor reads that variable and subscribes to its UI binding, so a change made
 * elsewhere flows back through ShowNewStateSystemVariableChanged into a full refresh.
 * RefreshHighlights walks the HighlightItems of the shared AcSeamless instance and sends each one
 * to Highlighter by item type, with on or off taken from the current state. Delayed refreshes go
 * through a single DispatcherTimer that is started on request and stops itself after one tick.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Threading;
using Autodesk.AutoCAD.Customization;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Internal;
using Autodesk.Windows;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using Core = Autodesk.AutoCAD.ApplicationServices.Core;
using SpellChecker = Autodesk.AutoCAD.Internal.SpellChecker;
using Autodesk.Internal.Windows;

namespace Autodesk.AutoCAD.AcSeamless
{
    static class Highlight
    {
        public enum HighlightState
        {
            Off,
            On,
        }

        private static HighlightState highlightState;
        private static DispatcherTimer delayedRefreshTimer;

        public static event EventHandler HighlightStateChanged;
        public static event EventHandler HighlightRefreshed;

        /// <summary>
        /// Default is On when *SHOWNEWSTATE returns null; any value above 0 means On. The timer is
        /// created with a 1000 ms interval but not started; RefreshHighlightsDelayed replaces the
        /// interval before each start.
        /// </summary>
        static Highlight()
        {
            highlightState = HighlightState.On;

            // Initializes highlight state for first runs while system variable is not yet set
            object systemVariableValue = Core.Application.GetSystemVariable("*SHOWNEWSTATE");
            if (systemVariableValue != null)
            {
                highlightState = Convert.ToInt32(systemVariableValue) > 0 ?
                    HighlightState.On : HighlightState.Off;
            }

            Autodesk.AutoCAD.Windows.Data.SystemVariable showNewStateSystemVariable = Autodesk.AutoCAD.ApplicationServices.Application.UIBindings.SystemVariables["SHOWNEWSTATE"];
            if (showNewStateSystemVariable != null)
            {
                showNewStateSystemVariable.PropertyChanged += ShowNewStateSystemVariableChanged;
            }
            
            delayedRefreshTimer = new DispatcherTimer();
            delayedRefreshTimer.Interval = TimeSpan.FromMilliseconds(1000);
            delayedRefreshTimer.Tick += StartupDelayTimer_Tick;
        }

        /// <summary>
        /// Stops after the first tick so the refresh runs once per start. The handler stays hooked
        /// for later delayed refreshes.
        /// </summary>
        private static void StartupDelayTimer_Tick(object sender, EventArgs e)
        {
            // A tick from any sender that is not a DispatcherTimer is ignored.
            DispatcherTimer timer = sender as DispatcherTimer;
            if (timer != null)
            {
                timer.Stop();
                RefreshHighlights();
            }
        }

        /// <summary>
        /// A new update forces the state On; for example, Off with NewUpdatePresent true becomes
        /// On, while On stays On either way. The result is then written to *SHOWNEWSTATE.
        /// </summary>
        public static void Initialize()
        {
            if (AcSeamless.SeamlessObj != null)
            {
                // re-computing this so the system doesn't wait until the state is changed to react to the update status
                highlightState = AcSeamless.SeamlessObj.ProductUpdateInfo.NewUpdatePresent || highlightState == HighlightState.On ? HighlightState.On : HighlightState.Off;
            }

            RefreshHighlightStates();
        }

        /// <summary>
        /// Persistent animations are switched on here and switched off again at the end of
        /// RefreshHighlights.
        /// </summary>
        public static void BeginHighlight()
        {
            BadgeAnimationsManager.EnablePersistentAnimations();
            RefreshHighlightStates();
            RefreshHighlights();
        }

        public static void ShowNew()
        {
            // Display the current state as default option
            List<string> stateStrings = new List<string>() { Commands.ShowNewOptionOn, Commands.ShowNewOptionOff };
            List<string> stateDisplayStrings = new List<string>() { "Yes", "No" };
            // The default shown matches the current state: On is 1, 1 ^ 1 = 0 selects "Yes"; Off
            // is 0, 0 ^ 1 = 1 selects "No".
            PromptResult showNewState = PromptForKeywordSelection(Commands.ShowNewPrompt, stateStrings, stateDisplayStrings, true, stateDisplayStrings[(int)highlightState ^ 1]);

            if (showNewState.Status != PromptStatus.OK)
            {
                return;
            }

            // "Yes" and "No" are the global keyword names passed to the prompt, so the result is
            // compared with them and not with the localized option text.
            highlightState = showNewState.StringResult == "Yes" ? HighlightState.On : HighlightState.Off;

            BeginHighlight();
        }

        /// <summary>
        /// Calling this again before the tick restarts the wait with the new interval.
        /// </summary>
        public static void RefreshHighlightsDelayed(double delay_in_ms)
        {
            delayedRefreshTimer.Interval = TimeSpan.FromMilliseconds(delay_in_ms);
            delayedRefreshTimer.Start();
        }

        /// <summary>
        /// Animations are disabled at the end even when there is no AcSeamless instance and nothing
        /// was refreshed.
        /// </summary>
        public static void RefreshHighlights()
        {
            if (AcSeamless.SeamlessObj != null)
            {
                var productUpdateInfo = AcSeamless.SeamlessObj.ProductUpdateInfo;
                if (productUpdateInfo != null)
                {
                    // The same flag is passed for every item; Off unhighlights the same set that
                    // On highlights.
                    bool isActive = highlightState == HighlightState.On;
                    // check status of Help button
                    if (productUpdateInfo.FirstUpdateShown == false && productUpdateInfo.IsFirstUpdate && productUpdateInfo.UpdatePresent == true)
                    {
                        Highlighter.SetHelpButtonHighlight(isActive);   // this method does not have access to CUI or highlight file or anything
                    }
                    foreach (HighlightItem highlightItem in productUpdateInfo.HighlightItems)
                    {
                        Highlight.highlightItem(highlightItem, isActive);
                    }
                }

                // The state value itself is passed as the sender of the event.
                HighlightRefreshed?.Invoke(highlightState, new EventArgs());
            }
            BadgeAnimationsManager.DisablePersistentAnimations();
        }

        /// <summary>
        /// Items whose type cannot be resolved, or that lack the IDs their branch needs, are
        /// skipped without error.
        /// </summary>
        private static void highlightItem(HighlightItem hi, bool isActive) 
        {
            HighlightMode mode = Highlighter.GetHighlightModeFromReason(isActive, hi.Reason);

            // Handle various object types
            if (hi.ItemType == ItemTypes.WPF)
            {
                Type targetType = null;
                try
                {
                    if (!string.IsNullOrEmpty(hi.TypeName))
                    {
                        // With throwOnError set, an unknown type name throws and the catch below
                        // skips the item.
                        targetType = Type.GetType(hi.TypeName, true);
                    }
                }
                catch (Exception)
                {
                    return;
                }

                if (targetType == null)
                {
                    return;
                }

                // some buttons use the menu macro id as identifier
                string identifier = null;
                // Command buttons and dialog launchers are found by macro ID, split buttons by
                // element ID, and every other type by its plain Id.
                if (targetType == typeof(Autodesk.AutoCAD.Customization.RibbonCommandButton) || targetType == typeof(Autodesk.AutoCAD.Customization.RibbonDialogBoxLauncher))
                {
                    identifier = hi.MenuMacroID;
                }
                else if ((targetType == typeof(Autodesk.AutoCAD.Customization.RibbonSplitButton)) )
                {
                    identifier = hi.ElementID;
                }
                else
                {
                    identifier = hi.Id;
                }

                // Namespace decides the target: a type in a Customization namespace goes to the
                // ribbon, a StatusBar one is found by HelpID instead of the identifier, and
                // anything else is treated as a WPF element at hi.Position.
                if (targetType.Namespace.Contains("Customization") && !String.IsNullOrEmpty(identifier))
                {
                    Highlighter.SetRibbonHighlight(identifier, mode);
                }
                else if (targetType.Namespace.Contains("StatusBar") && !string.IsNullOrEmpty(hi.HelpID))
                {
                    try
                    {
                        // Errors from the status bar are swallowed so one item cannot stop the
                        // rest of the loop.
                        Highlighter.SetStatusBarHighlight(hi.HelpID, mode);
                    }
                    catch (Exception)
                    {
                    }
                }                    
                else if (!String.IsNullOrEmpty(identifier))
                { 
                    Highlighter.SetWPFItemHighlight(targetType, identifier, mode, hi.Position);
                }
            }
            else if (hi.ItemType == ItemTypes.MFC && hi.Id != null && hi.DialogId != null)
            {
                // MFC controls are addressed by numeric ID, so Id must be an integer string or
                // Convert.ToInt32 throws.
                Highlighter.SetMFCDialogHighlight(hi.DialogId, Convert.ToInt32(hi.Id), isActive, mode);
            }
            else if (hi.ItemType == ItemTypes.WinForms && hi.Id != null && hi.DialogId != null)
            {
                Highlighter.SetWinFormsDialogHighlight(hi.DialogId, hi.Id, mode);
            }
        }

        /// <summary>
        /// Stores On as 1 and Off as 0, the same mapping read back in the constructor and change
        /// handler.
        /// </summary>
        private static void RefreshHighlightStates()
        {
            Core.Application.SetSystemVariable("*SHOWNEWSTATE", (int)highlightState);
        }

        /// <summary>
        /// Does nothing unless the variable's value maps to a different state, which also stops the
        /// write-back in BeginHighlight from triggering a second refresh.
        /// </summary>
        private static void ShowNewStateSystemVariableChanged(object sender = null, PropertyChangedEventArgs e = null)
        {
            object systemVariableValue = Core.Application.GetSystemVariable("*SHOWNEWSTATE");
            if (systemVariableValue != null)
            {
                HighlightState newHighlightState = Convert.ToInt32(systemVariableValue) > 0 ?
                    HighlightState.On : HighlightState.Off;

                if (newHighlightState != highlightState)
                {
                    highlightState = newHighlightState;

                    // Usage data is sent only when CIP is operational and a last update time is
                    // known; the value pairs the new state with the time since that update, for
                    // example "On:2.03:15:00.1234567".
                    if (CipUtils.Instance().IsOperational())
                    {
                        if (Updates.CurrentProductUpdateState.HasValue)
                        {
                            if (Updates.CurrentProductUpdateState.Value.LastUpdate.HasValue)
                            {
                                {
                                    var platformType = CipUtils.Instance().getMacroString("ACCIP_ATTRIBUTE_SEAMLESS_HIGHLIGHT_STATE");
                                    var platformVal = $@"{highlightState}:{DateTime.Now - Updates.CurrentProductUpdateState.Value.LastUpdate.Value}";
                                    var platformAttributes = new Dictionary<string, string>
                                {
                                        {
                                          platformType,platformVal
                                        }
                                };

                                    var waypoint = CipUtils.Instance().getMacroString("ACCIP_WAYPOINT_SEAMLESS_HIGHLIGHT");
                                    var state = CipUtils.Instance().getMacroString("ACCIP_STATE_SEAMLESS_HIGHLIGHT");
                                    CipUtils.Instance().WaypointReachedWithAttributes(waypoint, state, platformAttributes);
                                }
                            }
                        }
                    }

                    // Refreshes everything with the new state before listeners of
                    // HighlightStateChanged are told.
                    BeginHighlight();

                    HighlightStateChanged?.Invoke(highlightState, new EventArgs());
                }
            }
        }

        /// <summary>
        /// Pairs the two lists element by element, stopping at the shorter one: globalKeywords give
        /// the global names and keywords the local names. An empty default leaves no default
        /// keyword set.
        /// </summary>
        private static PromptResult PromptForKeywordSelection(string promptMessage, IEnumerable<string> keywords, IEnumerable<string> globalKeywords, bool allowNone, string defaultKeyword = "")
        {
            var editor = Core.Application.DocumentManager.MdiActiveDocument.Editor;
            var promptOptions = new PromptKeywordOptions(promptMessage) { AllowNone = allowNone };

            var keywordsEnumerator = keywords.GetEnumerator();
            var globalKeywordsEnumerator = globalKeywords.GetEnumerator();
            while (keywordsEnumerator.MoveNext() && globalKeywordsEnumerator.MoveNext())
            {
                promptOptions.Keywords.Add(globalKeywordsEnumerator.Current.ToString(), keywordsEnumerator.Current.ToString());
            }

            if (!String.IsNullOrEmpty(defaultKeyword))
            {
                promptOptions.Keywords.Default = defaultKeyword;
            }

            PromptResult promptResult = editor.GetKeywords(promptOptions);
            return promptResult;
        }
    }
}
