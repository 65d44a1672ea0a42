/*
 * Runs the ribbon merge, workspace merge, unmerge, validators and user-edit check against small
 * customization files written into a temporary folder for each test. Each test writes XML
 * constants through Write, runs one of RibbonMerger, WorkspaceMerger, CUIUnmerger,
 * RibbonValidator, CUIXValidator or Utils.CheckCUIXForUserUpdate on the paths, then reloads the
 * file as a CustomizationSection. It then checks IDs, parents and revision stamps through
 * RibbonHelper.FindElement. UserCui plays the user's file, DeliveredCui an update 1 to merge into
 * it, and MergedCui a file already holding update 1 for the unmerge. The workspace test runs the
 * ribbon merge first, so the user's ribbon holds the panel its new tab reference names.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.AcSeamless;
using Autodesk.AutoCAD.Customization;
using Xunit;

namespace Tests
{
    /// <summary>Ribbon and workspace merge, unmerge, validation and the user-modified check on customization files.</summary>
    public class CustomizationTests : IDisposable
    {
        /// <summary>
        /// A folder with a new GUID in its name for each test instance, since xUnit builds a new
        /// instance for every test; files with fixed names such as acad.cuix therefore do not
        /// collide between tests.
        /// </summary>
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cui_" + Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>
        /// xUnit constructs the class once per test, so Utils.InitCUIForTest runs before every
        /// test.
        /// </summary>
        public CustomizationTests()
        {
            Utils.InitCUIForTest();
        }

        /// <summary>
        /// The recursive delete removes every file a test wrote along with the folder; xUnit calls
        /// Dispose after each test.
        /// </summary>
        public void Dispose() => Directory.Delete(folder, true);

        // The user's file: two panels on the Home tab of the Drafting workspace.
        internal const string UserCui = @"<CustomizationSection MenuGroup='ACAD'><RibbonRoot>
  <RibbonPanelSource ElementID='P_Draw'><RibbonRow ElementID='R_Draw1'><RibbonCommandButton ElementID='B_Line' MenuMacroID='ID_Line'/></RibbonRow></RibbonPanelSource>
  <RibbonPanelSource ElementID='P_Modify'><RibbonRow ElementID='R_Modify1'><RibbonCommandButton ElementID='B_Move' MenuMacroID='ID_Move'/></RibbonRow></RibbonPanelSource>
  <RibbonTabSource ElementID='T_Home'><RibbonPanelSourceReference ElementID='PR_Draw' PanelId='P_Draw'/><RibbonPanelSourceReference ElementID='PR_Modify' PanelId='P_Modify'/></RibbonTabSource>
</RibbonRoot><Workspaces>
  <Workspace ElementID='WS_Drafting' Name='Drafting'><WSRibbonRoot ElementID='WSR_Drafting'>
    <WSRibbonTabSourceReference ElementID='WST_Home' TabId='T_Home'><WSRibbonPanelSourceReference ElementID='WSP_Draw' PanelId='P_Draw'/><WSRibbonPanelSourceReference ElementID='WSP_Modify' PanelId='P_Modify'/></WSRibbonTabSourceReference>
  </WSRibbonRoot></Workspace>
</Workspaces></CustomizationSection>";

        // Update 1 as delivered: a new Annotate panel after Draw, a new row in Draw, the new panel on the Home tab.
        internal const string DeliveredCui = @"<CustomizationSection MenuGroup='ACAD'><RibbonRoot>
  <RibbonPanelSource ElementID='P_Draw' UpdateVersion='1'>
    <RibbonRow ElementID='R_Draw1'><RibbonCommandButton ElementID='B_Line' MenuMacroID='ID_Line'/></RibbonRow>
    <RibbonRow ElementID='R_Draw2' UpdateVersion='1'><RibbonCommandButton ElementID='B_Poly' MenuMacroID='ID_Pline' UpdateVersion='1'/></RibbonRow>
  </RibbonPanelSource>
  <RibbonPanelSource ElementID='P_Annotate' UpdateVersion='1'><RibbonRow ElementID='R_Annotate1' UpdateVersion='1'><RibbonCommandButton ElementID='B_Text' MenuMacroID='ID_Text' UpdateVersion='1'/></RibbonRow></RibbonPanelSource>
  <RibbonPanelSource ElementID='P_Modify'><RibbonRow ElementID='R_Modify1'><RibbonCommandButton ElementID='B_Move' MenuMacroID='ID_Move'/></RibbonRow></RibbonPanelSource>
  <RibbonTabSource ElementID='T_Home' UpdateVersion='1'><RibbonPanelSourceReference ElementID='PR_Draw' PanelId='P_Draw'/><RibbonPanelSourceReference ElementID='PR_Modify' PanelId='P_Modify'/><RibbonPanelSourceReference ElementID='PR_Annotate' PanelId='P_Annotate' UpdateVersion='1'/></RibbonTabSource>
</RibbonRoot><Workspaces>
  <Workspace ElementID='WS_Drafting' Name='Drafting' UpdateVersion='1'><WSRibbonRoot ElementID='WSR_Drafting' UpdateVersion='1'>
    <WSRibbonTabSourceReference ElementID='WST_Home' TabId='T_Home' UpdateVersion='1'><WSRibbonPanelSourceReference ElementID='WSP_Draw' PanelId='P_Draw'/><WSRibbonPanelSourceReference ElementID='WSP_Modify' PanelId='P_Modify'/><WSRibbonPanelSourceReference ElementID='WSP_Annotate' PanelId='P_Annotate' UpdateVersion='1'/></WSRibbonTabSourceReference>
  </WSRibbonRoot></Workspace>
</Workspaces></CustomizationSection>";

        /// <summary>
        /// Writes xml to name inside folder and returns the full path. The constants use single
        /// quotes so they fit in verbatim strings, and each one is turned into a double quote here.
        /// A test that compares the file's text must apply the same Replace to its expected string,
        /// as the duplicate-ID test does.
        /// </summary>
        internal static string Write(string folder, string name, string xml)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllText(path, xml.Replace('\'', '"'));
            return path;
        }

        /// <summary>
        /// The ElementIDs of the ribbon's panel sources, in the order the loaded file holds them.
        /// The tests use it to check where a merge inserted a panel or where an unmerge dropped
        /// one.
        /// </summary>
        private static string[] PanelIds(CustomizationSection cui) => cui.MenuGroup.RibbonRoot.RibbonPanelSources.Cast<RibbonPanelSource>().Select(x => x.ElementID).ToArray();

        [Fact]
        public void RibbonMergeInsertsNewPanelsAndControlsOnceAndStampsThem()
        {
            string user = Write(folder, "acad.cuix", UserCui);
            string delivered = Write(folder, "delivered.cuix", DeliveredCui);

            // In the delivered file the new Annotate panel comes after Draw. So after merging
            // update 1 from acad.task it is expected between Draw and Modify rather than at the
            // end, stamped with version 1 and the source name.
            Assert.Equal(CUIXMergeResult.OK, new RibbonMerger().MergeCUIX(delivered, user, 1, "acad.task"));

            var cui = new CustomizationSection(user);
            Assert.Equal(new[] { "P_Draw", "P_Annotate", "P_Modify" }, PanelIds(cui));
            var annotate = (RibbonPanelSource)RibbonHelper.FindElement(cui, "P_Annotate");
            Assert.Equal(1, annotate.Revision.UpdateVersion);
            Assert.Equal("acad.task", annotate.Revision.UpdateSource);
            Assert.NotNull(RibbonHelper.FindElement(cui, "B_Text"));
            var poly = RibbonHelper.FindElement(cui, "B_Poly");
            // B_Poly's parent is the new row R_Draw2, and that row's parent must be the user's
            // existing P_Draw, not a second copy of the panel.
            Assert.Same(RibbonHelper.FindElement(cui, "P_Draw"), poly.Parent.Parent);
            Assert.NotNull(RibbonHelper.FindElement(cui, "B_Line"));
            Assert.NotNull(RibbonHelper.FindElement(cui, "PR_Annotate"));

            // Keeping the text lets the second merge prove it changed nothing: the same version
            // from the same source is reported as SKIPPED, and the file stays byte for byte the
            // same.
            string merged = File.ReadAllText(user);
            Assert.Equal(CUIXMergeResult.SKIPPED, new RibbonMerger().MergeCUIX(delivered, user, 1, "acad.task"));
            Assert.Equal(merged, File.ReadAllText(user));
        }

        [Fact]
        public void RibbonMergeOfATargetWithADuplicateIdFailsAndLeavesItUntouched()
        {
            // Renaming R_Modify1 to R_Draw1 gives the user's file two elements with one ID. The
            // merge must return ERROR and write nothing, so the file still holds exactly the text
            // Write produced.
            string broken = UserCui.Replace("ElementID='R_Modify1'", "ElementID='R_Draw1'");
            string user = Write(folder, "acad.cuix", broken);
            string delivered = Write(folder, "delivered.cuix", DeliveredCui);

            Assert.Equal(CUIXMergeResult.ERROR, new RibbonMerger().MergeCUIX(delivered, user, 1, "acad.task"));
            Assert.Equal(broken.Replace('\'', '"'), File.ReadAllText(user));
        }

        [Fact]
        public void RibbonMergeGoesOnWhereTheDeliveredLayoutDiffersFromTheUsers()
        {
            // An old split button delivered again inside a new sub-panel, with a new separator and button.
            string user = Write(folder, "acad.cuix", UserCui.Replace("<RibbonCommandButton ElementID='B_Move' MenuMacroID='ID_Move'/>", "<RibbonSplitButton ElementID='S_Copy'><RibbonCommandButton ElementID='B_Copy'/></RibbonSplitButton>"));
            // First case: the user has split button S_Copy directly in R_Modify1, while the
            // delivered file wraps it in a new row panel RP_Array with a new separator and a new
            // button. The merge must still return OK and bring in B_Array.
            string delivered = Write(folder, "delivered.cuix", UserCui.Replace("<RibbonPanelSource ElementID='P_Modify'><RibbonRow ElementID='R_Modify1'><RibbonCommandButton ElementID='B_Move' MenuMacroID='ID_Move'/>",
                "<RibbonPanelSource ElementID='P_Modify' UpdateVersion='1'><RibbonRow ElementID='R_Modify1' UpdateVersion='1'><RibbonRowPanel ElementID='RP_Array' UpdateVersion='1'><RibbonRow ElementID='R_Array' UpdateVersion='1'>" +
                "<RibbonSplitButton ElementID='S_Copy' UpdateVersion='1'><RibbonCommandButton ElementID='B_Copy'/><RibbonSeparator ElementID='SEP_1' UpdateVersion='1'/><RibbonCommandButton ElementID='B_Array' UpdateVersion='1'/></RibbonSplitButton></RibbonRow></RibbonRowPanel>"));
            Assert.Equal(CUIXMergeResult.OK, new RibbonMerger().MergeCUIX(delivered, user, 1, "acad.task"));
            Assert.NotNull(RibbonHelper.FindElement(new CustomizationSection(user), "B_Array"));

            // A top-level row delivered again, which the user keeps inside a sub-panel.
            user = Write(folder, "acad.cuix", UserCui.Replace("<RibbonRow ElementID='R_Draw1'><RibbonCommandButton ElementID='B_Line' MenuMacroID='ID_Line'/></RibbonRow>",
                "<RibbonRow ElementID='R_Outer'><RibbonRowPanel ElementID='RP_Draw'><RibbonRow ElementID='R_Draw1'><RibbonCommandButton ElementID='B_Line' MenuMacroID='ID_Line'/></RibbonRow></RibbonRowPanel></RibbonRow>"));
            // Second case: the user moved R_Draw1 under RP_Draw inside R_Outer, while the
            // delivered file adds B_Poly to R_Draw1 at the top of the panel. B_Poly is expected in
            // the user's R_Draw1, and that row stays under RP_Draw, so the merge follows the
            // user's placement by ID.
            delivered = Write(folder, "delivered.cuix", UserCui.Replace("<RibbonPanelSource ElementID='P_Draw'><RibbonRow ElementID='R_Draw1'><RibbonCommandButton ElementID='B_Line' MenuMacroID='ID_Line'/>",
                "<RibbonPanelSource ElementID='P_Draw' UpdateVersion='1'><RibbonRow ElementID='R_Draw1' UpdateVersion='1'><RibbonCommandButton ElementID='B_Line' MenuMacroID='ID_Line'/><RibbonCommandButton ElementID='B_Poly' MenuMacroID='ID_Pline' UpdateVersion='1'/>"));
            Assert.Equal(CUIXMergeResult.OK, new RibbonMerger().MergeCUIX(delivered, user, 1, "acad.task"));
            var cui = new CustomizationSection(user);
            Assert.Same(RibbonHelper.FindElement(cui, "R_Draw1"), RibbonHelper.FindElement(cui, "B_Poly").Parent);
            Assert.Same(RibbonHelper.FindElement(cui, "RP_Draw"), RibbonHelper.FindElement(cui, "R_Draw1").Parent);
        }

        [Fact]
        public void WorkspaceMergeAddsTheDeliveredPanelReferenceToTheTab()
        {
            string user = Write(folder, "acad.cuix", UserCui);
            string delivered = Write(folder, "delivered.cuix", DeliveredCui);
            // Its result is not checked; this ribbon merge gives the user's ribbon the P_Annotate
            // panel that the delivered workspace references.
            new RibbonMerger().MergeCUIX(delivered, user, 1, "acad.task");

            // WorkspaceMerger takes only the version, with no source name.
            Assert.Equal(CUIXMergeResult.OK, new WorkspaceMerger().MergeCUIX(delivered, user, 1));

            var tab = new CustomizationSection(user).getWorkspace("Drafting").WorkspaceRibbonRoot.WorkspaceTabs.Cast<WSRibbonTabSourceReference>().Single();
            var panels = tab.Panels.Cast<WSRibbonPanelSourceReference>().ToList();
            // The delivered reference to P_Annotate is expected after the existing two, matching
            // its place in the delivered tab. Both that reference and the tab it joined are
            // stamped with version 1.
            Assert.Equal(new[] { "P_Draw", "P_Modify", "P_Annotate" }, panels.Select(x => x.PanelId).ToArray());
            Assert.Equal(1, panels[2].Revision.UpdateVersion);
            Assert.Equal(1, tab.Revision.UpdateVersion);
        }

        // A file holding update 1 as acad.task merged it, beside older content: a new panel and tab,
        // a new row in an old panel, a workspace tab of the update, and an old split button whose
        // drop-down got an update separator and button.
        internal const string MergedCui = @"<CustomizationSection MenuGroup='ACAD'><RibbonRoot>
  <RibbonPanelSource ElementID='P_Draw' UpdateVersion='1' UpdateSource='acad.task'>
    <RibbonRow ElementID='R_Draw1'><RibbonCommandButton ElementID='B_Line'/></RibbonRow>
    <RibbonRow ElementID='R_Draw2' UpdateVersion='1' UpdateSource='acad.task'><RibbonCommandButton ElementID='B_Poly' UpdateVersion='1'/></RibbonRow>
  </RibbonPanelSource>
  <RibbonPanelSource ElementID='P_Annotate' UpdateVersion='1' UpdateSource='acad.task'><RibbonRow ElementID='R_Annotate1' UpdateVersion='1'><RibbonCommandButton ElementID='B_Text' UpdateVersion='1'/></RibbonRow></RibbonPanelSource>
  <RibbonPanelSource ElementID='P_Modify'><RibbonRow ElementID='R_Modify1'><RibbonSplitButton ElementID='S_Copy'>
    <RibbonCommandButton ElementID='B_Copy'/><RibbonSeparator ElementID='SEP_1' UpdateVersion='1' UpdateSource='acad.task'/><RibbonCommandButton ElementID='B_Array' UpdateVersion='1'/>
  </RibbonSplitButton></RibbonRow></RibbonPanelSource>
  <RibbonTabSource ElementID='T_Home'><RibbonPanelSourceReference ElementID='PR_Draw' PanelId='P_Draw'/><RibbonPanelSourceReference ElementID='PR_Modify' PanelId='P_Modify'/></RibbonTabSource>
  <RibbonTabSource ElementID='T_Annotate' UpdateVersion='1' UpdateSource='acad.task'><RibbonPanelSourceReference ElementID='PR_Annotate' PanelId='P_Annotate' UpdateVersion='1'/></RibbonTabSource>
</RibbonRoot><Workspaces>
  <Workspace ElementID='WS_Drafting' Name='Drafting' UpdateVersion='1' UpdateSource='acad.task'><WSRibbonRoot ElementID='WSR_Drafting' UpdateVersion='1'>
    <WSRibbonTabSourceReference ElementID='WST_Home' TabId='T_Home'><WSRibbonPanelSourceReference ElementID='WSP_Draw' PanelId='P_Draw'/></WSRibbonTabSourceReference>
    <WSRibbonTabSourceReference ElementID='WST_Annotate' TabId='T_Annotate' UpdateVersion='1' UpdateSource='acad.task'><WSRibbonPanelSourceReference ElementID='WSP_Annotate' PanelId='P_Annotate' UpdateVersion='1'/></WSRibbonTabSourceReference>
  </WSRibbonRoot></Workspace>
</Workspaces></CustomizationSection>";

        [Fact]
        public void UnmergeRemovesWhatTheUpdateBroughtAndKeepsOlderContent()
        {
            string file = Write(folder, "acad.cuix", MergedCui);

            // Unmerging version 1 from acad.task returns true. P_Annotate, T_Annotate, R_Draw2 and
            // SEP_1 carry both stamps and are removed whole. B_Poly and B_Array carry
            // UpdateVersion without UpdateSource, yet they are also expected gone. B_Line and
            // B_Copy carry no stamp and stay.
            Assert.True(new CUIUnmerger().RunUnmerge(file, 1, "acad.task"));

            var cui = new CustomizationSection(file);
            Assert.Equal(new[] { "P_Draw", "P_Modify" }, PanelIds(cui));
            Assert.Equal(new[] { "T_Home" }, cui.MenuGroup.RibbonRoot.RibbonTabSources.Cast<RibbonTabSource>().Select(x => x.ElementID).ToArray());
            foreach (string gone in new[] { "R_Draw2", "B_Poly", "SEP_1", "B_Array" })
                Assert.Null(RibbonHelper.FindElement(cui, gone));
            foreach (string kept in new[] { "B_Line", "B_Copy" })
                Assert.NotNull(RibbonHelper.FindElement(cui, kept));
            // Containers that stay, such as P_Draw and the Drafting workspace, have their version
            // reset to 0, and the workspace loses its update tab WST_Annotate.
            Assert.Equal(0, RibbonHelper.FindElement(cui, "P_Draw").Revision.UpdateVersion);
            var workspace = cui.getWorkspace("Drafting");
            Assert.Equal(new[] { "T_Home" }, workspace.WorkspaceRibbonRoot.WorkspaceTabs.Cast<WSRibbonTabSourceReference>().Select(x => x.TabId).ToArray());
            Assert.Equal(0, workspace.Revision.UpdateVersion);
        }

        [Fact]
        public void ValidatorsPassADeliveredFileAndReportUserEditsNullAndDuplicateIds()
        {
            string clean = Write(folder, "clean.cuix", DeliveredCui);
            // A delivered file with no UserVersion anywhere passes both validators with a report
            // containing No Error. A toolbar carrying UserVersion is reported by its ID, and
            // CUIXValidator is the validator that reports it.
            Assert.Contains("No Error", new RibbonValidator(clean).ValidateCUIX());
            Assert.Contains("No Error", new CUIXValidator(clean).ValidateCUIX());
            string editedToolbar = Write(folder, "toolbar.cuix", DeliveredCui.Replace("</RibbonRoot>", "</RibbonRoot><Toolbars><Toolbar ElementID='TB_Draw' UserVersion='1'/></Toolbars>"));
            Assert.Contains("TB_Draw is marked as user modified", new CUIXValidator(editedToolbar).ValidateCUIX());

            // Three faults in one file: UserVersion on B_Text, a blank ElementID on B_Poly that is
            // reported through its parent row R_Draw2, and R_Modify1 renamed to a second R_Draw1.
            // All three are expected in a single report, and No Error must not appear.
            string broken = Write(folder, "broken.cuix", DeliveredCui
                .Replace("ElementID='B_Text' MenuMacroID='ID_Text' UpdateVersion='1'", "ElementID='B_Text' MenuMacroID='ID_Text' UpdateVersion='1' UserVersion='1'")
                .Replace("ElementID='B_Poly'", "ElementID=''")
                .Replace("ElementID='R_Modify1'", "ElementID='R_Draw1'"));
            string report = new RibbonValidator(broken).ValidateCUIX();
            Assert.Contains("B_Text is marked as user modified", report);
            Assert.Contains("R_Draw2 has a child with null ElementID", report);
            Assert.Contains("R_Draw1 is a duplicated ElementID", report);
            Assert.DoesNotContain("No Error", report);

            // An update row whose update separator comes before an original button.
            string misordered = Write(folder, "misordered.cuix", DeliveredCui.Replace("<RibbonRow ElementID='R_Draw2' UpdateVersion='1'>", "<RibbonRow ElementID='R_Draw2' UpdateVersion='1'><RibbonSeparator ElementID='SEP_Draw' UpdateVersion='1'/><RibbonCommandButton ElementID='B_Circle'/>"));
            // SEP_Draw is an update separator placed before the unstamped B_Circle in update row
            // R_Draw2; the report asks for the separator at the end of the row.
            Assert.Contains("SEP_Draw needs to be delivered at the end of the row", new RibbonValidator(misordered).ValidateCUIX());

            // A path with no file makes the validator return exactly this text as its report
            // rather than throwing.
            Assert.Equal("CUI load Failed.", new RibbonValidator(Path.Combine(folder, "missing.cuix")).ValidateCUIX());
        }

        [Fact]
        public void CheckCUIXForUserUpdateFindsAUserModifiedElement()
        {
            // UserCui carries no UserVersion and gives false; adding UserVersion to a single
            // button makes the check return true.
            Assert.False(Utils.CheckCUIXForUserUpdate(Write(folder, "clean.cuix", UserCui)));
            Assert.True(Utils.CheckCUIXForUserUpdate(Write(folder, "edited.cuix", UserCui.Replace("ElementID='B_Move'", "ElementID='B_Move' UserVersion='2'"))));
        }
    }
}
