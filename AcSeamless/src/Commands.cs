using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Customization;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Ribbon;
using Autodesk.Internal.Windows;
using Autodesk.Windows;

namespace Autodesk.AutoCAD.AcSeamless
{
    /// <summary>
    /// Commands Class for Assembly AcSeamless.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [System.Diagnostics.DebuggerNonUserCode]
    public class Commands
    {
        private static System.Resources.ResourceManager resourceMan;
        private static System.Globalization.CultureInfo resourceCulture;

        internal Commands()
        {
        }

        [CommandMethod("AcSeamless", "HIGHLIGHTNEW", "HIGHLIGHTNEW", CommandFlags.Modal)]
        public static void HighlightNew()
        {
            Highlight.ShowNew();
        }

        [EnvVarExistsCondition("QACommands", "1")]
        [CommandMethod("su_update")]
        public static void SeamlessUpdate()
        {
            MessageBox.Show("Runs Seamless Update immediately.", "What it does");
            AcSeamless.SeamlessObj?.UpdaterInstance?.Run();
        }

        [EnvVarExistsCondition("QACommands", "1")]
        [CommandMethod("su_generate")]
        public static void SeamlessUpdate_Generate()
        {
            MessageBox.Show("Creates SeamlessUpdate.xml with random values in Update folder.\nAlso adds registry keys for AutoCAD Update. Default value for\n" +
                "the Update level is 1, unless SEAMLESSUPDATELEVEL is set as an\nenvironment variable.\nRun su_reloadconfig and su_update commands respectively after.");
            var st = new SeamlessTasks();
            var tasks = new System.Collections.Generic.List<SeamlessTask>();
            var random = new Random();

            //Generate Tasks
            tasks.Add(new CUIMergeTask() { ID = random.Next(0, 1000).ToString(), UpdateVersion = 1 });
            tasks.Add(new LINMergeTask() { ID = random.Next(0, 1000).ToString(), UpdateVersion = 1 });
            tasks.Add(new PGPMergeTask() { ID = random.Next(0, 1000).ToString(), UpdateVersion = 1 });
            tasks.Add(new PATMergeTask() { ID = random.Next(0, 1000).ToString(), UpdateVersion = 1 });

            st.Tasks = tasks.ToArray();

            if (!System.IO.Directory.Exists(Utils.GetGlobalUpdatePath()))
                System.IO.Directory.CreateDirectory(Utils.GetGlobalUpdatePath());

            //Write Seamless Tasks
            SeamlessTasks.Write(st, System.IO.Path.Combine(Utils.GetGlobalUpdatePath(), "acad.task"));

            //Write Registry Keys
            string updatelevelStr = System.Environment.GetEnvironmentVariable("SeamlessUpdateLevel");
            int updatelevel = 1;
            if (String.IsNullOrEmpty(updatelevelStr) || !int.TryParse(updatelevelStr, out updatelevel)) updatelevel = 1;

            var productRootKey = Updates.ProductRootKey;
            using (var hkcu = Utils.OpenRegistry($"{productRootKey}\\ProductInfo\\{HostApplicationServices.Current.Product} {HostApplicationServices.Current.releaseMarketVersion} Update {updatelevel}", true, true))
            {
                hkcu.SetValue("HighlightsFile", $@"{Utils.GetGlobalUpdatePath()}\acad.update");
                hkcu.SetValue("SPNum", string.Format("{0}", updatelevel));
                hkcu.SetValue("BuildVer", string.Format("N.{0}00.0.0", updatelevel));
            }
        }

