/*
 * Tests the update pipeline on a fresh host per test. Updates turns installed and stored revisions
 * from the registry into per-product states and highlight items. Updater runs the global task
 * file's tasks that the user's local task file lacks, and the merge tasks change the user's
 * support files. Registry state comes from TestHost's Install, Sessions and StoredRevisions, and
 * task files from SeamlessTasks.Write. Results are read back through SeamlessTasks.Parse, Stored
 * and the customization file. Dispose also clears the static logger buffer, the global update
 * folder's files and the local update folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.AcSeamless;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    /// <summary>Update state, task files, the updater and the first-run CUI replacement.</summary>
    public class UpdatePipelineTests : IDisposable
    {
        private readonly TestHost host = new TestHost();
        /// <summary>
        /// ProductUpdateStates is keyed by the root plus the product, without the language suffix
        /// that UserKey carries.
        /// </summary>
        private const string ProductKey = TestHost.Root + @"\ACAD-8001";

        public void Dispose()
        {
            host.Dispose();
            Logger.StringBuilderInst = null;
            foreach (string file in Directory.GetFiles(Utils.GetGlobalUpdatePath()))
                File.Delete(file);
            if (Directory.Exists(Utils.GetLocalUpdatePath()))
                Directory.Delete(Utils.GetLocalUpdatePath(), true);
        }

        /// <summary>
        /// Writes three MFC items for OPTIONS with versions 1, 2 and 3 and Ids 100, 200 and 300.
        /// The Ids that come back show which versions Updates treated as new.
        /// </summary>
        private string Highlights()
        {
            string file = Path.Combine(host.Folder, "acad.update");
            File.WriteAllText(file, "<Highlights>" + string.Concat(new[] { 1, 2, 3 }.Select(v =>
                $"<HighlightItem><UpdateVersion>{v}</UpdateVersion><ItemType>MFC</ItemType><Id>{v}00</Id><DialogId>OPTIONS</DialogId></HighlightItem>")) + "</Highlights>");
            return file;
        }

        /// <summary>
        /// Reads a value stored under the product's update key, or null when the key does not
        /// exist.
        /// </summary>
        private static object Stored(string name) => Registry.CurrentUser.OpenSubKey(TestHost.UpdateKey)?.GetValue(name);

        [Fact]
        public void AnUpgradeSinceTheLastSessionHighlightsTheNewWindow()
        {
            // Installed 3, stored 1 and 2: the stored current revision 2 becomes the previous one
            // and 3 becomes current. Only the version 3 item, Id 300, is highlighted, and 3 is
            // written back as CurrentRevision.
            host.Install(3, Highlights());
            host.Sessions(5);
            host.StoredRevisions(1, 2);

            var updates = new Updates();

            var state = updates.ProductUpdateStates[ProductKey];
            Assert.Equal(2u, state.UpdatesPrevRevValue);
            Assert.Equal(3u, state.UpdatesCurrRevValue);
            Assert.Equal(new[] { "300" }, updates.HighlightItems.Select(x => x.Id).ToArray());
            Assert.True(updates.NewUpdatePresent);
            Assert.True(updates.FirstUpdateShown);
            Assert.Equal("3", Stored("CurrentRevision"));
            // The profile's menu file is the user's acad menu in the roaming support folder, with
            // no extension.
            Assert.Equal(Path.Combine(host.UserSupport, "acad"), state.ProfileInfo.Single().MenuFile);
        }

        [Fact]
        public void AFirstUpdateOfOneProductIsKeptBesideAnUnchangedOneAndWithoutAProfileKey()
        {
            // Product 8001 moves from stored 2 to installed 3, while 8002 stays at 1. With the
            // Profiles key deleted, a first update is still reported and only item 300 is
            // highlighted.
            host.Install(3, Highlights());
            host.Install(1, Highlights(), "ACAD-8002");
            host.Sessions(5);
            host.StoredRevisions(2, 2);
            host.StoredRevisions(1, 1, "ACAD-8002");
            Registry.CurrentUser.DeleteSubKeyTree(TestHost.UserKey + @"\Profiles");

            var updates = new Updates();

            Assert.True(updates.IsFirstUpdate);
            Assert.Equal(new[] { "300" }, updates.HighlightItems.Select(x => x.Id).ToArray());
            Assert.Equal(3u, updates.ProductUpdateStates[ProductKey].UpdatesCurrRevValue);
        }

        [Fact]
        public void AFirstRunGetsABaselineAndNothingHighlighted()
        {
            // No sessions and no stored revisions: both revisions take the installed 2 and nothing
            // is highlighted. 2 is stored as the previous revision, which sets a baseline.
            host.Install(2, Highlights());

            var updates = new Updates();

            var state = updates.ProductUpdateStates[ProductKey];
            Assert.Equal(2u, state.UpdatesPrevRevValue);
            Assert.Equal(2u, state.UpdatesCurrRevValue);
            Assert.Empty(updates.HighlightItems);
            Assert.False(updates.NewUpdatePresent);
            Assert.Equal("2", Stored("PreviousRevision"));
        }

        [Fact]
        public void AStoredStateAboveTheInstalledUpdateIsADowngrade()
        {
            // Stored 3 against installed 1: the previous revision keeps 3 and the current drops to
            // 1. That previous-above-current shape is what the downgrade test below hands to
            // Updater.
            host.Install(1, Highlights());
            host.Sessions(5);
            host.StoredRevisions(3, 3);

            var state = new Updates().ProductUpdateStates[ProductKey];

            Assert.Equal(3u, state.UpdatesPrevRevValue);
            Assert.Equal(1u, state.UpdatesCurrRevValue);
        }

        /// <summary>
        /// Builds a task that merges into the user's acad.lin. When sourceExists is false the
        /// source is never written, so running the task fails.
        /// </summary>
        private LINMergeTask LinTask(string id, int version, bool sourceExists)
        {
            string source = Path.Combine(host.Folder, $"delivered{id}.lin");
            if (sourceExists)
                File.WriteAllText(source, $"*LINE{id},Line {id}\nA,.5,-.25\n");
            return new LINMergeTask { ID = id, UpdateVersion = version, SourceFile = source, TargetFile = Path.Combine(host.UserSupport, "acad.lin") };
        }

        /// <summary>
        /// The user's record of tasks already run, which Updater compares against and rewrites.
        /// </summary>
        private string LocalTaskFile => Path.Combine(host.Folder, "roaming", "acad.task");

        /// <summary>
        /// Creates the global update folder if needed and writes the tasks as its acad.task, the
        /// file Updater compares against the local one.
        /// </summary>
        private static void WriteGlobal(params SeamlessTask[] tasks)
        {
            Directory.CreateDirectory(Utils.GetGlobalUpdatePath());
            SeamlessTasks.Write(new SeamlessTasks { Tasks = tasks }, Path.Combine(Utils.GetGlobalUpdatePath(), "acad.task"));
        }

        /// <summary>
        /// A product state with the given revisions and DoMerge set, handed straight to Updater.Run
        /// without going through the registry.
        /// </summary>
        private static Updates.PerProductUpdateState State(uint previous, uint current) =>
            new Updates.PerProductUpdateState { UpdatesPrevRevValue = previous, UpdatesCurrRevValue = current, DoMerge = true };

        [Fact]
        public void AnUpgradeRunsAndRecordsOnlyTheTasksTheUserHasNotRun()
        {
            File.WriteAllText(Path.Combine(host.UserSupport, "acad.lin"), "*MINE,Mine\nA,1,-1\n");
            // The first task would fail if it ran: it is already in the user's task file.
            WriteGlobal(LinTask("001", 1, false), LinTask("002", 2, true));
            SeamlessTasks.Write(new SeamlessTasks { Tasks = new SeamlessTask[] { LinTask("001", 1, false) } }, LocalTaskFile);

            // Task 001 is already in the local file, so only 002 runs; both IDs then appear in the
            // local file in order.
            new Updater().Run(State(1, 2), "acad.task");

            Assert.Equal(new[] { "001", "002" }, SeamlessTasks.Parse(LocalTaskFile).Tasks.Select(x => x.ID).ToArray());
            Assert.Contains("*LINE002,Line 002", File.ReadAllLines(Path.Combine(host.UserSupport, "acad.lin")));

            // A second run with the same files finds nothing new, and the count stays at 2.
            new Updater().Run(State(1, 2), "acad.task");
            Assert.Equal(2, SeamlessTasks.Parse(LocalTaskFile).Tasks.Length);
        }

        [Fact]
        public void AFailingTaskIsNotRecorded()
        {
            WriteGlobal(LinTask("003", 2, false));

            // Task 003 has no source, so its merge fails and the local task file is not even
            // created.
            new Updater().Run(State(1, 2), "acad.task");

            Assert.False(File.Exists(LocalTaskFile));
        }

        [Fact]
        public void ALocalTaskFileWithNoTasksGetsTheNewOnes()
        {
            File.WriteAllText(Path.Combine(host.UserSupport, "acad.lin"), "*MINE,Mine\nA,1,-1\n");
            WriteGlobal(LinTask("002", 2, true));
            // The local file exists but lists no tasks, so every global task counts as new and 002
            // runs.
            File.WriteAllText(LocalTaskFile, "<SeamlessTasks/>");

            new Updater().Run(State(1, 2), "acad.task");

            Assert.Equal(new[] { "002" }, SeamlessTasks.Parse(LocalTaskFile).Tasks.Select(x => x.ID).ToArray());
        }

        [Fact]
        public void ADerivedProductWithoutABaseProductStateRunsItsOwnPass()
        {
            // The host is pointed at product 8002, and ACUD_PRODUCT marks it as a derived product.
            // With no state for a base product, Run with no arguments must still do a pass of its
            // own and mark the first run done.
            string derivedKey = TestHost.Root + @"\ACAD-8002:409";
            Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.SetUp(host.Folder, derivedKey);
            Environment.SetEnvironmentVariable("ACUD_PRODUCT", "ACADE");
            host.Install(1, Highlights(), "ACAD-8002");
            host.StartPlugin();
            Assert.False(Updates.CurrentUserFirstRunDone);

            new Updater().Run();

            Assert.True(Updates.CurrentUserFirstRunDone);
        }

        [Fact]
        public void ADowngradeRemovesTheNewerTasksAndUnmergesTheMenu()
        {
            // The user's menu holds the merged Annotate elements, and the local file holds tasks
            // 001 and 002.
            string menu = CustomizationTests.Write(host.UserSupport, "acad.cuix", CustomizationTests.MergedCui);
            SeamlessTasks.Write(new SeamlessTasks { Tasks = new SeamlessTask[] { LinTask("001", 1, true), LinTask("002", 2, true) } }, LocalTaskFile);
            var downgrade = State(2, 1);
            // The profile's menu file is given without its extension.
            downgrade.ProfileInfo = new List<Updates.ProfileData> { new Updates.ProfileData { LanguageCode = 1033, MenuFile = Path.ChangeExtension(menu, null) } };
            // Rewritten so the merged elements carry UpdateVersion 2, above the target revision 1.
            CustomizationTests.Write(host.UserSupport, "acad.cuix", CustomizationTests.MergedCui.Replace("UpdateVersion='1'", "UpdateVersion='2'"));

            // Going from 2 to 1 drops task 002 and removes the version 2 panel P_Annotate from the
            // menu.
            new Updater().Run(downgrade, "acad.task");

            Assert.Equal(new[] { "001" }, SeamlessTasks.Parse(LocalTaskFile).Tasks.Select(x => x.ID).ToArray());
            Assert.Null(RibbonHelper.FindElement(new Autodesk.AutoCAD.Customization.CustomizationSection(menu), "P_Annotate"));

            // Going from 1 to 0 removes the last task, and the empty local file is deleted.
            new Updater().Run(State(1, 0), "acad.task");
            Assert.False(File.Exists(LocalTaskFile));
        }

        [Fact]
        public void AnUpdateMergesTheDeliveredMenuIntoTheUsersMenuAndWorkspace()
        {
            host.Install(2, Highlights());
            host.Sessions(5);
            host.StoredRevisions(1, 1);
            // Update 2 as delivered: a new Annotate panel on a new tab, which the Drafting workspace gains.
            CustomizationTests.Write(Directory.CreateDirectory(Utils.GetLocalUpdatePath()).FullName, "acad.cuix", CustomizationTests.UserCui
                .Replace("</RibbonRoot>", "<RibbonPanelSource ElementID='P_Annotate' UpdateVersion='2'><RibbonRow ElementID='R_Annotate1' UpdateVersion='2'><RibbonCommandButton ElementID='B_Text' MenuMacroID='ID_Text' UpdateVersion='2'/></RibbonRow></RibbonPanelSource>" +
                    "<RibbonTabSource ElementID='T_Annotate' UpdateVersion='2'><RibbonPanelSourceReference ElementID='PR_Annotate' PanelId='P_Annotate' UpdateVersion='2'/></RibbonTabSource></RibbonRoot>")
                .Replace("Name='Drafting'", "Name='Drafting' UpdateVersion='2'")
                .Replace("</WSRibbonRoot>", "<WSRibbonTabSourceReference ElementID='WST_Annotate' TabId='T_Annotate' UpdateVersion='2'><WSRibbonPanelSourceReference ElementID='WSP_Annotate' PanelId='P_Annotate' UpdateVersion='2'/></WSRibbonTabSourceReference></WSRibbonRoot>"));
            string user = CustomizationTests.Write(host.UserSupport, "acad.cuix", CustomizationTests.UserCui);
            // One CUI merge task, 004, for update 2; stored 1 against installed 2 makes it new.
            WriteGlobal(new CUIMergeTask { ID = "004", UpdateVersion = 2 });
            host.StartPlugin();
            // The log is captured so the test can check that no merge step reported a failure.
            Logger.StringBuilderInst = new System.Text.StringBuilder();

            new Updater().Run();

            Assert.DoesNotContain("Merging failed", Logger.StringBuilderInst.ToString());
            var cui = new Autodesk.AutoCAD.Customization.CustomizationSection(user);
            Assert.NotNull(RibbonHelper.FindElement(cui, "B_Text"));
            // The new tab comes after T_Home in Drafting, hidden and with its single panel, and
            // task 004 is recorded locally.
            var tabs = cui.getWorkspace("Drafting").WorkspaceRibbonRoot.WorkspaceTabs.Cast<Autodesk.AutoCAD.Customization.WSRibbonTabSourceReference>().ToList();
            Assert.Equal(new[] { "T_Home", "T_Annotate" }, tabs.Select(x => x.TabId).ToArray());
            Assert.False(tabs[1].Show);
            Assert.Equal(new[] { "P_Annotate" }, tabs[1].Panels.Cast<Autodesk.AutoCAD.Customization.WSRibbonPanelSourceReference>().Select(x => x.PanelId).ToArray());
            Assert.Equal(new[] { "004" }, SeamlessTasks.Parse(LocalTaskFile).Tasks.Select(x => x.ID).ToArray());
        }

        [Fact]
        public void TaskFilesParseBackWithTheirTypesAndDiffByID()
        {
            string file = Path.Combine(host.Folder, "acad.task");
            var written = new SeamlessTasks { Tasks = new SeamlessTask[] { new CUIMergeTask { ID = "1", UpdateVersion = 1 }, new PGPMergeTask { ID = "2", UpdateVersion = 1 }, new PATMergeTask { ID = "3", UpdateVersion = 2 } } };
            Assert.True(SeamlessTasks.Write(written, file));

            var read = SeamlessTasks.Parse(file);

            Assert.Equal(new[] { typeof(CUIMergeTask), typeof(PGPMergeTask), typeof(PATMergeTask) }, read.Tasks.Select(x => x.GetType()).ToArray());
            // Every task read back has the TaskFileName acad, matching the acad.task file it was
            // written to.
            Assert.All(read.Tasks, x => Assert.Equal("acad", x.TaskFileName));
            // Compare treats lists with the same tasks as equal. GetDiff keeps the first list's
            // tasks whose ID is missing from the second, here 1 and 3, and returns the first list
            // itself when the second is null.
            Assert.True(SeamlessTasks.Compare(written, read));
            var local = new SeamlessTasks { Tasks = new SeamlessTask[] { new PGPMergeTask { ID = "2", UpdateVersion = 1 } } };
            Assert.False(SeamlessTasks.Compare(written, local));
            Assert.Equal(new[] { "1", "3" }, SeamlessTasks.GetDiff(read, local).Tasks.Select(x => x.ID).ToArray());
            Assert.Same(read, SeamlessTasks.GetDiff(read, null));
        }

        [Fact]
        public void AFirstRunReplacesTheUsersMenusUnlessOneIsUserModified()
        {
            CustomizationTests.Write(host.CachedSupport, "acad.cuix", CustomizationTests.DeliveredCui);
            string user = CustomizationTests.Write(host.UserSupport, "acad.cuix", CustomizationTests.UserCui);

            // With no files set, the first run copies the cached menu over the user's.
            Assert.True(new CUIMergeTask().Run(null));
            Assert.Equal(File.ReadAllText(Path.Combine(host.CachedSupport, "acad.cuix")), File.ReadAllText(user));

            // Once the cached menu marks an element with UserVersion, the user's menu is left as
            // UserCui, whose single quotes end up as double quotes in the file.
            CustomizationTests.Write(host.CachedSupport, "acad.cuix", CustomizationTests.DeliveredCui.Replace("ElementID='B_Text'", "ElementID='B_Text' UserVersion='1'"));
            CustomizationTests.Write(host.UserSupport, "acad.cuix", CustomizationTests.UserCui);
            Assert.True(new CUIMergeTask().Run(null));
            Assert.Equal(CustomizationTests.UserCui.Replace('\'', '"'), File.ReadAllText(user));
        }

        [Fact]
        public void MergeBehaviorAndTargetComeFromTheProductsUpdateKey()
        {
            host.Install(1, Highlights());
            host.StoredRevisions(1, 1);
            host.StartPlugin();
            // The task's own settings come back while the update key holds no merge values.
            var task = new CUIMergeTask { MergeBehavior = CUIMergeTask.CUIXMergeBehavior.ProductRoamableOnly, MergeTarget = CUIMergeTask.CUIXMergeTarget.CurrentProfileOnly };
            // The key holds no merge values yet: the task's own settings stand.
            Assert.Equal(CUIMergeTask.CUIXMergeBehavior.ProductRoamableOnly, task.MergeBehavior);
            Assert.Equal(CUIMergeTask.CUIXMergeTarget.CurrentProfileOnly, task.MergeTarget);
            using (var key = Registry.CurrentUser.CreateSubKey(TestHost.UpdateKey))
            {
                // Once the values are written under the key, the properties return them, so the
                // key is read on every get.
                key.SetValue("CUIXMergeBehavior", "ProductNameOnly");
                key.SetValue("CUIXMergeTarget", "Default");
            }

            Assert.Equal(CUIMergeTask.CUIXMergeBehavior.ProductNameOnly, task.MergeBehavior);
            Assert.Equal(CUIMergeTask.CUIXMergeTarget.Default, task.MergeTarget);

            // After Terminate the key is no longer read, and the task's own behaviour returns.
            AcSeamless.SeamlessObj.Terminate();
            Assert.Equal(CUIMergeTask.CUIXMergeBehavior.ProductRoamableOnly, task.MergeBehavior);
        }
    }
}
