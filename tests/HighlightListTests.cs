/*
 * Checks that HighlightList.LoadXML reads every HighlightItem of a file in document order, turning
 * ItemType into the ItemTypes enum and UpdateVersion into an unsigned number. It also checks that
 * a path that does not exist gives null rather than an exception.
 */
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.AcSeamless;
using Xunit;

namespace Tests
{
    public class HighlightListTests
    {
        [Fact]
        public void LoadXMLReadsEveryItemWithItsType()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, @"<Highlights>
  <HighlightItem><UpdateVersion>1</UpdateVersion><ItemType>WPF</ItemType><TypeName>Autodesk.AutoCAD.Customization.RibbonCommandButton, HostStandIn</TypeName><MenuMacroID>ID_Line</MenuMacroID><Reason>Animation</Reason></HighlightItem>
  <HighlightItem><UpdateVersion>2</UpdateVersion><ItemType>MFC</ItemType><Id>1201</Id><DialogId>OPTIONS</DialogId></HighlightItem>
  <HighlightItem><UpdateVersion>2</UpdateVersion><ItemType>WinForms</ItemType><Id>checkBoxNew</Id><DialogId>PLOT</DialogId></HighlightItem>
</Highlights>");

            var list = HighlightList.LoadXML(file);

            // WPF items carry a type name and a macro ID, and MFC and WinForms items carry an Id
            // and a DialogId; all of them go into one list.
            Assert.Equal(new[] { ItemTypes.WPF, ItemTypes.MFC, ItemTypes.WinForms }, list.Items.Select(x => x.ItemType).ToArray());
            Assert.Equal(new uint[] { 1, 2, 2 }, list.Items.Select(x => x.UpdateVersion).ToArray());
            Assert.Equal("ID_Line", list.Items[0].MenuMacroID);
            Assert.Equal("Animation", list.Items[0].Reason);
            // An MFC control Id is read as text even when it is numeric.
            Assert.Equal("1201", list.Items[1].Id);
            Assert.Equal("PLOT", list.Items[2].DialogId);
            Assert.Null(HighlightList.LoadXML(file + ".missing"));
        }
    }
}
