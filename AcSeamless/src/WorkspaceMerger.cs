using System;
using Autodesk.AutoCAD.Customization;

namespace Autodesk.AutoCAD.AcSeamless
{
	/// <summary>
	/// OK is 0, and the others follow in declaration order.
	/// </summary>
	public enum CUIXMergeResult
	{
		OK = 0,		// Loaded OK
		SKIPPED,	// Skipped loading
		ERROR		// An error occurred
	}

	// Merges ribbon changes defined in a CUIX target file with an alternate user interface.
	// This class assumes the changes are only under the Workspace ribbon root structure.
	class WorkspaceMerger
	{
		// source CUIX reference from the update
		private CustomizationSection CUISource;

		// target CUIX reference from user
		private CustomizationSection CUITarget;

		public WorkspaceMerger()
		{
		}

		/// <summary>
		/// Entry point for the merging operation
		/// </summary>
		/// <param name="srcFile">CUIX source file</param>
		/// <param name="dstFile">CUIX target file</param>
		/// <param name="updateVersion">Update version stamp</param>
		/// <returns></returns>
		public CUIXMergeResult MergeCUIX(string srcFile, string dstFile, Int32 updateVersion)
		{
			try
			{
				CUISource = new CustomizationSection(srcFile);
				CUITarget = new CustomizationSection(dstFile);
				if (CUISource == null || CUITarget == null)
					return CUIXMergeResult.SKIPPED;

				// merge the ws ribbon changes
				bool wsmerge = MergeWorkspaceRibbonRoot(updateVersion);

				// Make sure the merge was successful before we save
				if (wsmerge)
				{
					bool wsSaved = CUITarget.Save();
					return (wsSaved) ? CUIXMergeResult.OK : CUIXMergeResult.ERROR;
				}
				else
					return CUIXMergeResult.ERROR;
			}
			catch (Exception e)
			{
				// log exception and continue
				Logger.Log(1,e.Message);
				return CUIXMergeResult.ERROR;
			}
		}

		/// <summary>
		/// Only import/update elements from the Workspaces node, as that is where our ribbon information sits.
		/// </summary>
		private bool MergeWorkspaceRibbonRoot(Int32 updateVersion)
		{
			bool wsMerge = true;

			if (CUISource.Workspaces != null)
			{
				foreach (Workspace w in CUISource.Workspaces)
				{
					if (w.Revision.UpdateVersion == updateVersion)
					{
						Workspace targetWorkspace = CUITarget.getWorkspace(w.Name);
						if (targetWorkspace != null)
						{
							// merge the workspace into the current ribbon
							wsMerge &= MergeWorkspace(w, targetWorkspace, updateVersion);
						}
						else
							Logger.Log(2,string.Format("WS Merge - Workspace {0} not found in target.", w.Name));
					}
				}
			}

			return wsMerge;
		}

		/// <summary>
		/// Workspaces must exist before we can import panels into them
		/// </summary>
		/// <param name="source"></param>
		/// <param name="target"></param>
		/// <param name="updateVersion"></param>
		/// <returns></returns>
		private bool MergeWorkspace(Workspace source, Workspace target, Int32 updateVersion)
		{
			if (source.WorkspaceRibbonRoot != null && source.WorkspaceRibbonRoot.WorkspaceTabs != null)
			{
				foreach (WSRibbonTabSourceReference tab in source.WorkspaceRibbonRoot.WorkspaceTabs)
				{
					// tabs need to match the update version
					if (tab.Revision != null &&
						tab.Revision.UpdateVersion == updateVersion)
					{

						// for each tab, do a sub element match up
						if (tab.Panels != null)
						{
							WSRibbonTabSourceReference targetTabReference = null;

							// check if the tab even exists in the incoming CUIX, and exists in the target CUIX
							if (CUISource.UIDTable.Contains(tab.TabId) && CUITarget.UIDTable.Contains(tab.TabId))
							{
								foreach (WSRibbonTabSourceReference tabRef in target.WorkspaceRibbonRoot.WorkspaceTabs)
								{
									if (tab.TabId.Equals(tabRef.TabId))
									{
										// found the tab we were looking for
										targetTabReference = tabRef;
										break;
									}
								}
							}
							
							// if this tab does not exist in this workspace, we need to create it
							if (targetTabReference == null)
							{
								// The new reference joins the target workspace; CopyFrom brings the
								// source tab's panels, which are dropped so that the loop below adds
								// this update's panels once and bumps their parents.
								targetTabReference = new WSRibbonTabSourceReference(target.WorkspaceRibbonRoot);
								targetTabReference.CopyFrom(tab);
								targetTabReference.Panels.Clear();
								target.WorkspaceRibbonRoot.WorkspaceTabs.Add(targetTabReference);
								targetTabReference.ElementID = tab.ElementID;
								// The tab stays hidden because the user never chose to show it.
								targetTabReference.Show = false;		// we dont want it to show, likely end user didnt choose for it to be shown
							}

							// For each Panel reference add it into the target tab if it doesn't exist
							foreach (WSRibbonPanelSourceReference panelRef in tab.Panels)
							{
								if (panelRef.Revision != null && panelRef.Revision.UpdateVersion == updateVersion)
								{
									// Validate that the Panel being imported is a well-known item, that exists in our
									// target cui database. If this panel does not exist, then skip it for now and import when its valid.
									if (CUISource.UIDTable.Contains(panelRef.PanelId) && CUITarget.UIDTable.Contains(panelRef.PanelId))
									{
										// Make a copy of this panel ref, and add it to the equivalent tab in the target reference
										WSRibbonPanelSourceReference newPanelRef = panelRef.Clone();
										// Re-checks the UID before keeping the source ElementID,
										// so an ID already in the target is not reused.
										if (CUITarget.UIDTable.Contains(panelRef.ElementID))
											Logger.Log(2, string.Format("WS Merge - Panel ID {0} already exists!", panelRef.ElementID));

										targetTabReference.Panels.Add(newPanelRef);

										// If the Panel does not exist in the destination CUIX yet, then
										// create it with the same Uid as our Panel
										if (!CUITarget.UIDTable.Contains(panelRef.ElementID))
											newPanelRef.ElementID = panelRef.ElementID;

										Logger.Log(2,string.Format("WS Merge - Panel {0} added to {1}.",panelRef.PanelId,tab.ElementID));

										// VERY IMPORTANT: We need to bump up the parent update version to make certain this panel shows up
										UpdateParentRevision(newPanelRef, updateVersion);
									}
									else
									{
										Logger.Log(2,string.Format("WS Merge - Panel ID {0} not found.",panelRef.PanelId));
									}
								}
							}
						}
					}
				}
			}

			return true;
		}

		/// <summary>
		/// When we introduce a new element into the CUI, we need to bump up the update version so customization.Read
		/// processes the update.
		/// </summary>
		/// <param name="elem"></param>
		/// <param name="updateVersion"></param>
		private void UpdateParentRevision(CustomizationElement elem, Int32 updateVersion)
		{
			// Recursion stops at a null parent or at a parent that is not a CustomizationElement.
			if (elem != null)
			{
				elem.Revision.SerializedUpdateVersion = updateVersion;
				UpdateParentRevision(elem.Parent as CustomizationElement, updateVersion);
			}
		}
	}
}
