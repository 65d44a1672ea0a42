using System.Linq;
using Autodesk.AutoCAD.Customization;

namespace Autodesk.AutoCAD.AcSeamless
{
    internal partial class CUIUnmerger
    {
        /// <summary>
        /// Takes back the drop-down menu items that an update appended to an older split button (the
        /// update separator and the buttons after it, see RibbonMerger.AddRibbonControl). A split
        /// button that the update delivered itself goes with its container in RunUnmergeRibbon.
        /// </summary>
        bool RunUnmergeRibbonMenuItem(uint revertVersion, string taskFileName)
        {
            var splitButtons = RibbonHelper.RecurseCUIElements(CUI, x => x is RibbonSplitButton).Cast<RibbonSplitButton>();
            foreach (var splitButton in splitButtons.Where(x => x.Revision == null || x.Revision.UpdateVersion < revertVersion))
            {
                foreach (var item in splitButton.Items.Cast<RibbonItem>().Where(x => x.Revision != null && x.Revision.UpdateVersion == revertVersion).ToList())
                {
                    splitButton.Items.Remove(item);
                    Logger.Log(Logger.LOGLEVEL.LOGTRACE, string.Format("{0} of type {1} removed from {2}.", item.ElementID, item.GetType().ToString(), splitButton.ElementID));
                }
            }

            return true;
        }
    }
}
