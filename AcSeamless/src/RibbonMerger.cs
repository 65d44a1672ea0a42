/*
 * Merges the ribbon elements delivered for one update version from a source CUIX file into a
 * target CUIX file, keeping the target's layout and user edits where it can. MergeCUIX loads both
 * sections and snapshots the target's elements by ID. It then sends each root-level panel source,
 * tab source or tab selector of this update to AddOrUpdateRibbonSource, which either inserts a
 * clone beside its source neighbour or merges it into the matching target element. Panel merges
 * rebuild the panel's children, possibly wrapping the main rows in a new RibbonRowPanel whose row
 * is kept in the shared WrapperRow field, and then place each delivered control by type in
 * AddRibbonControl. Revision stamps (UpdateVersion, UserVersion) tell delivered elements from
 * user-edited ones; the merge reads them to decide what to add, skip or preserve, and writes them
 * on what it touches. All per-merge state lives in instance fields that MergeCUIX reassigns, so
 * one instance runs one merge at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.Customization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Internal;

namespace Autodesk.AutoCAD.AcSeamless
{
    /// <summary>
    /// Holds the state of one merge; every field is assigned inside MergeCUIX, and the private
    /// methods expect it to have done so before they run.
    /// </summary>
    internal class RibbonMerger
    {
        /// <summary>
        /// Section whose update-stamped ribbon elements are delivered into the target.
        /// </summary>
        CustomizationSection CUISource;
        /// <summary>
        /// Section edited in place and saved at the end of MergeCUIX.
        /// </summary>
        CustomizationSection CUITarget;
        /// <summary>
        /// The update elements the helper returns from the source, of any version;
        /// CreateOrUpdateWrapperPanel filters them by owning panel.
        /// </summary>
        List<RibbonItem> UpdateElements;
        /// <summary>
        /// Row that delivered rows are redirected into for the current root source; reset to null
        /// before each root item, set in CreateOrUpdateWrapperPanel and read while controls are
        /// placed.
        /// </summary>
        RibbonRow WrapperRow;
        /// <summary>
        /// Snapshot of the target's elements by ElementID, taken before any change, so later code
        /// can tell whether an element existed before this merge even after the tree has been
        /// rebuilt.
        /// </summary>
        Dictionary<string, CustomizationElement> TargetUID_Original;

        public RibbonMerger()
        {
        }
        /// <summary>
        /// Kinds of root-level ribbon source; Error stands for any other element and makes the
        /// callers skip it.
        /// </summary>
        private enum SourceType
        {
            Error,
            PanelSource,
            TabSource,
            TabSelector
        }
        /// <summary>
        /// Returns SKIPPED when the target already holds elements for this version and source,
        /// ERROR when any step throws or saving fails, and OK after a successful save. Only source
        /// update elements whose UpdateVersion equals updateVersion and that are root source types
        /// are merged directly; their children are reached through them.
        /// </summary>
        public CUIXMergeResult MergeCUIX(string srcFile, string dstFile, int updateVersion, string updateSource)
        {
            try
            {
                CUISource = new CustomizationSection(srcFile);
                CUITarget = new CustomizationSection(dstFile);
                if (CUISource == null || CUITarget == null) { Logger.Log(3, "CUI load Failed."); return (CUIXMergeResult.SKIPPED); }

                // A target that already holds elements stamped with this version and source is
                // left untouched, so running the merge a second time does not apply it twice.
                var mergedTargetElements = RibbonHelper.GetUpdateElements(CUITarget, updateVersion, updateSource);
                if (mergedTargetElements.Count > 0) { Logger.Log(3, "Target CUIX already merged."); return (CUIXMergeResult.SKIPPED); }

                // Taken before any edits; Dictionary.Add throws on a repeated ElementID, and the
                // catch below turns that into ERROR.
                TargetUID_Original = new Dictionary<string, CustomizationElement>();
                foreach (CustomizationElement e in RibbonHelper.RecurseCUIElements(CUITarget, x => true, false))
                {
                    TargetUID_Original.Add(e.ElementID, e);
                }

                // Cast throws if the helper returns anything that is not a RibbonItem, which also
                // ends in ERROR.
                UpdateElements = RibbonHelper.GetUpdateElements(CUISource, null, null).Cast<RibbonItem>().ToList();
                foreach (RibbonItem item in UpdateElements)
                {
                    if (item.Revision.UpdateVersion == updateVersion && IsRibbonSourceType(item))
                    {
                        // WrapperRow belongs to a single root source; clearing it keeps one
                        // panel's wrapper from capturing rows of the next panel.
                        WrapperRow = null;
                        AddOrUpdateRibbonSource(item, updateVersion, updateSource);
                    }
                }
                // Save is reached only when every root item was merged without an exception.
                return (CUITarget.Save() ? CUIXMergeResult.OK : CUIXMergeResult.ERROR);
            }
            catch (Exception e)
            {
                Logger.Log(3, e.Message);
                return (CUIXMergeResult.ERROR);
            }
        }
        private SourceType GetSourceType(RibbonItem a)
        {
            // Type tests map each root-level source kind; anything else yields Error.
            if (a is RibbonPanelSource) { return (SourceType.PanelSource); }
            else if (a is RibbonTabSource) { return (SourceType.TabSource); }
            else if (a is RibbonTabSelector) { return (SourceType.TabSelector); }
            return (SourceType.Error);
        }
        /// <summary>
        /// Looks up the item's previous and next sibling IDs in the source root collection of its
        /// kind; Error returns null.
        /// </summary>
        private string[] GetFramingElementIDs(RibbonItem a, SourceType srcType)
        {
            switch (srcType)
            {
                case SourceType.PanelSource:
                    return (GetFramingElementIDs<RibbonPanelSource>(a, CUISource.MenuGroup.RibbonRoot.RibbonPanelSources));
                case SourceType.TabSource:
                    return (GetFramingElementIDs<RibbonTabSource>(a, CUISource.MenuGroup.RibbonRoot.RibbonTabSources));
                case SourceType.TabSelector:
                    return (GetFramingElementIDs<RibbonTabSelector>(a, CUISource.MenuGroup.RibbonRoot.RibbonTabSelectors));
                default:
                    return (null);
            }
        }
        /// <summary>
        /// Rebuilds a panel's children after its collection was emptied: subItemBackup holds the
        /// old children in order and targetSubItems is the panel's emptied collection. When every
        /// update item aimed at this panel is a row, split button or command button (split buttons
        /// only if they hold older children), the old children are put back unchanged. Otherwise,
        /// if some of those updates land above the panel break, the main rows are wrapped in a
        /// RibbonRowPanel and WrapperRow is set to the row that receives later rows.
        /// </summary>
        private void CreateOrUpdateWrapperPanel(RibbonPanelSource panel, List<RibbonItem> subItemBackup, RibbonItemCollection targetSubItems, int updateVersion, string updateSource)
        {
            // An empty panel gets nothing back and WrapperRow stays null.
            if (subItemBackup.Count == 0)
            {
                return;
            }
            bool newPanelRow = false;
            bool updatingPanelRows = false;
            // Update elements of any version that belong to this panel: the panel itself, or
            // anything whose nearest RibbonPanelSource ancestor has the panel's ID. Root sources
            // and panel references are excluded.
            IEnumerable<RibbonItem> updateItems = UpdateElements.Where(x => ((!IsRibbonSourceType(x) && !(x is RibbonPanelSourceReference)) && ((x.ElementID.Equals(panel.ElementID)) || ((RibbonHelper.FindParent<RibbonPanelSource>(x)).ElementID.Equals(panel.ElementID)))));
            bool needsWrapper = true;
            //Make sure they're all rows, RibbonSplitButton or RibbonCommandButton
            foreach (RibbonItem item in updateItems)
            {
                // Any update item other than a break that sits above the break means the visible
                // part of the panel is changing.
                if (item is RibbonPanelBreak == false && IsInSlideOut(item) == false)
                {
                    updatingPanelRows = true;
                }

                // needsWrapper starts true and, once it turns false, stays false for the rest of
                // the loop.
                if (needsWrapper)
                {
                    if ((item is RibbonRow || item is RibbonSplitButton || item is RibbonCommandButton) == false)
                    {
                        needsWrapper = false;
                    }
                    else if (item is RibbonSplitButton)
                    {
                        // A split button keeps needsWrapper true only if at least one of its
                        // children has an older revision than the button itself.
                        needsWrapper &= HasOldElements(item);
                    }
                }
            }

            if (needsWrapper == false)
            {
                if (updatingPanelRows)
                {
                    // Only items before the first panel break are checked, so rows from the break
                    // onward cannot become the wrapper.
                    IEnumerable<RibbonItem> subItemsToCheck = subItemBackup.TakeWhile(x => x is RibbonPanelBreak == false);
                    foreach (RibbonItem subItem in subItemsToCheck)
                    {
                        if (subItem is RibbonRow)
                        {
                            RibbonRow checkRow = subItem as RibbonRow;
                            // A row qualifies when anything inside it is already a sub-panel or
                            // has a ButtonStyle whose name contains "Large"; reflection is used
                            // because ButtonStyle exists only on some control types.
                            foreach (RibbonItem flatItem in RibbonHelper.Flatten(checkRow))
                            {
                                if (flatItem is AbstractRibbonSubPanel)
                                {
                                    WrapperRow = checkRow;
                                    break;
                                }
                                else
                                {
                                    PropertyInfo styleProperty = flatItem.GetType().GetProperty("ButtonStyle");
                                    if (styleProperty != null)
                                    {
                                        var styleVal = styleProperty.GetValue(flatItem);
                                        if (styleVal != null)
                                        {
                                            RibbonButtonStyle buttonStyleVal = (RibbonButtonStyle)styleVal;
                                            if (buttonStyleVal.ToString().Contains("Large"))
                                            {
                                                WrapperRow = checkRow;
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                            // Stop at the first qualifying row.
                            if (WrapperRow != null)
                            {
                                break;
                            }
                        }
                    }

                    // With no qualifying row and exactly one item above the break, that item is
                    // used if it is a row; otherwise the as-cast leaves WrapperRow null and the
                    // else branch below builds a new row.
                    if (WrapperRow == null &&
                        subItemsToCheck.Count() == 1)
                    {
                        WrapperRow = subItemBackup[0] as RibbonRow;
                    }

                    if (WrapperRow != null)
                    {
                        // An empty wrapper row is left as it is.
                        if (WrapperRow.Items.Count > 0)
                        {
                            bool existingPanelRow = false;
                            // Wrapping moves the row's items one level down, giving WrapperRow >
                            // new RibbonRowPanel > new RibbonRow > original items.
                            RibbonRowPanel newPanel = new RibbonRowPanel(WrapperRow);
                            RibbonRow newRow = new RibbonRow(newPanel);

                            List<RibbonItem> backup = new List<RibbonItem>();
                            foreach (var item in WrapperRow.Items)
                            {
                                backup.Add(item as RibbonItem);
                                if (item is AbstractRibbonSubPanel)
                                {
                                    existingPanelRow = true;
                                }
                            }
                            // A row that already holds a sub-panel is not wrapped again.
                            if (!existingPanelRow)
                            {
                                // The items were copied to backup first because Clear would
                                // otherwise lose the items being moved.
                                WrapperRow.Items.Clear();
                                foreach (var item in backup)
                                {
                                    newRow.Items.Add(item);
                                }
                                newPanel.Items.Add(newRow);
                                WrapperRow.Items.Add(newPanel);
                                // All three levels are stamped with this update so later checks
                                // that read UpdateVersion see them as delivered elements.
                                UpdateRevision(newRow, updateVersion, updateSource);
                                UpdateRevision(newPanel, updateVersion, updateSource);
                                UpdateRevision(WrapperRow, updateVersion, updateSource);
                            }
                        }
                    }
                    else
                    {
                        // No existing row qualified, so a new top-level row holding a new
                        // RibbonRowPanel is built. Main-area items move into that panel,
                        // sub-panels found directly in those rows are lifted out and placed after
                        // the panel in the new row, and items from the first break on keep their
                        // order. Example: [RowA(Btn1, SubP), Break, RowB] becomes
                        // [NewRow(NewPanel(RowA(Btn1)), SubP), Break, RowB].
                        RibbonRow newRow = new RibbonRow(panel);
                        RibbonRowPanel newPanel = new RibbonRowPanel(newRow);
                        newRow.Items.Add(newPanel);
                        UpdateRevision(newPanel, updateVersion, updateSource);
                        bool addToNewRow = true;
                        List<AbstractRibbonSubPanel> existingPanelRows = new List<AbstractRibbonSubPanel>();
                        RibbonPanelBreak existingBreak = null;
                        foreach (RibbonItem item in subItemBackup)
                        {
                            // The first break closes the main area: the new row goes in just ahead
                            // of it and later items are appended unchanged. Sub-panels added to
                            // newRow after the loop still appear, because the row was added by
                            // reference.
                            if (item is RibbonPanelBreak)
                            {
                                addToNewRow = false;
                                targetSubItems.Add(newRow);
                                targetSubItems.Add(item);
                                existingBreak = item as RibbonPanelBreak;
                            }
                            else if (addToNewRow)
                            {
                                if (item is RibbonRow)
                                {
                                    RibbonRow itemAsRibbonRow = item as RibbonRow;
                                    foreach (var rowItem in itemAsRibbonRow.Items)
                                    {
                                        if (rowItem is AbstractRibbonSubPanel)
                                        {
                                            existingPanelRows.Add(rowItem as AbstractRibbonSubPanel);
                                        }
                                    }
                                    // Sub-panels are detached from their row here and re-added to
                                    // the new row after the loop.
                                    foreach (var panelRow in existingPanelRows)
                                    {
                                        itemAsRibbonRow.Items.Remove(panelRow);
                                    }
                                    newPanel.Items.Add(item);
                                }
                                else
                                {
                                    newPanel.Items.Add(item);
                                }
                            }
                            else
                            {
                                targetSubItems.Add(item);
                            }
                        }
                        foreach (var panelRow in existingPanelRows)
                        {
                            newRow.Items.Add(panelRow);
                        }
                        // Without a break, the new row is added after the loop, once all main-area
                        // items are inside it.
                        if (existingBreak == null)
                        {
                            targetSubItems.Add(newRow);
                        }
                        UpdateRevision(newRow, updateVersion, updateSource);
                        UpdateRevision(newPanel, updateVersion, updateSource);
                        // Later rows of this panel are redirected into this new row, and
                        // newPanelRow stops the old children from being appended a second time.
                        WrapperRow = newRow;
                        newPanelRow = true;
                    }
                }
            }

            // Restores the old children in their original order; a wrap done in place above
            // already lives inside one of them.
            if (!newPanelRow)
            {
                foreach (RibbonItem subItem in subItemBackup)
                {
                    targetSubItems.Add(subItem);
                }
            }
        }
        /// <summary>
        /// Handles one root-level source item. A source with no matching ID in the target is cloned
        /// and inserted after the target copy of its preceding source sibling, or first when that
        /// sibling is absent; an existing one is merged according to its kind. Items whose parent
        /// is not the ribbon root are ignored.
        /// </summary>
        private void AddOrUpdateRibbonSource(RibbonItem itemToAdd, int updateVersion, string updateSource)
        {
            ElementBase parent = itemToAdd.Parent;
            if (parent !=null && parent is RibbonRoot)
            {
                RibbonRoot root = CUITarget.MenuGroup.RibbonRoot;
                CustomizationCollection targetItems = null;
                SourceType srcType = GetSourceType(itemToAdd);
                switch (srcType)
                {
                    case SourceType.PanelSource:
                        targetItems = root.RibbonPanelSources;
                        break;
                    case SourceType.TabSource:
                        targetItems = root.RibbonTabSources;
                        break;
                    case SourceType.TabSelector:
                        targetItems = root.RibbonTabSelectors;
                        break;
                    default:
                        return;
                }
                // Matching is by ElementID only, within the target collection for the item's kind.
                RibbonItem existingItem = targetItems.Cast<RibbonItem>().FirstOrDefault(x => itemToAdd.ElementID.Equals(x.ElementID));

                if (existingItem == null)
                {
                    // The collection is known only as CustomizationCollection, so its typed Add
                    // and Insert are looked up by reflection; if either is missing, nothing is
                    // inserted.
                    MethodInfo addMethod = targetItems.GetType().GetMethod("Add", BindingFlags.Instance | BindingFlags.Public);
                    MethodInfo insertMethod = targetItems.GetType().GetMethod("Insert", BindingFlags.Instance | BindingFlags.Public);
                    if (addMethod != null && insertMethod != null)
                    {
                        RibbonItem clone = itemToAdd.Clone();
                        var frameIDs = GetFramingElementIDs(itemToAdd, srcType);
                        if (frameIDs == null)
                        {
                            addMethod.Invoke(targetItems, new object[] { clone });
                        }
                        else
                        {
                            // Only the preceding ID is used here. Example: source order [P1, New,
                            // P2] and target [P2, P1] give startIdx 1, so the clone goes to index
                            // 2, right after P1; if P1 is absent from the target, the clone goes
                            // first.
                            int startIdx = frameIDs[0] == null ? -1 : targetItems.IndexOf(frameIDs[0]);
                            if (startIdx >= 0)
                            {
                                insertMethod.Invoke(targetItems, new object[] { startIdx + 1, clone });
                            }
                            else
                            {
                                insertMethod.Invoke(targetItems, new object[] { 0, clone });
                            }
                        }
                        // Called after insertion and with recursion, so the clone and its nested
                        // children carry the source's IDs, string UIDs and revision stamps.
                        IdConstantCopy(itemToAdd, clone, true);
                        UpdateRevision(clone, updateVersion, updateSource);

                        // Failures while reporting to CIP are swallowed so they cannot abort the
                        // merge.
                        try
                        {
                            if (CipUtils.Instance().IsOperational())
                            {
                                CIPLogPanelState(itemToAdd.ElementID, "NewOrDeleted");
                            }
                        }
                        catch (Exception) { }
                    }
                    return;
                }

                switch (srcType)
                {
                    case SourceType.PanelSource:
                        try
                        {
                            if (CipUtils.Instance().IsOperational())
                            {
                                // Builds a comma-separated list of entries shaped
                                // Workspace.Tab.PanelId|Visible or |Hidden for each reference the
                                // helper returns, and reports it only when at least one reference
                                // hides the panel.
                                IEnumerable<WorkspaceHelper.PanelReferenceInfo> list = WorkspaceHelper.GetWSReferencesOf(CUITarget, existingItem.ElementID);
                                string infoString = "";
                                bool hidden = false;
                                foreach (var pri in list)
                                {
                                    infoString += string.Format("{0}.{1}.{2}|{3}", pri.WorkspaceName, pri.TabName, pri.PanelReference.PanelId, pri.PanelReference.Show ? "Visible" : "Hidden") + ",";
                                    if (!pri.PanelReference.Show)
                                    {
                                        hidden = true;
                                    }
                                }
                                // Drops the comma left after the last entry.
                                infoString = infoString.TrimEnd(',');
                                if (hidden)
                                {
                                    CIPLogPanelState(itemToAdd.ElementID, infoString);
                                }
                            }
                        }
                        catch (Exception) { }

                        AddOrUpdateRibbonPanelSource(itemToAdd, existingItem, updateVersion, updateSource);
                        break;
                    case SourceType.TabSource:
                    case SourceType.TabSelector:
                        AddOrUpdateRibbonOtherSources(itemToAdd, existingItem, updateVersion, updateSource);
                        break;
                    default:
                        break;
                }
            }
        }
        /// <summary>
        /// Merges a delivered panel source into its target counterpart. The target's children are
        /// saved, its properties and IDs are overwritten from the source, and its collection is
        /// emptied; when the flattened ID sets differ, the old children go back through
        /// CreateOrUpdateWrapperPanel. Each source child is then walked once: children stamped with
        /// this update go through AddOrUpdateRibbonControl, and others that were direct target
        /// children but are not found in the panel after the rebuild are re-added.
        /// </summary>
        private void AddOrUpdateRibbonPanelSource(RibbonItem itemToAdd, RibbonItem existingItem, int updateVersion, string updateSource)
        {
            // Items is resolved on the source item's type and read from both objects, so the two
            // panels are expected to share that type.
            PropertyInfo ItemProperty = itemToAdd.GetType().GetProperty("Items");
            RibbonItemCollection newItems = ItemProperty.GetValue(itemToAdd) as RibbonItemCollection;
            RibbonItemCollection existingItems = ItemProperty.GetValue(existingItem) as RibbonItemCollection;

            // The old children are copied out first because IdConstantCopy and Clear both empty
            // the live collection.
            List<RibbonItem> items = new List<RibbonItem>();
            foreach (RibbonItem item in existingItems.Cast<RibbonItem>())
            {
                items.Add(item);
            }

            // Compared before the copy, while the target still holds its old children.
            bool bDifferences = CheckForElementDifferences(existingItem, itemToAdd);

            IdConstantCopy(itemToAdd, existingItem);
            // Cleared again after CopyFrom so the rebuild below starts from an empty panel,
            // whatever the copy put there.
            existingItems.Clear();

            // With identical ID sets nothing is restored here; the loop below re-adds the
            // unchanged children from the source.
            if (bDifferences)
            {
                CreateOrUpdateWrapperPanel(existingItem as RibbonPanelSource, items, existingItems, updateVersion, updateSource);
            }

            // existingSourceItems is evaluated lazily over the saved list of old direct children;
            // flattenedExistingItems is taken once after the rebuild, so items re-added inside the
            // loop do not change it.
            IEnumerable<string> existingSourceItems = items.Select(x => x.ElementID);
            List<string> flattenedExistingItems = RibbonHelper.Flatten(existingItem).Select(x => x.ElementID).ToList();
            List<string> addedItems = new List<string>();
            foreach (RibbonItem item in newItems.Cast<RibbonItem>())
            {
                // A repeated ElementID among the delivered children is logged and skipped; the ID
                // is recorded either way.
                if (!addedItems.Contains(item.ElementID))
                {
                    if (item.Revision.UpdateVersion == updateVersion)
                    {
                        AddOrUpdateRibbonControl(item, updateVersion, updateSource, null);
                    }
                    else
                    if (existingSourceItems.Contains(item.ElementID) && ! flattenedExistingItems.Contains(item.ElementID))
                    {
                        // The source's own child object is added, not a clone.
                        existingItems.Add(item);
                    }                    
                }
                else
                {
                    Logger.Log(3, string.Format("CUI Merge - Skipping duplicate element {0}.", item.ElementID));
                }
                addedItems.Add(item.ElementID);
            }
            UpdateRevision(existingItem, updateVersion, updateSource);
        }
        /// <summary>
        /// Places one delivered control into the target by ID. The target parent is the element
        /// with the source parent's ID, or parentOverride when a caller has redirected it. An
        /// existing element is updated in place and its delivered children are handled recursively;
        /// a new one goes through AddRibbonControl; with no target parent, AddRibbonParent first
        /// finds or builds one.
        /// </summary>
        private void AddOrUpdateRibbonControl(RibbonItem itemToAdd, int updateVersion, string updateSource, RibbonItem parentOverride)
        {
            ElementBase parent = itemToAdd.Parent;
            if (itemToAdd != null && parent != null)
            {
                // Items is read through the source parent's type and later applied to the target
                // parent as well.
                PropertyInfo parentItemProperty = parent.GetType().GetProperty("Items");
                RibbonItemCollection newItems = parentItemProperty.GetValue(parent) as RibbonItemCollection;
                CustomizationElement existingParent = parentOverride == null ? RibbonHelper.FindElement(CUITarget, (parent as CustomizationElement).ElementID) : parentOverride;

                if (existingParent != null)
                {
                    // Row redirection applies only to items in the main area of a panel source,
                    // not in its slide-out.
                    bool fixRowContinue = false;

                    if (existingParent is RibbonPanelSource)
                    {
                        fixRowContinue = IsInSlideOut(itemToAdd) == false;
                    }

                    RibbonItem existingItem = RibbonHelper.FindElement(CUITarget, itemToAdd.ElementID) as RibbonItem;

                    // An existing delivered row is swapped for WrapperRow when the source row sits
                    // directly in the panel and either its target copy is no longer directly in a
                    // panel, or WrapperRow is itself a direct child of the panel and is a
                    // different row. The override is then handed to the row's children so they
                    // land under WrapperRow.
                    if (existingItem != null && existingItem is RibbonRow && parentOverride == null && fixRowContinue == true)
                    {
                        if (itemToAdd.Parent is RibbonPanelSource && 
                            existingItem.Parent is RibbonPanelSource==false &&
                            WrapperRow != null)
                        {
                            existingItem = WrapperRow;
                            existingParent = existingItem.Parent as CustomizationElement;
                            parentOverride = existingItem;
                        }
                        else if(itemToAdd.Parent is RibbonPanelSource &&
                                WrapperRow != null &&
                                WrapperRow.Parent is RibbonPanelSource &&
                                existingItem != WrapperRow)
                        {
                            existingItem = WrapperRow;
                            existingParent = existingItem.Parent as CustomizationElement;
                            parentOverride = existingItem;
                        }
                    }
                    else
                    {
                        // Children receive a non-null override only when this call redirected to
                        // WrapperRow; otherwise they look up their parents by ID.
                        parentOverride = null;
                    }

                    RibbonItemCollection existingParentItems = parentItemProperty.GetValue(existingParent) as RibbonItemCollection;
                    // Nothing happens when the target parent has no such Items collection or is
                    // not a RibbonItem.
                    if (existingParentItems != null && existingParent is RibbonItem)
                    {
                        if (existingItem == null)
                        {
                            AddRibbonControl(newItems, existingParentItems, itemToAdd, updateVersion, updateSource);
                        }
                        else
                        {
                            // Compare returns true when any public property differs, and only then
                            // is the revision re-stamped below.
                            bool updateRevision = Compare(existingItem, itemToAdd);
                            PropertyInfo existingItemsProperty = existingItem.GetType().GetProperty("Items");
                            if (existingItemsProperty != null)
                            {
                                // The current children are saved and put back around
                                // IdConstantCopy, which empties the collection, so updating a
                                // container keeps what the target already holds inside it.
                                RibbonItemCollection backup = existingItemsProperty.GetValue(existingItem) as RibbonItemCollection;
                                List<RibbonItem> items = new List<RibbonItem>();
                                foreach (RibbonItem item in backup.Cast<RibbonItem>())
                                {
                                    items.Add(item);
                                }
                                IdConstantCopy(itemToAdd, existingItem);
                                backup.Clear();
                                foreach (var item in items)
                                {
                                    backup.Add(item);
                                }

                                RibbonItemCollection newItemItems = existingItemsProperty.GetValue(itemToAdd) as RibbonItemCollection;
                                // ToList fixes the set of delivered children before the recursive
                                // calls start changing collections; only children stamped with
                                // this update are processed.
                                foreach (var item in newItemItems.Cast<RibbonItem>().ToList())
                                {
                                    if (item.Revision.UpdateVersion == updateVersion)
                                    {
                                        AddOrUpdateRibbonControl(item, updateVersion, updateSource, parentOverride);
                                    }
                                }
                            }
                            else
                            {
                                IdConstantCopy(itemToAdd, existingItem);
                            }

                            if (updateRevision)
                            {
                                UpdateRevision(existingItem, updateVersion, updateSource);
                            }
                            Logger.Log(3, string.Format("CUI Merge - Element {0} updated.", itemToAdd.ElementID));
                        }
                    }
                }
                else
                {
                    // The source parent is missing from the target, so a parent is found through
                    // already placed siblings or built from the nearest matching ancestor.
                    RibbonItem parentItem = AddRibbonParent(newItems, itemToAdd);
                    if (parentItem != null)
                    {
                        PropertyInfo itemsProperty = parentItem.GetType().GetProperty("Items");
                        RibbonItemCollection existingItemCollection = itemsProperty.GetValue(parentItem) as RibbonItemCollection;
                        AddRibbonControl(newItems, existingItemCollection, itemToAdd, updateVersion, updateSource);
                    }
                }
            }
        }
        /// <summary>
        /// Adds one delivered control to targetSubItems by rules that depend on its type.
        /// sourceSubItems is the control's source sibling collection, used for positioning and for
        /// inserting a separator; it is null when the call builds a structure with no source
        /// counterpart. Several branches rebuild or re-stamp the item's own children before adding
        /// it.
        /// </summary>
        private void AddRibbonControl(RibbonItemCollection sourceSubItems, RibbonItemCollection targetSubItems, RibbonItem itemToAdd, int updateVersion, string updateSource)
        {
            if (itemToAdd == null || itemToAdd.Parent == null)
            {
                return;
            }
            IEnumerable<RibbonItem> targetItems = targetSubItems.Cast<RibbonItem>();
            // A separator stamped by an update marks that a delivered group is already set apart
            // in this collection, so no further separator is added. With a positive updateVersion,
            // UpdateRevision stamps this run's separators too, so later calls see them.
            RibbonItem latestInsertedSep = targetItems.LastOrDefault(x => x is RibbonSeparator && x.Revision != null && x.Revision.UpdateVersion > 0);
            bool isInSlideOut = IsInSlideOut(itemToAdd);
            if (itemToAdd is RibbonSeparator)
            {
                // The first update separator in this collection is added and stamped; later ones
                // are skipped.
                if (latestInsertedSep == null)
                {
                    targetSubItems.Add(itemToAdd);
                    UpdateRevision(itemToAdd, updateVersion, updateSource);
                    Logger.Log(3, string.Format("CUI Merge - RibbonSeparator {0} added.", itemToAdd.ElementID));
                }
                else
                {
                    Logger.Log(3, string.Format("CUI Merge - RibbonSeparator {0} skipped.", itemToAdd.ElementID));
                }
            }
            else if (itemToAdd is RibbonPanelBreak)
            {
                // Panel breaks are appended without a revision stamp.
                targetSubItems.Add(itemToAdd);
                Logger.Log(3, string.Format("CUI Merge - RibbonPanelBreak {0} added.", itemToAdd.ElementID));
            }
            else if (itemToAdd is RibbonSplitButton)
            {
                if (TargetUID_Original.Keys.Contains(itemToAdd.ElementID))
                {
                    // A split button that already existed keeps the user's edits on itself and on
                    // each child that existed in the original target too; new children come as
                    // delivered.
                    targetSubItems.Add(PreserveUserChanges(TargetUID_Original[itemToAdd.ElementID] as RibbonItem, itemToAdd));
                    foreach (RibbonItem subItem in (itemToAdd as RibbonSplitButton).Items)
                    {
                        if (TargetUID_Original.ContainsKey(subItem.ElementID))
                            PreserveUserChanges(TargetUID_Original[subItem.ElementID] as RibbonItem, subItem);
                    }
                }
                else if (HasOldElements(itemToAdd))
                {
                    // A split button absent from the original target but holding children older
                    // than itself is dropped instead of added.
                    Logger.Log(3, string.Format("CUI Merge - RibbonSplitButton {0} skipped, assumed to be adding back user deleted button.", itemToAdd.ElementID));
                }
                else
                {
                    targetSubItems.Add(itemToAdd);
                }
            }
            else if (itemToAdd is RibbonCommandButton)
            {
                // Inside a split button the command goes to the end of the list, after a new
                // update separator when the list has none yet.
                if (itemToAdd.Parent is RibbonSplitButton)
                {
                    if (latestInsertedSep == null)
                    {
                        RibbonSeparator newSep = new RibbonSeparator();
                        targetSubItems.Add(newSep);
                        UpdateRevision(newSep, updateVersion, updateSource);
                    }
                    targetSubItems.Add(itemToAdd);
                    Logger.Log(3, string.Format("CUI Merge - RibbonCommandButton {0} added in RibbonSplitButton.", itemToAdd.ElementID));
                }
                else if ((itemToAdd.Parent as RibbonItem).Revision.UpdateVersion == itemToAdd.Revision.UpdateVersion &&
                         (itemToAdd.Parent is RibbonRow || 
                          itemToAdd.Parent is RibbonFoldPanel))
                {
                    AddOrInsertElement(itemToAdd, sourceSubItems, targetSubItems);
                    Logger.Log(3, string.Format("CUI Merge - RibbonCommandButton {0} added.", itemToAdd.ElementID));
                }
                else
                {
                    Logger.Log(3, string.Format("CUI Merge - RibbonCommandButton {0} skipped. Not added correctly.", itemToAdd.ElementID));
                }
            }
            else if (itemToAdd is AbstractRibbonSubPanel)
            {
                AbstractRibbonSubPanel itemAsSubPanel = itemToAdd as AbstractRibbonSubPanel;
                // Before a sub-panel added to a non-empty main-area collection, a separator is
                // created, inserted into the source just ahead of the sub-panel and added to the
                // target through the separator branch, unless an update separator is already
                // there.
                if (latestInsertedSep == null && isInSlideOut == false && targetSubItems.Count>0 && sourceSubItems != null)
                {
                    RibbonSeparator newSep = new RibbonSeparator();
                    sourceSubItems.Insert(sourceSubItems.IndexOf(itemToAdd), newSep);
                    AddRibbonControl(sourceSubItems, targetSubItems, newSep, updateVersion, updateSource);
                    UpdateRevision(newSep, updateVersion, updateSource);
                }

                // Children are rebuilt in source order: those delivered in the sub-panel's own
                // update are placed recursively, and the rest are kept as they are.
                RibbonItemCollection newItems = new RibbonItemCollection();
                foreach (var subItem in itemAsSubPanel.Items.Cast<RibbonItem>())
                {
                    if (subItem.Revision != null && subItem.Revision.UpdateVersion == itemToAdd.Revision.UpdateVersion)
                    {
                        AddRibbonControl(itemAsSubPanel.Items, newItems, subItem, updateVersion, updateSource);
                    }
                    else
                    {
                        newItems.Add(subItem);
                    }
                }
                // A sub-panel is added when the target collection or its rebuilt child list holds
                // something.
                if((targetSubItems.Count + newItems.Count)>0)
                {
                    itemAsSubPanel.Items.Clear();
                    foreach (RibbonItem item in newItems.Cast<RibbonItem>())
                    {
                        itemAsSubPanel.Items.Add(item);
                    }
                    targetSubItems.Add(itemToAdd);
                    Logger.Log(3, string.Format("CUI Merge - RibbonRowPanel or RibbonFoldPanel {0} added.", itemToAdd.ElementID));
                }
                else
                {
                    // An empty sub-panel that existed before the merge is kept, emptied, so its ID
                    // stays in the target.
                    if (TargetUID_Original.Keys.Contains(itemToAdd.ElementID))
                    {
                        itemAsSubPanel.Items.Clear();
                        targetSubItems.Add(itemAsSubPanel);
                    }
                    else
                    {
                        Logger.Log(3, string.Format("CUI Merge - RibbonRowPanel or RibbonFoldPanel {0} skipped. No qualified children to add.", itemToAdd.ElementID));
                    }
                }

                // Stamped with its own UpdateVersion, not the run's updateVersion.
                UpdateRevision(itemToAdd, itemToAdd.Revision.UpdateVersion, updateSource);
            }
            else if (itemToAdd is RibbonRow)
            {
                // Outside the slide-out, rows take one of three paths: a row starting with a
                // sub-panel that has no delivered leaf controls hands its IDs to WrapperRow, a row
                // sitting directly in a panel source is folded into WrapperRow with clean-up, and
                // any other row gets the basic merge below.
                bool additionalInStartingSlideout = false;
                bool errorCorrect = false;
                RibbonRow itemAsRibbonRow = itemToAdd as RibbonRow;
                if (!isInSlideOut)
                {
                    if (itemAsRibbonRow.Items.Count > 0 && itemAsRibbonRow.Items[0] is AbstractRibbonSubPanel)
                    {
                        AbstractRibbonSubPanel rowSubPanel = itemAsRibbonRow.Items[0] as AbstractRibbonSubPanel;
                        // Counts only leaf controls inside the first sub-panel that carry an
                        // update stamp; rows and sub-panels themselves are not counted.
                        var flattenSubPanel = RibbonHelper.Flatten(rowSubPanel).Where(x => !(x is RibbonRow) && !(x is AbstractRibbonSubPanel) && x.Revision != null && x.Revision.UpdateVersion > 0);

                        if (flattenSubPanel == null || flattenSubPanel.Count() == 0)
                        {
                            additionalInStartingSlideout = true;
                            if (WrapperRow != null)
                            {
                                // WrapperRow and its first child take the delivered row's and
                                // sub-panel's IDs, so the wrapper built in this merge is matched
                                // by ID when later updates arrive.
                                WrapperRow.ElementID = itemAsRibbonRow.ElementID;
                                UpdateRevision(WrapperRow, itemAsRibbonRow.Revision.UpdateVersion, updateSource);
                                if (WrapperRow.Items.Count > 0)
                                {
                                    WrapperRow.Items[0].ElementID = rowSubPanel.ElementID;
                                }
                                else
                                {
                                    Logger.Log(3, string.Format("CUI Merge - Wrapper Panel not found in {0}", WrapperRow.ElementID));
                                }
                            }
                        }
                    }
                    else if (sourceSubItems != null && itemAsRibbonRow.Parent is RibbonPanelSource)
                    {
                        //RibbonPanelSources really should have subpanels as its children.
                        if (WrapperRow != null)
                        {
                            // The delivered row goes into a new RibbonRowPanel; a row holding
                            // older children is first merged through this method with a null
                            // source collection, which takes the basic path.
                            RibbonRowPanel newPanel = new RibbonRowPanel(WrapperRow);
                            if (HasOldElements(itemAsRibbonRow))
                            {
                                AddRibbonControl(null, newPanel.Items, itemAsRibbonRow, updateVersion, updateSource);
                            }
                            else 
                            {
                                newPanel.Items.Add(itemAsRibbonRow);
                            }

                            // Sub-panels found in the rows of the new panel are lifted out, and
                            // rows left empty are removed.
                            List<AbstractRibbonSubPanel> existingPanelRows = new List<AbstractRibbonSubPanel>();
                            List<RibbonRow> emptyRows = new List<RibbonRow>();
                            foreach (var subItem in newPanel.Items)
                            {
                                if (subItem is RibbonRow)
                                {
                                    RibbonRow subRow = subItem as RibbonRow;
                                    foreach (var subRowItem in subRow.Items)
                                    {
                                        if (subRowItem is AbstractRibbonSubPanel)
                                        {
                                            existingPanelRows.Add(subRowItem as AbstractRibbonSubPanel);
                                        }
                                    }
                                    foreach (var panelRow in existingPanelRows)
                                    {
                                        subRow.Items.Remove(panelRow);
                                    }
                                    if (subRow.Items.Count == 0)
                                    {
                                        emptyRows.Add(subRow);
                                    }
                                }
                            }
                            foreach (var row in emptyRows)
                            {
                                newPanel.Items.Remove(row);
                            }
                            UpdateRevision(newPanel, updateVersion, updateSource);

                            // The new panel and each lifted sub-panel are appended to WrapperRow
                            // after a fresh separator, through the sub-panel branch, which adds no
                            // separator of its own because sourceSubItems is null.
                            RibbonSeparator newSep = new RibbonSeparator();
                            WrapperRow.Items.Add(newSep);
                            UpdateRevision(newSep, updateVersion, updateSource);
                            AddRibbonControl(null, WrapperRow.Items, newPanel, updateVersion, updateSource);

                            foreach (AbstractRibbonSubPanel panelRow in existingPanelRows)
                            {
                                AddRibbonControl(null, WrapperRow.Items, panelRow, updateVersion, updateSource);
                            }

                            // Clean-up over the leaf controls of WrapperRow removes a leading
                            // separator and every separator that directly follows another.
                            // Example: leaves [S1, S2, A, S3, S4, B] mark S2 and S4 as repeats and
                            // S1 as leading, leaving [A, S3, B].
                            List<RibbonItem> itemList = RibbonHelper.Flatten(WrapperRow);
                            itemList.RemoveAll(x => x is RibbonRow || x is AbstractRibbonSubPanel);
                            List<RibbonSeparator> sepList = new List<RibbonSeparator>();
                            for (int i = 0; i < itemList.Count-1; i++)
                            {
                                if (itemList[i] is RibbonSeparator && sepList.Contains(itemList[i])==false)
                                {
                                    for (int j = i+1; j < itemList.Count; j++)
                                    {
                                        if (!(itemList[j] is RibbonSeparator))
                                        {
                                            break;
                                        }
                                        sepList.Add(itemList[j] as RibbonSeparator);
                                    }
                                }
                            }
                            if (itemList[0] is RibbonSeparator)
                            {
                                sepList.Add(itemList[0] as RibbonSeparator);
                            }
                            foreach (var sep in sepList)
                            {
                                RibbonHelper.RemoveSelfFromParent(sep);
                                Logger.Log(3, string.Format("CUI Merge - Error correcting - Remove extra Separator {0}", sep.ElementID));
                            }

                            // Reversed so that each container is checked only after its children.
                            itemList = RibbonHelper.Flatten(WrapperRow);
                            itemList.Reverse();
                            foreach (var item in itemList)
                            {
                                if (RibbonHelper.RemoveEmptyContainer(item))
                                {
                                    Logger.Log(3, string.Format("CUI Merge - Error correcting - Remove empty container {0}", item.ElementID));
                                }
                            }
                            Logger.Log(3, string.Format("CUI Merge - Error correcting for row {0}", itemAsRibbonRow.ElementID));
                            errorCorrect = true;
                        }
                        else
                        {
                            Logger.Log(3, string.Format("CUI Merge - Unable to error correct for row {0}", itemAsRibbonRow.ElementID));
                        }
                    }
                    else
                    {
                        if (sourceSubItems != null)
                        {
                            Logger.Log(3, string.Format("CUI Merge - Basic merge for row {0}", itemAsRibbonRow.ElementID));
                        }
                    }
                }
                // The error-correction path has already placed the row, so the steps below are
                // skipped for it.
                if (!errorCorrect)
                {
                    // After handing its IDs to WrapperRow, the row's remaining children from its
                    // own update, those after the first sub-panel, are appended straight to
                    // WrapperRow.
                    if (additionalInStartingSlideout && WrapperRow != null)
                    {
                        foreach (var subItem in itemAsRibbonRow.Items.Cast<RibbonItem>().Skip(1))
                        {
                            if (subItem.Revision != null && subItem.Revision.UpdateVersion == itemToAdd.Revision.UpdateVersion)
                            {
                                WrapperRow.Items.Add(subItem);
                            }
                        }
                    }
                    else
                    {
                        // Basic merge: delivered children from the row's update are placed
                        // recursively into a fresh list, others are copied, and the row's children
                        // are then replaced from that list.
                        RibbonItemCollection newItems = new RibbonItemCollection();
                        var rowItems = (additionalInStartingSlideout && WrapperRow != null) ? itemAsRibbonRow.Items.Cast<RibbonItem>().Skip(1) : itemAsRibbonRow.Items.Cast<RibbonItem>();
                        List<RibbonItem> itemList = rowItems.ToList();
                        foreach (var subItem in itemList)
                        {
                            if (subItem.Revision != null && subItem.Revision.UpdateVersion == itemToAdd.Revision.UpdateVersion)
                            {
                                AddRibbonControl(itemAsRibbonRow.Items, newItems, subItem, updateVersion, updateSource);
                            }
                            else
                            {
                                newItems.Add(subItem);
                            }
                        }
                        if ((targetSubItems.Count + newItems.Count) > 0)
                        {
                            itemAsRibbonRow.Items.Clear();
                            foreach (RibbonItem item in newItems.Cast<RibbonItem>())
                            {
                                // Kept are children stamped with the row's update version, and
                                // unstamped ones (version 0) whose ID was in the original target.
                                if (item.Revision != null && (item.Revision.UpdateVersion == itemToAdd.Revision.UpdateVersion ||
                                                              (item.Revision.UpdateVersion == 0 && TargetUID_Original.Keys.Contains(item.ElementID))))
                                {
                                    itemAsRibbonRow.Items.Add(item);
                                }
                            }
                            // In the main area the row goes ahead of the first panel break; in the
                            // slide-out it is appended.
                            RibbonPanelBreak existingBreak = RibbonHelper.FindElement<RibbonPanelBreak>(targetSubItems).FirstOrDefault();
                            if (existingBreak != null && isInSlideOut == false)
                            {
                                targetSubItems.Insert(targetSubItems.IndexOf(existingBreak), itemToAdd);
                            }
                            else
                            {
                                targetSubItems.Add(itemToAdd);
                            }
                            Logger.Log(3, string.Format("CUI Merge - RibbonRow {0} added.", itemToAdd.ElementID));
                        }
                        else
                        {
                            // An empty row that existed before the merge is kept, emptied, so its
                            // ID stays in the target.
                            if (TargetUID_Original.Keys.Contains(itemToAdd.ElementID))
                            {
                                itemAsRibbonRow.Items.Clear();
                                targetSubItems.Add(itemAsRibbonRow);
                            }
                            else
                            {
                                Logger.Log(3, string.Format("CUI Merge - RibbonRow {0} skipped. No qualified children to add.", itemToAdd.ElementID));
                            }
                        }
                    }
                }
                // Stamped with its own UpdateVersion, not the run's updateVersion.
                UpdateRevision(itemToAdd, itemToAdd.Revision.UpdateVersion, updateSource);
            }
            else
            {
                // && binds tighter than ||, so the control is added when it is a slide-out child
                // of a row, or a child of a row that itself sits in a sub-panel; other placements
                // are logged and skipped.
                if (isInSlideOut && itemToAdd.Parent is RibbonRow || 
                    itemToAdd.Parent is RibbonRow && itemToAdd.Parent.Parent !=null && itemToAdd.Parent.Parent is AbstractRibbonSubPanel)
                {
                    targetSubItems.Add(itemToAdd);
                }
                else
                {
                    Logger.Log(3, string.Format("CUI Merge - {0} must be delivered as part of a RibbonRowPanel or RibbonFoldPanel.", itemToAdd.ElementID));
                }
            }
        }
        /// <summary>
        /// Finds where to attach a delivered control whose source parent has no ID match in the
        /// target. If the siblings already in the target share one target parent, that parent is
        /// returned. If they disagree or none is there, the source ancestors are climbed until one
        /// has a target match, and the collected chain is cloned, emptied and appended below that
        /// match, outermost first. Returns the innermost clone, or null when no ancestor matches.
        /// </summary>
        private RibbonItem AddRibbonParent(RibbonItemsCollectionBase<RibbonItem> sourceSubItems, RibbonItem itemToAdd)
        {
            RibbonItem parent = null;
            foreach (var item in sourceSubItems)
            {
                // Each source sibling, the item itself included, is looked up in the target by ID.
                CustomizationElement existing = RibbonHelper.FindElement(CUITarget, (item as RibbonItem).ElementID);
                if (existing != null)
                {
                    // Each sibling's target parent is compared with the one found before; one
                    // mismatch ends the sibling search.
                    if (parent != null && parent != existing.Parent)
                    {
                        parent = null;
                        Logger.Log(2, "Sibling controls not in the same place, unable to determine parent.");
                        break;
                    }
                    parent = existing.Parent as RibbonItem;
                }
            }
            if (parent == null)
            {
                List<RibbonItem> updateParents = new List<RibbonItem>();

                RibbonItem targetParent = null;
                RibbonItem nextParent = itemToAdd.Parent as RibbonItem;

                // The first entry in the list is the direct source parent; the walk stops at the
                // first element whose ID is found in the target, or at the top of the tree.
                do
                {
                    updateParents.Add(nextParent);
                    targetParent = RibbonHelper.FindElement(CUITarget, nextParent.ElementID) as RibbonItem;
                    nextParent = nextParent.Parent as RibbonItem;
                }
                while (targetParent == null && nextParent != null);

                if (targetParent != null)
                {
                    updateParents.Reverse();

                    foreach (RibbonItem updateParent in updateParents)
                    {
                        // Each clone is emptied so that only controls placed later end up inside
                        // it.
                        var newParent = updateParent.Clone();
                        PropertyInfo newItemProperty = newParent.GetType().GetProperty("Items");
                        RibbonItemCollection newItems = newItemProperty.GetValue(newParent) as RibbonItemCollection;
                        //clear new Items Collection
                        newItems.Clear();

                        PropertyInfo targetItemProperty = targetParent.GetType().GetProperty("Items");
                        RibbonItemCollection targetItems = targetItemProperty.GetValue(targetParent) as RibbonItemCollection;
                        //insert newParent into target item as child of targetParent
                        targetItems.Add(newParent);

                        //walk down the tree
                        targetParent = newParent;
                    }
                    //return the innermost new parent
                    return targetParent;
                }
                Logger.Log(2, "Unable to locate common ancestor.");
                return null;
            }
            else
            {
                return parent;
            }
        }
        /// <summary>
        /// Merges a tab source or tab selector, recursing into its children. An element with no
        /// Items is overwritten from the source when it belongs to the target section. Otherwise
        /// each child stamped with this update is cloned and added when its ID is missing from the
        /// target collection, or merged recursively and then copied over when present. The parent
        /// is re-stamped after its children.
        /// </summary>
        private void AddOrUpdateRibbonOtherSources(RibbonItem itemToAdd, RibbonItem existingItem, int updateVersion, string updateSource)
        {
            PropertyInfo ItemProperty = itemToAdd.GetType().GetProperty("Items");
            if (ItemProperty == null)
            {
                if (existingItem.CustomizationSection == CUITarget)
                {
                    IdConstantCopy(itemToAdd, existingItem);
                    UpdateRevision(existingItem, updateVersion, updateSource);
                    Logger.Log(3, string.Format("CUI Merge - RibbonItem {0} updated", existingItem.ElementID));
                }                
            }
            else
            {
                CustomizationCollection newItems = ItemProperty.GetValue(itemToAdd) as CustomizationCollection;
                CustomizationCollection existingItems = ItemProperty.GetValue(existingItem) as CustomizationCollection;
                // Add is found by reflection because the collection is only known as
                // CustomizationCollection.
                MethodInfo addMethod = existingItems.GetType().GetMethod("Add");
                foreach (RibbonItem updateItem in newItems.Cast<RibbonItem>().Where(x => x.Revision!=null && x.Revision.UpdateVersion == updateVersion))
                {
                    // Target children are matched to delivered ones by ElementID.
                    RibbonItem existingSubItem = existingItems.Cast<RibbonItem>().FirstOrDefault(x => x.ElementID.Equals(updateItem.ElementID));
                    if (existingSubItem == null)
                    {
                        RibbonItem clone = updateItem.Clone();
                        if (addMethod != null)
                        {
                            addMethod.Invoke(existingItems, new object[] { clone });
                        }
                        IdConstantCopy(updateItem, clone);
                        UpdateRevision(clone, updateVersion, updateSource);
                        Logger.Log(3, string.Format("CUI Merge - RibbonItem {0} added", clone.ElementID));
                    }
                    else
                    {
                        // The child's own children are merged before the child's properties are
                        // copied over.
                        AddOrUpdateRibbonOtherSources(updateItem, existingSubItem, updateVersion, updateSource);
                        IdConstantCopy(updateItem, existingSubItem);
                        Logger.Log(3, string.Format("CUI Merge - RibbonItem {0} updated", existingItem.ElementID));
                    }
                }
                UpdateRevision(existingItem, updateVersion, updateSource);
            }
        }
        internal static bool IsRibbonSourceType(CustomizationElement elem)
        {
            // True for the three element kinds that live in the ribbon root collections and are
            // merged as units.
            return ((elem is RibbonPanelSource) ||
                    (elem is RibbonTabSource) ||
                    (elem is RibbonTabSelector)
                    );
        }
        /// <summary>
        /// Gives tgt src's content and identity while keeping the target's user-edited strings:
        /// when tgt's UserVersion is positive, its non-null string properties are restored after
        /// the copy, and XlateString UIDs come from src. Order matters: the strings and the user
        /// flag are captured before CopyFrom and before the re-stamp, because UpdateRevision resets
        /// UserVersion to 0.
        /// </summary>
        static void IdConstantCopy(RibbonItem src, RibbonItem tgt, bool recurseSubItems = false)
        {
            // The target's children are removed first; callers that need them save and restore
            // them around this call.
            PropertyInfo tgtItemsProperty = tgt.GetType().GetProperty("Items");
            if (tgtItemsProperty != null)
            {
                RibbonItemCollection tgtItems = tgtItemsProperty.GetValue(tgt) as RibbonItemCollection;
                tgtItems.Clear();
            }
            PropertyInfo[] properties = tgt.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            Dictionary<PropertyInfo, string> stringprops = new Dictionary<PropertyInfo, string>();

            foreach(var prop in properties.Where(x => x.PropertyType == typeof(System.String)))
            {
                string valueToSave = prop.GetValue(tgt) as string;
                if (valueToSave != null)
                {
                    stringprops.Add(prop, valueToSave);
                }
            }
            // A target without a revision first gets the source's update stamp and version
            // numbers, so the UserVersion check below has a revision to read.
            if (tgt.Revision == null && src.Revision != null)
            {
                UpdateRevision(tgt, src.Revision.UpdateVersion, src.Revision.UpdateSource);
                tgt.Revision.SerializedMajorVersion = src.Revision.MajorVersion;
                tgt.Revision.SerializedMinorVersion = src.Revision.MinorVersion;
            }
            bool keepUserStrings = tgt.Revision!=null && tgt.Revision.UserVersion > 0;

            tgt.CopyFrom(src);
            foreach (var prop in properties.Where(x=> x.PropertyType== typeof(Autodesk.AutoCAD.Customization.XlateString)))
            {
                XlateString value = prop.GetValue(src) as XlateString;
                if (value != null)
                {
                    XlateString valueToChange = prop.GetValue(tgt) as XlateString;
                    // Only the UID inside each XlateString is taken from the source, and only when
                    // the source value and its UID are non-null.
                    if (value.UID != null)
                    {
                        valueToChange.UID = value.UID;
                    }
                }
            }
            if (keepUserStrings)
            {
                foreach (var prop in properties.Where(x => x.PropertyType == typeof(string)))
                {
                    if (stringprops.ContainsKey(prop) && prop.SetMethod != null)
                    {
                        prop.SetValue(tgt, stringprops[prop]);
                    }
                }
            }

            // ElementID is set after the copy, so the target is matched to the delivered element
            // by ID in later runs.
            tgt.ElementID = src.ElementID;
            // Re-stamps with the source's update version and source when it has one, which also
            // clears UserVersion.
            if (src.Revision != null && src.Revision.UpdateVersion > 0)
            {
                UpdateRevision(tgt, src.Revision.UpdateVersion, src.Revision.UpdateSource);
            }

            // Children are paired by index, so the recursion expects tgt's children after CopyFrom
            // to line up with src's, as with a fresh clone.
            if (recurseSubItems && tgtItemsProperty != null)
            {
                RibbonItemCollection srcItems = tgtItemsProperty.GetValue(src) as RibbonItemCollection;
                RibbonItemCollection tgtItems = tgtItemsProperty.GetValue(tgt) as RibbonItemCollection;
                if (srcItems != null && tgtItems != null)
                {
                    for(int i=0;i< srcItems.Count;i++)
                    {
                        IdConstantCopy(srcItems[i], tgtItems[i], recurseSubItems);
                    }
                }
            }
        }
        /// <summary>
        /// Marks an item as delivered by an update: user version 0 plus the given update version
        /// and source, which the other methods read to recognise delivered elements.
        /// </summary>
        static void UpdateRevision(RibbonItem item, int updateVersion, string updateSource)
        {
            item.SetRevision();
            item.Revision.SerializedUserVersion = 0;
            item.Revision.SerializedUpdateVersion = updateVersion;
            item.Revision.SerializedUpdateSource = updateSource;
        }
        /// <summary>
        /// When the original target element was edited by the user (UserVersion above 0), its
        /// writable string properties and non-null XlateStrings are copied onto the delivered item,
        /// which is then flagged with UserVersion 1 so it still counts as user-edited. The
        /// original's children are cleared first. The delivered item is returned whether or not
        /// anything was copied.
        /// </summary>
        static RibbonItem PreserveUserChanges(RibbonItem origItem, RibbonItem itemToAdd)
        {
            if (origItem.Revision != null && origItem.Revision.UserVersion > 0)
            {
                PropertyInfo origItemsProperty = origItem.GetType().GetProperty("Items");
                if (origItemsProperty != null)
                {
                    RibbonItemCollection origItems = origItemsProperty.GetValue(origItem) as RibbonItemCollection;
                    origItems.Clear();
                }

                // Properties come from the original's type and include non-public ones; only
                // writable ones are assigned.
                PropertyInfo[] properties = origItem.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                foreach (var prop in properties.Where(x => x.PropertyType == typeof(System.String)))
                {
                    if (prop.CanWrite)
                    {
                        prop.SetValue(itemToAdd, prop.GetValue(origItem));
                    }
                }
                foreach (var prop in properties.Where(x => x.PropertyType == typeof(Autodesk.AutoCAD.Customization.XlateString)))
                {
                    XlateString value = prop.GetValue(origItem) as XlateString;
                    if (value != null && prop.CanWrite)
                    {
                        prop.SetValue(itemToAdd, value);
                    }
                }
                itemToAdd.Revision.SerializedUserVersion = 1;
            }
            return (itemToAdd);
        }
        /// <summary>
        /// Returns true when a and b differ; the same instance, a null argument or different
        /// runtime types count as no difference. Parent and CustomizationSection are skipped.
        /// Collections are compared by count and then item by item recursively, and other values
        /// with Equals, so reference types without value equality differ unless they are the same
        /// object.
        /// </summary>
        static bool Compare(RibbonItem a, RibbonItem b)
        {
            if (a != b && a != null && b != null && a.GetType() == b.GetType())
            {
                PropertyInfo[] properties = a.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);

                foreach (PropertyInfo fieldInfo in properties)
                {
                    if (!fieldInfo.Name.Equals("Parent") && !fieldInfo.Name.Equals("CustomizationSection"))
                    {
                        var firstValue = fieldInfo.GetValue(a);
                        var secondValue = fieldInfo.GetValue(b);

                        // One null and one non-null value is a difference; two nulls are not.
                        if (firstValue != null || secondValue != null)
                        {
                            if (firstValue != null && secondValue != null)
                            {
                                if (firstValue is CustomizationCollection)
                                {
                                    CustomizationCollection firstAsCust = firstValue as CustomizationCollection;
                                    CustomizationCollection secondAsCust = secondValue as CustomizationCollection;

                                    // A difference in size is reported without looking at the
                                    // items.
                                    if (firstAsCust.Count != secondAsCust.Count)
                                    {
                                        return (true);
                                    }
                                    for (int i = 0; i < firstAsCust.Count; i++)
                                    {
                                        if (Compare(firstAsCust[i] as RibbonItem, secondAsCust[i] as RibbonItem))
                                        {
                                            return (true);
                                        }
                                    }
                                }
                                else if (!firstValue.Equals(secondValue))
                                {
                                    return (true);
                                }
                            }
                            else
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Compares the IDs of the two flattened trees. Different counts are a difference; with
        /// equal counts only IDs present on one side matter, so [A, B, C] against [A, B, D]
        /// differs, while [A, A, B] against [A, B, B] does not, because Except works on distinct
        /// values.
        /// </summary>
        static bool CheckForElementDifferences(RibbonItem src, RibbonItem tgt)
        {
            var SrcElements = RibbonHelper.Flatten(src).Select(x => x.ElementID);
            var TgtElements = RibbonHelper.Flatten(tgt).Select(x => x.ElementID);
            if (TgtElements.Count() == SrcElements.Count())
            {
                if (TgtElements.Except(SrcElements).Count() > 0 ||
                    SrcElements.Except(TgtElements).Count() > 0)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return true;
            }
        }
        /// <summary>
        /// True when the item sits after the first panel break of its panel. The item is walked up
        /// to the ancestor that is a direct child of the panel, and the two indexes are compared.
        /// Example: panel items [RowA, Break, RowB]; a button inside RowB climbs to RowB at index
        /// 2, after the break at index 1, so it is in the slide-out. A panel with no break has no
        /// slide-out.
        /// </summary>
        static bool IsInSlideOut(RibbonItem a)
        {
            RibbonPanelSource panel = (a is RibbonPanelSource ? a : RibbonHelper.FindParent<RibbonPanelSource>(a)) as RibbonPanelSource;
            RibbonPanelBreak sep = RibbonHelper.FindElement<RibbonPanelBreak>(panel.Items).FirstOrDefault();
            if (sep == null)
                return false;

            RibbonItem current = a;
            do
            {
                if (panel.Items[current.ElementID] != null)
                    break;

                current = current.Parent as RibbonItem;
            } while (current != null);

            return panel.Items.IndexOf(current) > panel.Items.IndexOf(sep);
        }
        static bool HasOldElements(RibbonItem a)
        {
            // True when any direct child has a lower revision than a under the revision comparison
            // operator; items without an Items property return false.
            PropertyInfo itemProperty = a.GetType().GetProperty("Items");
            if (itemProperty != null)
            {
                RibbonItemCollection items = itemProperty.GetValue(a) as RibbonItemCollection;
                foreach (RibbonItem item in items.Cast<RibbonItem>())
                {
                    if (item.Revision < a.Revision)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Inserts a into targetCollection next to the positions of its source neighbours, looked
        /// up by ID. With both neighbours found it goes right after the previous one; with the
        /// previous one missing it goes first; with only the next one missing it goes last.
        /// Example: source [A, X, B] and target [A, C, B] give start 0 and end 2, so X is inserted
        /// at 1, giving [A, X, C, B].
        /// </summary>
        static void AddOrInsertElement(RibbonItem a, RibbonItemCollection sourceCollection, RibbonItemCollection targetCollection)
        {
            var frameIDs = GetFramingElementIDs(a, sourceCollection);
            if (frameIDs == null)
            {
                targetCollection.Add(a);
            }
            else
            {
                int startIdx = frameIDs[0] == null ? -1 : targetCollection.IndexOf(frameIDs[0]);
                int endIdx = frameIDs[1] == null ? -1 : targetCollection.IndexOf(frameIDs[1]);
                if (startIdx >= 0 && endIdx >= 0)
                {
                    targetCollection.Insert(startIdx + 1, a);
                }
                else
                if (startIdx < 0)
                {
                    targetCollection.Insert(0, a);
                }
                else
                if (endIdx < 0)
                {
                    targetCollection.Add(a);
                }
            }
        }        
        /// <summary>
        /// Returns the IDs of the siblings before and after a in sourceCollection, with null at
        /// either end. Example: in [A, B, C], B gives [A, C] and A gives [null, B]. When a's ID is
        /// not found the index is -1, so the previous ID is null and the next is the first
        /// element's.
        /// </summary>
        static string[] GetFramingElementIDs<T>(RibbonItem a, RibbonItemsCollectionBase<T> sourceCollection) where T : RibbonItem
        {
            int idx = sourceCollection.IndexOf(a.ElementID);
            string prev = null;
            string next = null;

            if (idx > 0)
            {
                prev = sourceCollection[idx - 1].ElementID;
            }

            if (idx < sourceCollection.Count - 1)
            {
                next = sourceCollection[idx + 1].ElementID;
            }
            return (new string[] { prev, next });
        }
        /// <summary>
        /// Reports one CIP waypoint with the panel ID and its state as attributes, using names
        /// resolved from macro strings; callers check IsOperational and swallow any exception
        /// around it.
        /// </summary>
        static void CIPLogPanelState(string name, string state)
        {
            Dictionary<string, string> attributes = new Dictionary<string, string>();
            attributes.Add(CipUtils.Instance().getMacroString("ACCIP_ATTRIBUTE_SEAMLESS_DELIVERY_TARGETPANEL_NAME"), name);
            attributes.Add(CipUtils.Instance().getMacroString("ACCIP_ATTRIBUTE_SEAMLESS_DELIVERY_TARGETPANEL_STATE"), state);
            CipUtils.Instance().WaypointReachedWithAttributes(
                CipUtils.Instance().getMacroString("ACCIP_WAYPOINT_SEAMLESS_DELIVERY"),
                CipUtils.Instance().getMacroString("ACCIP_STATE_SEAMLESS_DELIVERY_TARGETPANEL"),
                attributes);
        }
    }
}
