/*
 * Loads a CUIX customization section once and checks its ribbon layout, split buttons, element
 * IDs, revision data and workspace tab references against the layout rules for delivering updates,
 * collecting readable messages into one report string. The constructor stores the loaded section
 * in a field that every check reads; if loading throws, the field is null and ValidateCUIX returns
 * a failure string without running any check. ValidateCUIX finds its checks by reflection, passes
 * one shared StringBuilder to each bool-returning check and folds the results into a single
 * validity flag. Statistics on update elements are then appended. Throughout, an UpdateVersion
 * above 0 marks an element as part of an update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using Autodesk.AutoCAD.Customization;

namespace Autodesk.AutoCAD.AcSeamless
{
    /// <summary>
    /// This class validates a CUIX file to ensure that it conforms in a way that we can reliably deliver it to the persist file.
    /// </summary>
    class RibbonValidator
    {
        /// <summary>
        /// Loaded customization section shared by every check; null when the file could not be
        /// loaded.
        /// </summary>
        CustomizationSection CUISource;
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="srcFile">CUIX file to validate.</param>
        public RibbonValidator(string srcFile)
        {
            // Any load exception is swallowed so construction never throws for a bad or missing
            // file; the null field is logged here and reported again by ValidateCUIX.
            try
            {
                CUISource = new CustomizationSection(srcFile);
            }
            catch (Exception)
            {
                CUISource = null;
            }

            if (CUISource == null)
                Logger.Log(Logger.LOGLEVEL.LOGERROR, "Invalid or missing CUI file");
        }

        /// <summary>
        /// Validate the CUIX file for any errors and stats.
        /// </summary>
        /// <returns>List of errors/stats.</returns>
        public string ValidateCUIX()
        {
            // Guard so no check dereferences a section that failed to load.
            if (CUISource == null)
                return "CUI load Failed.";

            //get all the methods flagged as being validation methods
            var allmethods = typeof(RibbonValidator).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // A new check only needs the ValidationMethod attribute and a bool return with a
            // single StringBuilder parameter; it is picked up here with no other registration.
            var validmethods = allmethods.Where(x => x.GetCustomAttribute(typeof(ValidationMethod)) != null);

            bool IsValid = true;
            StringBuilder strBuilder = new StringBuilder();

            // Parse errors are written first but do not clear the validity flag, so "No Error" can
            // still follow them in the report.
            if (CUISource.CUIParseError != null)
            {
                foreach (string parseError in CUISource.CUIParseError)
                {
                    strBuilder.AppendLine(parseError);
                }
            }

            //iteratively execute each sub-validation method
            foreach (var method in validmethods)
            {
                // Bool checks get the shared builder as their only argument; any other marked
                // method is invoked with no arguments, so it must take no parameters or Invoke
                // throws.
                if (method.ReturnType == typeof(bool))
                {
                    // Using &= keeps the loop running after a failed check, so one report lists
                    // the problems from every check instead of stopping at the first.
                    IsValid &= (bool)method.Invoke(this, new object[] { strBuilder });
                }
                else
                {
                    method.Invoke(this, null);
                }
            }

            // Appended only when every bool check returned true.
            if (IsValid)
                strBuilder.AppendLine("No Error");

            strBuilder.AppendLine();
            // Statistics are appended whether or not validation passed.
            strBuilder.AppendLine("[TI]CUIX Statistics:");
            //create and append CUIX statistics - currently only performing update element validation
            var elements = RibbonHelper.GetUpdateElements(CUISource);
            // Elements without a Revision are counted under key 0. For example, versions 2, 2 and
            // a missing Revision give "UpdateVersion 2 - 2 Elements" and "UpdateVersion 0 - 1
            // Elements", with groups in order of first appearance.
            var ElementGroups = elements?.GroupBy(i => i.Revision?.UpdateVersion ?? 0);
            // A null result and an empty result are both reported as having no update elements.
            if (ElementGroups == null || ElementGroups.Count() == 0)
            {
                strBuilder.AppendLine("[TI]No update elements");
            }
            else
            {
                foreach (var ElementGroup in ElementGroups)
                {
                    strBuilder.AppendLine($"[TI]\tUpdateVersion {ElementGroup.Key} - {ElementGroup.Count()} Elements");
                }
            }

            return strBuilder.ToString();
        }

        #region Validate Methods
        /// <summary>
        /// Reports elements with a null or empty ElementID by naming their nearest ancestor that
        /// has one, then reports every ElementID held by more than one element.
        /// </summary>
        [ValidationMethod]
        private bool ValidateHelper_ElementID(StringBuilder msgs)
        {
            bool IsValid = true;
            // The predicate selects every element whose ElementID is null or empty, across the
            // whole section.
            var nullElementIDs = RibbonHelper.RecurseCUIElements(CUISource, x => string.IsNullOrEmpty(x.ElementID));

            //Check for nullElementIDs
            if (nullElementIDs.Count > 0)
            {
                foreach (CustomizationElement element in nullElementIDs)
                {
                    CustomizationElement parentElement = element;
                    // Climbs parents until one has a non-empty ID; if no ancestor has one, the
                    // loop ends when the parent is null and nothing is written for that element.
                    do
                    {
                        parentElement = parentElement.Parent as CustomizationElement;
                        if (parentElement != null && !string.IsNullOrEmpty(parentElement.ElementID))
                        {
                            msgs.AppendFormat("{0} has a child with null ElementID\n", parentElement.ElementID);
                            break;
                        }
                    } while (parentElement != null);
                }
                // Fails on any missing ID even when the climb found no ancestor to name in a
                // message.
                IsValid = false;
            }

            //Duplicate ElementIDs
            var dupElementIDs = RibbonHelper.RecurseCUIElements(CUISource, x => true)
                            .Select(x => x.ElementID)
                            .GroupBy(x => x)
                            .Where(g => g.Count() > 1)
                            .Select(g => g.Key);
            // Since every element is grouped, several elements with the same missing ID also share
            // a key and are reported here a second time.
            if (dupElementIDs.Count() > 0)
            {
                foreach (string elementID in dupElementIDs)
                {
                    msgs.AppendFormat("{0} is a duplicated ElementID\n", elementID);
                }
                // One failure flag covers all duplicate IDs, however many are listed.
                IsValid = false;
            }

            return IsValid;
        }

        [ValidationMethod]
        private bool ValidateHelper_Subpanel(StringBuilder msgs)
        {
            // Length snapshot: the method fails exactly when it appended any message, so no
            // separate flag is kept.
            int msgsLength = msgs.Length;
            var elements = RibbonHelper.GetUpdateElements(CUISource);

            if (elements.Count > 0)
            {
                // Update elements are treated as RibbonItems; Cast throws on any element that is
                // not one.
                foreach (RibbonItem item in elements.Cast<RibbonItem>())
                {
                    // An update RibbonRowPanel must sit directly inside a RibbonRow; each kind of
                    // misplacement gets its own message.
                    if (item is RibbonRowPanel)
                    {
                        if (item.Parent == null)
                        {
                            msgs.AppendFormat("{0} does not have a valid Parent.\n", item.ElementID);
                        }
                        else if (!(item.Parent is RibbonRow))
                        {
                            msgs.AppendFormat("{0}'s Parent must be of type RibbonRow.\n", item.ElementID);
                        }
                        else
                        {
                            // An UpdateVersion of 0 marks an item that is not an update, so only
                            // update row panels require their parent row to carry at least the
                            // same version. A parent with no Revision is reported too.
                            if (item.Revision.UpdateVersion > 0 && ((item.Parent as RibbonItem).Revision == null || (item.Parent as RibbonItem).Revision.UpdateVersion < item.Revision.UpdateVersion))
                                msgs.AppendFormat("{0}'s Parent must share the same or larger Revision.\n", item.ElementID);

                            // Parent is reached only as its base type, so its Items collection is
                            // looked up by reflection; checks continue only when that property
                            // exists and holds a RibbonItemCollection.
                            PropertyInfo prop = item.Parent.GetType().GetProperty("Items");
                            if (prop != null)
                            {
                                var col = prop.GetValue(item.Parent) as RibbonItemCollection;
                                if (col != null)
                                {
                                    var items = col.Cast<RibbonItem>();
                                    // This branch handles a row panel that is not the first row
                                    // panel in its row; the else branch handles the first one.
                                    if (items.First(x => x is RibbonRowPanel) != item)
                                    {
                                        var rowPanels = items.Where(x => x is RibbonRowPanel);
                                        // Row panel versions must never decrease in item order.
                                        // Example: versions 0, 1, 1, 2 pass, while 0, 2, 1 reports
                                        // the third panel because 1 is less than 2.
                                        int UpdateVersion = 0;
                                        foreach (RibbonItem rowPanel in rowPanels)
                                        {
                                            if (rowPanel.Revision != null)
                                            {
                                                if (rowPanel.Revision.UpdateVersion < UpdateVersion)
                                                    msgs.AppendFormat("{0} is out of order. Update Panels are expected to be appended.\n", rowPanel.ElementID);

                                                UpdateVersion = rowPanel.Revision.UpdateVersion;
                                            }
                                            else
                                            {
                                                // A row panel without a Revision is reported and
                                                // leaves the running version unchanged.
                                                msgs.AppendFormat("{0} does not have a Revision defined.\n", rowPanel.ElementID);
                                            }
                                        }

                                        // Scans the row for layout around an update separator: it
                                        // must follow at least one row panel, and only row panels
                                        // may come after it. Example: Panel, Sep, Panel passes;
                                        // Sep, Panel reports the separator; Panel, Sep, Button
                                        // reports the button.
                                        bool sepFound = false;
                                        bool panelFound = false;
                                        foreach (RibbonItem subitem in items)
                                        {
                                            // Only separators with an UpdateVersion above 0 count;
                                            // plain separators fall through to the else branch
                                            // like any other item.
                                            if (subitem is RibbonSeparator && subitem.Revision != null && subitem.Revision.UpdateVersion > 0)
                                            {
                                                sepFound = true;

                                                if (!panelFound)
                                                    msgs.AppendFormat("A RibbonSeparator({0}) used to append update RibbonRowPanels must be preceded by at least one RibbonRowPanel.\n", subitem.ElementID);
                                            }
                                            else
                                            {
                                                if (!sepFound)
                                                {
                                                    // panelFound stops changing once an update separator
                                                    // is seen, so after a separator with no earlier row
                                                    // panel, later non-panel items are not reported.
                                                    panelFound |= subitem is RibbonRowPanel;
                                                }
                                                else if (panelFound && sepFound && !(subitem is RibbonRowPanel))
                                                {
                                                    msgs.AppendFormat("{0}: Only RibbonRowPanels should be found after an update RibbonSeparator.\n", subitem.ElementID);
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Looks at the item just before the first row panel.
                                        // Example: Sep, Panel reports a redundant separator;
                                        // Button, Panel or Button, Sep, Panel reports siblings to
                                        // move; a row panel at index 0 reports nothing.
                                        int indexOfPrev = col.IndexOf(item) - 1;
                                        RibbonItem prevItem = indexOfPrev >= 0 ? col[indexOfPrev] : null;
                                        if (indexOfPrev == 0 && prevItem is RibbonSeparator)
                                        {
                                            msgs.AppendFormat("{0}'s separator is redundant.\n", item.ElementID);
                                        }
                                        else if (prevItem != null)
                                        {
                                            msgs.AppendFormat("{0}'s sibling RibbonItems needs to be moved to a RibbonRowPanel.\n", item.ElementID);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else if (item is RibbonRow && !(item.Parent is RibbonRowPanel) && !(item.Parent is RibbonPanelSource))
                    {
                        // An update RibbonRow must be inside a RibbonRowPanel or directly in a
                        // RibbonPanelSource; update items of other types get no check in this
                        // method.
                        msgs.AppendFormat("{0}'s Parent must be of type RibbonRowPanel.\n", item.ElementID);
                    }
                }
            }

            // True only when no message was appended during this check.
            return msgs.Length == msgsLength;
        }

        /// <summary>
        /// Each ancestor of an update element that has a Revision must carry at least the element's
        /// UpdateVersion and must equal the highest UpdateVersion among its flattened descendants.
        /// </summary>
        [ValidationMethod]
        private bool ValidateHelper_UpdateVersion(StringBuilder msgs)
        {
            var elements = RibbonHelper.GetUpdateElements(CUISource);

            bool IsValid = true;
            foreach (RibbonItem item in elements.Cast<RibbonItem>())
            {
                // The walk begins at the element itself, which is skipped by the test below, and
                // climbs while the parent is a RibbonItem.
                RibbonItem iterItem = item;
                while (iterItem != null)
                {
                    // Ancestors without a Revision are climbed past without being reported.
                    if (iterItem.Revision != null && iterItem != item)
                    {
                        // Example: a button at version 3 inside a row at version 2 reports the row
                        // here, and again below because the row's descendants reach 3, not 2.
                        if (iterItem.Revision.UpdateVersion < item.Revision.UpdateVersion)
                        {
                            msgs.AppendFormat("{0} has an update child, hence needs to be updated with the same or greater UpdateVersion\n", iterItem.ElementID);
                            IsValid = false;
                        }

                        var items = RibbonHelper.Flatten(iterItem);
                        // Descendants without a Revision count as version 0 in the maximum.
                        var maxUpdateVersion = items.Max(x => x.Revision == null ? 0 : x.Revision.UpdateVersion);
                        // An ancestor is rechecked for every update element beneath it, so the
                        // same message can appear several times.
                        if (iterItem.Revision.UpdateVersion != maxUpdateVersion)
                        {
                            msgs.AppendFormat("{0} does not have a child with an equal UpdateVersion\n", iterItem.ElementID);
                            IsValid = false;
                        }
                    }
                    // Stops at the first parent that is not a RibbonItem, such as the section
                    // root.
                    iterItem = iterItem.Parent as RibbonItem;
                }
            }

            return IsValid;
        }

        /// <summary>
        /// Fails any ribbon panel source whose items yield more than one RibbonPanelBreak from the
        /// FindElement search.
        /// </summary>
        [ValidationMethod]
        private bool ValidateHelper_RibbonBreakPanel(StringBuilder msgs)
        {
            bool IsValid = true;
            //check for multiple RibbonPanelBreaks in the same panel (bad idea)
            foreach (var panelSource in CUISource.MenuGroup.RibbonRoot.RibbonPanelSources)
            {
                var breaks = RibbonHelper.FindElement<RibbonPanelBreak>((panelSource as RibbonPanelSource).Items);
                // A panel source with a single break, or none, passes.
                if (breaks.Count() > 1)
                {
                    msgs.AppendFormat("{0} has more than one RibbonPanelBreak\n", (panelSource as RibbonPanelSource).ElementID);
                    IsValid = false;
                }
            }
            return IsValid;
        }

        /// <summary>
        /// Checks the slideout part of each panel, meaning every item after a RibbonPanelBreak:
        /// each must be a RibbonRow, and update content in a row must follow the update rules
        /// below.
        /// </summary>
        [ValidationMethod]
        private bool ValidateHelper_Slideout(StringBuilder msgs)
        {
            bool IsValid = true;
            foreach (var panelSource in CUISource.MenuGroup.RibbonRoot.RibbonPanelSources)
            {
                // Reset per panel source, so only items after a break in the same panel are
                // checked.
                bool foundPanelBreak = false;

                foreach (RibbonItem item in (panelSource as RibbonPanelSource).Items)
                {
                    if (item is RibbonPanelBreak)
                    {
                        foundPanelBreak = true;
                    }
                    else if (foundPanelBreak)
                    {
                        RibbonRow row = item as RibbonRow;
                        if (row != null)
                        {
                            var elements = RibbonHelper.Flatten(row);
                            // A row that is not itself an update may not contain any updated
                            // descendants.
                            if (row.Revision == null || row.Revision.UpdateVersion == 0)
                            {
                                var updatedItems = elements.Where(x => x.Revision != null && x.Revision.UpdateVersion > 0);
                                if (updatedItems.Count() > 0)
                                {
                                    // The message gives the row's ID and how many updated
                                    // descendants it holds.
                                    msgs.AppendFormat("{0} is not marked for update but contains {1} updated items\n", row.ElementID, updatedItems.Count());
                                    IsValid = false;
                                }
                            }
                            else
                            {
                                //check for mixed update content - if the row is an update unless new processed panels are added to the row.
                                var updatedElements = elements.Where(x => x.Revision != null && x.Revision.UpdateVersion > 0);
                                // Mixed content only: a row whose flattened elements are all
                                // updates passes without further checks.
                                if (updatedElements.Count() < elements.Count)
                                {
                                    var dropDowns = updatedElements.Where(x => x is RibbonSplitButton);
                                    // Mixed update rows pass only through updated split buttons;
                                    // without one the row is reported.
                                    bool foundValidElement = dropDowns.Count() > 0;
                                    if (foundValidElement)
                                    {
                                        // Starts from the number of updated split buttons and adds
                                        // each one's child count. Example: one updated split
                                        // button with two children gives 1 + 2 = 3.
                                        int dropDownItemsCount = dropDowns.Count();
                                        foreach (RibbonItem dropDownItem in dropDowns)
                                        {
                                            if (dropDownItem.Revision.UpdateVersion > 0)
                                                dropDownItemsCount += (dropDownItem as RibbonSplitButton).Items.Count;
                                        }

                                        // When the updated count matches that total, any split
                                        // button whose children are all updated clears the flag.
                                        // Example: three updated elements and both children
                                        // updated reports the row.
                                        if (updatedElements.Count() == dropDownItemsCount)
                                        {
                                            foreach (RibbonSplitButton dropDownItem in dropDowns)
                                            {
                                                var dropDown = dropDownItem.Items.Cast<RibbonItem>();
                                                if (dropDown.Where(y => y.Revision != null && y.Revision.UpdateVersion > 0).Count() == dropDown.Count())
                                                {
                                                    foundValidElement = false;
                                                }
                                            }
                                        }
                                    }
                                    // Reached either with no updated split button or with the flag
                                    // cleared above.
                                    if (!foundValidElement)
                                    {
                                        msgs.AppendFormat("{0}: New RibbonItems must be added to a new row.\n", row.ElementID);
                                        IsValid = false;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // A non-row item after the break is reported with the panel source's
                            // ID, not the item's.
                            msgs.AppendFormat("{0} is not specified inside a RibbonRow\n", (panelSource as RibbonPanelSource).ElementID);
                            IsValid = false;
                        }
                    }
                }
            }
            return IsValid;
        }

        [ValidationMethod]
        private bool ValidateHelper_DropDowns(StringBuilder msgs)
        {
            // For each update split button: without an update separator, updated items other than
            // Modified ones are reported; with one but no updated items, the button is reported;
            // otherwise updated items must follow the last update separator.
            bool IsValid = true;
            //check that RibbonSplitButtons with RibbonSeparator are delivered properly.
            var split_buttons = RibbonHelper.RecurseCUIElements(CUISource, x => x is RibbonSplitButton, true).Cast<RibbonSplitButton>();

            // Split buttons without a Revision or at UpdateVersion 0 are skipped entirely.
            foreach (RibbonSplitButton splitButton in split_buttons.Where(x => x.Revision != null && x.Revision.UpdateVersion > 0))
            {
                if (splitButton.Items != null)
                {
                    var items = splitButton.Items.Cast<RibbonItem>().ToList();
                    // The last matching separator is used, so with several update separators the
                    // updated items must follow the final one.
                    var separator = items.LastOrDefault(x => x is RibbonSeparator && x.Revision != null && x.Revision.UpdateVersion > 0);
                    var items_updated = items.Where(x => x.Revision != null && x.Revision.UpdateVersion > 0);

                    if (separator == null && items_updated.Count() > 0)
                    {
                        foreach (RibbonItem item in items_updated)
                        {
                            // Modified items are allowed here because they change existing entries
                            // rather than add new ones.
                            if (item.Revision.UpdateType != UpdateType.Modified)
                            {
                                msgs.AppendFormat("{0}: RibbonSplitButton requires a separator placed before {1}.\n", splitButton.ElementID, item.ElementID);
                                IsValid = false;
                            }
                        }
                    }
                    else if (separator != null && items_updated.Count() == 0)
                    {
                        msgs.AppendFormat("{0}: RibbonSplitButton has an update separator but no update items.\n", splitButton.ElementID);
                        IsValid = false;
                    }
                    else
                    {
                        // The separator itself is among the updated items but sits at sepIndex, so
                        // it is never reported. Example: A, Sep, B, all updated, reports only A.
                        // Modified items are not exempt in this branch.
                        int sepIndex = items.LastIndexOf(separator);
                        foreach (RibbonItem item in items_updated)
                        {
                            if (items.IndexOf(item) < sepIndex)
                            {
                                msgs.AppendFormat("{0}: RibbonItem needs to be placed after update separator.\n", item.ElementID);
                                IsValid = false;
                            }
                        }
                    }
                }
                else
                {
                    // An update split button with a null Items collection fails outright.
                    msgs.AppendFormat("{0}: RibbonSplitButton has no child buttons.\n", splitButton.ElementID);
                    IsValid = false;
                }
            }

            return IsValid;
        }

        /// <summary>
        /// For each update RibbonRow, checks where update separators and update items sit among the
        /// row's items.
        /// </summary>
        [ValidationMethod]
        private bool ValidateHelper_RibbonRow(StringBuilder msgs)
        {
            bool IsValid = true;
            var elements = RibbonHelper.GetUpdateElements(CUISource);
            if (elements.Count > 0)
            {
                foreach (RibbonItem item in elements.Cast<RibbonItem>().Where(x => x is RibbonRow))
                {
                    RibbonRow row = item as RibbonRow;
                    // Counts the row's items that have an UpdateVersion above 0, separators
                    // included.
                    int index = 0;
                    List<RibbonItem> subpanels = new List<RibbonItem>();
                    // The last update separator seen in the row, kept across its items.
                    RibbonSeparator separator = null;
                    foreach (RibbonItem w in row.Items.Cast<RibbonItem>())
                    {
                        if (w.Revision != null && w.Revision.UpdateVersion > 0)
                        {
                            index++;
                            if (w is RibbonSeparator)
                            {
                                separator = w as RibbonSeparator;
                            }
                            else if (w is AbstractRibbonSubPanel)
                            {
                                if (separator != null)
                                {
                                    msgs.AppendFormat("{0} needs to be delivered after a RibbonSeparator\n", w.ElementID);
                                    IsValid = false;
                                }
                            }
                            else if (!(w is RibbonSplitButton))
                            {
                                subpanels.Add(w);
                            }
                        }
                        else
                        {
                            if (separator != null)
                            {
                                // The separator is reported once for every non-update item that
                                // follows it.
                                msgs.AppendFormat("{0} needs to be delivered at the end of the row before other update elements.\n", separator.ElementID);
                                IsValid = false;
                            }
                        }
                    }

                    foreach (RibbonItem w in subpanels)
                    {
                        // True whenever the row holds an item without an update version. Example:
                        // three items with two updated buttons gives 3 > 2, so both buttons are
                        // reported; with all three updated nothing is reported.
                        if (row.Items.Count > index)
                        {
                            msgs.AppendFormat("{0} needs to be delivered in a SubPanel or FoldPanel.\n", w.ElementID);
                            IsValid = false;
                        }
                    }
                }
            }

            return IsValid;
        }

        /// <summary>
        /// Every element with a UserVersion above 0 is reported, and the check passes only when
        /// there are none.
        /// </summary>
        [ValidationMethod]
        private bool ValidateHelper_UserVersion(StringBuilder msgs)
        {
            var elements = RibbonHelper.RecurseCUIElements(CUISource, x => x.Revision != null && x.Revision.UserVersion > 0);
            foreach (CustomizationElement element in elements)
            {
                msgs.AppendFormat("{0} is marked as user modified. It should not be. Use attribute UpdateType=\"Modified\" if so desired.\n", element.ElementID);
            }
            return elements == null || elements.Count == 0;
        }

        [ValidationMethod]
        private bool ValidateHelper_WorkspaceTabs(StringBuilder msgs)
        {
            bool IsValid = true;
            //check Workspaces - make sure that we're not removing panels referenced by a workspace tab
            if (CUISource.Workspaces != null)
            {
                // Workspace tab references are checked first, then ribbon tab sources; both
                // require referenced IDs to exist in UIDTable and new panel references to form an
                // unbroken run at the end of their list.
                foreach (Autodesk.AutoCAD.Customization.Workspace ws in CUISource.Workspaces)
                {
                    foreach (WSRibbonTabSourceReference tabRef in ws.WorkspaceRibbonRoot.WorkspaceTabs)
                    {
                        // A missing tab is reported, and its panel references are not checked.
                        if (!CUISource.UIDTable.Contains(tabRef.TabId))
                        {
                            msgs.AppendFormat("Tab {0} referenced by Workspace but does not exist.\n", tabRef.TabId);
                            IsValid = false;
                        }
                        else
                        {
                            var workspacePanels = tabRef.Panels.Cast<WSRibbonPanelSourceReference>();
                            bool priorUpdatePanelFound = false;
                            // Walks backwards so the flag tells whether the next reference in
                            // forward order is a new one. Example: P, N1, N2 passes; N1, P, N2
                            // reports N1, because P resets the flag before N1 is reached.
                            foreach (WSRibbonPanelSourceReference panelRef in workspacePanels.Reverse())
                            {
                                if (!CUISource.UIDTable.Contains(panelRef.PanelId))
                                {
                                    msgs.AppendFormat("Panel {0} referenced by Workspace Tab but does not exist in this CUIX (May be from partial cuix).\n", panelRef.PanelId);
                                    IsValid = false;
                                }

                                // A new reference has an UpdateVersion above 0 and an UpdateType
                                // other than Modified; Modified references may sit anywhere.
                                if (panelRef.Revision != null && panelRef.Revision.UpdateVersion > 0 && panelRef.Revision.UpdateType != UpdateType.Modified)
                                {
                                    // A new reference passes when it is last or directly followed
                                    // by another new reference.
                                    if (!priorUpdatePanelFound && panelRef != workspacePanels.Last())
                                    {
                                        msgs.AppendFormat("New Panel reference {0} must be appended to the end.\n", panelRef.PanelId);
                                        IsValid = false;
                                    }
                                    priorUpdatePanelFound = true;
                                }
                                else
                                {
                                    // Any other reference breaks the trailing run of new
                                    // references.
                                    priorUpdatePanelFound = false;
                                }
                            }
                        }
                    }
                }
            }

            //Check Ribbon - make sure that we're not removing panels references by ribbon tabs
            if (CUISource.MenuGroup != null && CUISource.MenuGroup.RibbonRoot != null)
            {
                // Same existence and append-at-end rules for panel references in ribbon tab
                // sources, skipped when MenuGroup or RibbonRoot is null.
                foreach (RibbonTabSource tab in CUISource.MenuGroup.RibbonRoot.RibbonTabSources)
                {
                    bool priorUpdatePanelFound = false;
                    // Every tab item is treated as a panel reference; Cast throws on any other
                    // kind.
                    var tabPanels = tab.Items.Cast<RibbonPanelSourceReference>();
                    foreach (RibbonPanelSourceReference panelRef in tabPanels.Reverse())
                    {
                        // Panels missing here may belong to a partial CUIX, as the message notes,
                        // but they still fail the check.
                        if (!CUISource.UIDTable.Contains(panelRef.PanelId))
                        {
                            msgs.AppendFormat("Panel {0} referenced by Ribbon Tab but does not exist in this CUIX (May be from partial cuix).\n", panelRef.PanelId);
                            IsValid = false;
                        }

                        if (panelRef.Revision != null && panelRef.Revision.UpdateVersion > 0 && panelRef.Revision.UpdateType != UpdateType.Modified)
                        {
                            if (!priorUpdatePanelFound && panelRef != tabPanels.Last())
                            {
                                msgs.AppendFormat("New Ribbon Panel reference {0} must be appended to the end.\n", panelRef.PanelId);
                                IsValid = false;
                            }
                            priorUpdatePanelFound = true;
                        }
                        else
                        {
                            priorUpdatePanelFound = false;
                        }
                    }
                }
            }
            // True only if neither workspace tabs nor ribbon tabs produced a failure.
            return IsValid;
        }
        #endregion
    }
}
