/*
 * Hooks the highlighting of new UI into AutoCAD's load and unload calls. Initialize builds the
 * Updates and Updater objects and stores this instance in the static SeamlessObj. It then waits,
 * through handlers that each remove themselves before going on, for the end of startup, the ribbon
 * palette set, the ribbon or an idle moment, and an open document, and only then asks Highlight to
 * refresh. SeamlessState records how far this got, and Terminate reads it to decide whether event
 * hooks and update data need releasing.
 */
using System;
using System.Windows;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Ribbon;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Windows;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Internal.Windows;
using Autodesk.Windows;
using System.Windows.Threading;
using System.Collections.ObjectModel;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Autodesk.AutoCAD.AcSeamless
{
    /// <summary>
    /// Main class of Assembly AcSeamless.
    /// </summary>
    public class AcSeamless : IExtensionApplication
    {
        /// <summary>
        /// Member order matters: the reload command compares states with &lt;, so NOT_INIT, FAIL
        /// and INIT_BY_COMMAND all count as below INIT.
        /// </summary>
        internal enum InitState
        {
            NOT_INIT,
            FAIL,
            INIT_BY_COMMAND,
            INIT,
            INIT_HANDLER,
            OK,
        }

        // Seamless singleton
        internal static AcSeamless SeamlessObj = null;
        // Seamless Status flag
        internal InitState SeamlessState { get; set; } = InitState.NOT_INIT;

        static HighlighterHost host = new HighlighterHost();
        /// <summary>
        /// Null until DebugMode is first read; after that it holds the parsed result for the rest
        /// of the session.
        /// </summary>
        private static bool? debugMode;
        internal static bool DebugMode
        {
            get
            {
                if (!AcSeamless.debugMode.HasValue)
                {
                    string environmentVariable = Environment.GetEnvironmentVariable("SeamlessDebug");
                    if (environmentVariable != null)
                    {
                        bool value = false;
                        // Accepts "true"/"false" first, then any integer; for example "2" gives
                        // true, while "0" or "abc" give false because a failed int parse leaves
                        // num at 0.
                        if (!bool.TryParse(environmentVariable, out value))
                        {
                            int num = 0;
                            int.TryParse(environmentVariable, out num);
                            value = (num > 0);
                        }
                        AcSeamless.debugMode = value;
                    }
                    else
                    {
                        AcSeamless.debugMode = false;
                    }
                }
                return AcSeamless.debugMode.Value;
            }
        }

        internal Updater UpdaterInstance { get; set; }
        internal Updates ProductUpdateInfo { get; set; }

        /// <summary>
        /// Only when debug mode is on and no debugger is attached; the modal box blocks Initialize
        /// until it is dismissed, giving time to attach one.
        /// </summary>
        private void WaitForDebuggerAttach()
        {
            if (DebugMode && !System.Diagnostics.Debugger.IsAttached)
            {
                MessageBox.Show("Waiting for debugger attach", "AcSeamless.dll", MessageBoxButton.OK, MessageBoxImage.Stop);
            }
        }

        /// <summary>
        /// Runs once startup UI is done, either as the registered callback or directly from
        /// Initialize; if the palette set does not exist yet, the ribbon work waits for its
        /// creation event.
        /// </summary>
        private void OnLeaveStartup()
        {
            Highlight.Initialize();
            if (RibbonServices.RibbonPaletteSet == null)
            {
                RibbonServices.RibbonPaletteSetCreated += new EventHandler(RibbonServices_RibbonPaletteSetCreated);
            }
            else
            {
                OnRibbonPaletteSetCreated();
            }
        }

        public void Initialize()
        {
            // In debug mode Logger gets a StringBuilder for the length of Initialize; DumpLog is
            // called at the end, and StringBuilderInst is reset to null on every path.
            if (DebugMode)
            {
                Logger.StringBuilderInst = new System.Text.StringBuilder();
            }
            Logger.Log(0, $"[Seamless] DLL initializing...");

            // Read before the state is overwritten below, since the reload command sets
            // INIT_BY_COMMAND before calling Initialize.
            var bInitByCommand = (this.SeamlessState == AcSeamless.InitState.INIT_BY_COMMAND);

            if (!bInitByCommand)
                WaitForDebuggerAttach();

            try
            {
                RegisterSystemEvents();

                this.SeamlessState = InitState.INIT;
                SeamlessObj = this;
                this.ProductUpdateInfo = new Updates();
                this.UpdaterInstance = new Updater();

                // When started by command, the updater is created but not run, and the instance is
                // kept even with no highlight items.
                if (!bInitByCommand)
                {
                    this.UpdaterInstance.Run();
                }
                // Set before the handler hooks so that Terminate, if called from the paths below,
                // sees a state other than NOT_INIT or FAIL and unhooks them.
                SeamlessState = AcSeamless.InitState.INIT_HANDLER;
                ComponentManager.IsDialogLauncherButtonWide = true;

                // If the help button is already initialized, its callback runs at once; otherwise
                // it runs from a one-shot Initialized handler.
                RibbonMenuButton help = ComponentManager.HelpButton;
                if (help != null)
                {
                    if (help.IsInitialized)
                    {
                        OnHelpButtonInitialized();
                    }
                    else
                    {
                        help.Initialized += HelpButton_Initialized;
                    }
                }

                // We load the highlighting after the CUI so we have a better chance of matching CUI items with highlight items since the CUI takes priority
                if (!Autodesk.AutoCAD.Internal.Utils.RegisterLeaveStartupUiCallback(OnLeaveStartup))
                {
                    // If the startup callback cannot be registered, the highlighting setup runs
                    // immediately.
                    OnLeaveStartup();
                }

                // With nothing to highlight on a normal load, the add-in undoes its hooks and goes
                // back to NOT_INIT, so later Terminate calls do nothing.
                if (SeamlessObj.ProductUpdateInfo.HighlightItems.Count == 0 && !bInitByCommand)
                {
                    this.Terminate();
                    SeamlessState = AcSeamless.InitState.NOT_INIT;
                }
                else
                {
                    SeamlessState = AcSeamless.InitState.OK;
                }
            }
            catch (System.Exception ex)
            {
                // Terminate runs with whatever state was reached; from NOT_INIT it does nothing,
                // from INIT or later it unhooks handlers. The state then becomes FAIL.
                Logger.LogAndAssert(1, $"[Seamless] Unexpected error initializing: {ex.Message}");
                this.Terminate();
                SeamlessState = AcSeamless.InitState.FAIL;
            }

            Logger.Log(0, $"[Seamless] DLL initialize end");
            if (DebugMode)
            {
                Logger.DumpLog(null);
            }
            Logger.StringBuilderInst = null;
        }

        /// <summary>
        /// Does work only after Initialize got past INIT; removes the ribbon, help menu and
        /// module-load handlers added elsewhere, commits Updates serialization, and clears
        /// SeamlessObj. SeamlessState itself is left unchanged here.
        /// </summary>
        public void Terminate()
        {
            if (SeamlessState != AcSeamless.InitState.NOT_INIT
                && SeamlessState != AcSeamless.InitState.FAIL)
            {
                this.UpdaterInstance = null;

                if (RibbonServices.RibbonPaletteSet is RibbonPaletteSet ribbonPaletteSet)
                {
                    ribbonPaletteSet.TabLoaded -= Highlighter.RibbonPaletteSet_TabLoaded;
                    ribbonPaletteSet.TabActivated -= Highlighter.RibbonPaletteSet_TabActivated;
                }

                RibbonMenuButton help = ComponentManager.HelpButton;
                if (help != null)
                {
                    ((ObservableCollection<RibbonItem>)help.Items).CollectionChanged -= Highlighter.HelpMenu_CollectionChanged;
                    help.DropDownOpened -= Highlighter.HelpButton_DropDownOpened;
                }

                SystemObjects.DynamicLinker.ModuleLoaded -= Highlighter.DynamicLinker_ModuleLoaded;

                Updates.CommitSerialization();

                SeamlessObj = null;
            }
        }

        private void RegisterSystemEvents()
        {
            SystemObjects.DynamicLinker.ModuleLoaded += Highlighter.DynamicLinker_ModuleLoaded;
        }
        /// <summary>
        /// Removes itself first so the help button callback runs only once.
        /// </summary>
        private void HelpButton_Initialized(object sender, EventArgs e)
        {
            ComponentManager.HelpButton.Initialized -= HelpButton_Initialized;
            OnHelpButtonInitialized();
        }

        private void OnHelpButtonInitialized()
        {
            //As there is no plan to highlight/unhighlight this button, no need to initialize here.
        }
        /// <summary>
        /// Counterpart of the removals in Terminate; each handler added here is taken off there.
        /// </summary>
        private void RegisterRibbonEvents()
        {
            RibbonMenuButton help = ComponentManager.HelpButton;
            if (help != null)
            {
                ((ObservableCollection<RibbonItem>)help.Items).CollectionChanged += Highlighter.HelpMenu_CollectionChanged;
                help.DropDownOpened += Highlighter.HelpButton_DropDownOpened;
            }

            if (RibbonServices.RibbonPaletteSet is RibbonPaletteSet ribbonPaletteSet)
            {
                ribbonPaletteSet.TabLoaded += Highlighter.RibbonPaletteSet_TabLoaded;
                ribbonPaletteSet.TabActivated += Highlighter.RibbonPaletteSet_TabActivated;
            }
        }

        private void RibbonServices_RibbonPaletteSetCreated(object sender, EventArgs e)
        {
            RibbonServices.RibbonPaletteSetCreated -= RibbonServices_RibbonPaletteSetCreated;
            OnRibbonPaletteSetCreated();
        }

        /// <summary>
        /// With a new update, persistent badge animations are switched on and the refresh waits for
        /// the application to be idle; otherwise it waits for the ribbon to load. If there is no
        /// new update and no ribbon, nothing further is scheduled.
        /// </summary>
        private void OnRibbonPaletteSetCreated()
        {
            if (ProductUpdateInfo.NewUpdatePresent)
            {
                BadgeAnimationsManager.EnablePersistentAnimations();
                if (Application.IsQuiescent)
                {
                    OnApplicationIdle();
                }
                else
                {
                    Application.Idle += Application_Idle;
                }
            }
            else if (ComponentManager.Ribbon != null)
            {
                // Both paths end in OnApplicationIdle, either now or from the one-shot Loaded
                // handler.
                if (ComponentManager.Ribbon.IsLoaded)
                {
                    OnRibbonLoaded();
                }
                else
                {
                    ComponentManager.Ribbon.Loaded += Ribbon_Loaded;
                }
            }
        }

        private void Ribbon_Loaded(object sender, RoutedEventArgs e)
        {
            ComponentManager.Ribbon.Loaded -= Ribbon_Loaded;

            OnRibbonLoaded();
        }

        private void OnRibbonLoaded()
        {
            // OnRibbonLoaded and OnApplicationIdle must be separate so that we don't crash if only OnApplicationIdle is called.  
            // This is because modelessly we want to respond to Loaded and Idle is a bad API.
            OnApplicationIdle();
        }

        private void Application_Idle(object sender, EventArgs e)
        {
            Application.Idle -= Application_Idle;
            OnApplicationIdle();
        }

        /// <summary>
        /// Ribbon events are hooked here, after the ribbon exists; the refresh itself needs at
        /// least one open document.
        /// </summary>
        private void OnApplicationIdle()
        {
            this.RegisterRibbonEvents();

            // If we have active docs, we can show the highlighting, otherwise we must delay until a document is created
            if (Application.DocumentManager.Count > 0)
            {
                // A 3000 ms delay is used when persistent animations are on; RefreshHighlights
                // turns them off again when it finishes.
                if (BadgeAnimationsManager.PersistentAnimationsEnabled())
                {
                    Highlight.RefreshHighlightsDelayed(3000);
                }
                else
                {
                    Highlight.RefreshHighlights();
                }
            }
            else
            {
                Application.DocumentManager.DocumentCreated += DocumentManager_DocumentCreated;
            }
        }

        /// <summary>
        /// Keeps listening until a creation event carries a document, then defers the refresh to
        /// the next idle moment.
        /// </summary>
        private void DocumentManager_DocumentCreated(object sender, DocumentCollectionEventArgs e)
        {
            if (e.Document != null)
            {
                Application.DocumentManager.DocumentCreated -= DocumentManager_DocumentCreated;
                Application.Idle += Application_IdleAfterDocumentCreated;
            }
        }

        /// <summary>
        /// Same choice as OnApplicationIdle but with a 2000 ms delay; ribbon events were already
        /// hooked before this handler was added.
        /// </summary>
        private void Application_IdleAfterDocumentCreated(object sender, EventArgs e)
        {
            Application.Idle -= Application_IdleAfterDocumentCreated;

            if (BadgeAnimationsManager.PersistentAnimationsEnabled())
            {
                Highlight.RefreshHighlightsDelayed(2000);
            }
            else
            {
                Highlight.RefreshHighlights();
            }
        }
    }
}