        [EnvVarExistsCondition("QACommands", "1")]
        [CommandMethod("su_clear")]
        public static void SeamlessUpdate_Clear()
        {
            MessageBox.Show("Clearing for re-update:\n" +
                "1.Delete SeamlessUpdate.xml from Update Folder\n" +
                "2.Delete SeamlessUpdate.xml from Roaming Folder\n" +
                "3.Delete UserFirstRunFlag\n" +
                "4.Rerun CUI Merge for first run to restore all CUIX from UserDataCache", "What it does");
            Updates.CurrentUserFirstRunDone = false;
            string[] taskFiles = Directory.GetFiles(Utils.GetGlobalUpdatePath(), "*.task").Union(Directory.GetFiles(HostApplicationServices.Current.RoamableRootFolder, "*.task")).ToArray();
            foreach (string taskFilePath in taskFiles)
            {
                if (File.Exists(taskFilePath))
                {
                    File.SetAttributes(taskFilePath, FileAttributes.Normal); //remove read-only true
                    File.Delete(taskFilePath);
                }
            }
            CUIMergeTask ctask = new CUIMergeTask();
            ctask.Run(null);

            //Clearing Update Level and Registry Keys
            string productRootKey = Updates.ProductRootKey;
            try
            {
                using (var hkcu = Utils.OpenRegistry(productRootKey, true))
                {
                    hkcu?.DeleteSubKeyTree("Update");
                }

                //Update for Dev Subkeys
                using (var hkcu = Utils.OpenRegistry($"{productRootKey}\\ProductInfo", true, true))
                {
                    if (hkcu != null)
                    {
                        var subKeys = hkcu.GetSubKeyNames();
                        foreach (var keyValue in subKeys)
                        {
                            if (keyValue.Contains("Update"))
                            {
                                hkcu.DeleteSubKeyTree(keyValue);
                            }
                        }
                    }
                }
            }
            catch { }
            string cur_ws = (string)Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("WSCURRENT");
            Autodesk.AutoCAD.Internal.Utils.ReloadMenus(cur_ws, true, true);
        }

        [EnvVarExistsCondition("QACommands", "1")]
        [CommandMethod("su_reloadconfig")]
        public static void SeamlessUpdate_ReloadConfig()
        {
            MessageBox.Show("Attempt to reloads the configuration registry and files.\nIf doesn't work, try running su_generate first");
            try
            {

                if (AcSeamless.SeamlessObj == null || AcSeamless.SeamlessObj.SeamlessState < AcSeamless.InitState.INIT)
                {
                    //Manual initial AcSeamless as command trigger
                    AcSeamless parentApp = new AcSeamless();
                    parentApp.SeamlessState = AcSeamless.InitState.INIT_BY_COMMAND;
                    parentApp.Initialize();
                }
                else
                {
                    //Reload Registry
                    MessageBox.Show("Reloading registry and acad.update");
                    AcSeamless.SeamlessObj.ProductUpdateInfo = new Updates();
                }
                MessageBox.Show($"Config:\nPrevious Version = {Updates.CurrentProductUpdateState.Value.UpdatesPrevRevValue}" + $"\nCurrent Version = {Updates.CurrentProductUpdateState.Value.UpdatesCurrRevValue}");
            }
            catch (System.Exception)
            {

            }

        }


        [EnvVarExistsCondition("QACommands", "1")]
        [CommandMethod("AcSeamless", "+HighlightUI", "+HighlightUI", CommandFlags.Modal)]
        public static void HighlightUI()
        {
            Autodesk.AutoCAD.EditorInput.Editor editor = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;

            PromptResult idResult = editor.GetString(HighlightUIPrompt);
            if (idResult.Status != PromptStatus.OK)
            {
                return;
            }

            RibbonServices.RibbonPaletteSet.LoadInvisibleTabContents();

            Highlighter.SetRibbonHighlight(idResult.StringResult, HighlightMode.Busy);
        }

        [EnvVarExistsCondition("QACommands", "1")]
        [CommandMethod("AcSeamless", "+UnhighlightUI", "+UnhighlightUI", CommandFlags.Modal)]
        public static void UnhighlightUI()
        {
            Autodesk.AutoCAD.EditorInput.Editor editor = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;

            PromptResult idResult = editor.GetString(UnhighlightUIPrompt);
            if (idResult.Status != PromptStatus.OK)
            {
                return;
            }

            RibbonServices.RibbonPaletteSet.LoadInvisibleTabContents();

            Highlighter.SetRibbonHighlight(idResult.StringResult, HighlightMode.Off);
        }

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    System.Resources.ResourceManager manager = new System.Resources.ResourceManager("Autodesk.AutoCAD.AcSeamless.Commands", typeof(Commands).Assembly);
                    resourceMan = manager;
                }
                return resourceMan;
            }
        }

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        internal static string HighlightUIPrompt
        {
            get
            {
                return ResourceManager.GetString("HighlightUIPrompt");
            }
        }

        internal static string ShowNewOptionOn
        {
            get
            {
                return ResourceManager.GetString("ShowNewOptionOn");
            }
        }

        internal static string ShowNewOptionOff
        {
            get
            {
                return ResourceManager.GetString("ShowNewOptionOff");
            }
        }

        internal static string ShowNewPrompt
        {
            get
            {
                return ResourceManager.GetString("ShowNewPrompt");
            }
        }

        internal static string UnhighlightUIPrompt
        {
            get
            {
                return ResourceManager.GetString("UnhighlightUIPrompt");
            }
        }
    }
}
