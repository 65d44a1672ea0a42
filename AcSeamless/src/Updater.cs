/*
 * Applies or rolls back per-product tasks by comparing the task file in the global update folder
 * with the user's copy under the roamable root folder. Run() calls the per-state Run for the base
 * product's state and, outside plain AutoCAD, for the current product's state when it differs,
 * each with its own .task file name. When the previous version is not newer, global tasks missing
 * locally are run and recorded. When it is newer, local tasks stamped with that version are
 * removed and CUIUnmerger.UnmergeCUIX is called.
 */
using Autodesk.AutoCAD.AcSeamless.NativeMethods;
using Autodesk.AutoCAD.DatabaseServices;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.AutoCAD.AcSeamless
{
    class Updater
    {
        public Updater()
        {
        }

        public void Run(Updates.PerProductUpdateState state, string taskFileName)
        {
            var prevVer = state.UpdatesPrevRevValue.Value;
            var currVer = state.UpdatesCurrRevValue.Value;
            Logger.Log(Logger.LOGLEVEL.LOGINFO, $"\n[Updater] Using task file {taskFileName}, prev ver {prevVer.ToString()}, curr ver {currVer.ToString()}");
            string localFilePath = Path.Combine(HostApplicationServices.Current.RoamableRootFolder, taskFileName);
            // Read before the branch because both paths use it; the code treats a null result or
            // empty task array as no local tasks.
            var localTasks = SeamlessTasks.Parse(localFilePath);
            // Equal versions take this path too, so a run with no version change still picks up
            // global tasks the user doesn't have.
            if (prevVer <= currVer)
            {
                var globalFileName = Path.Combine(Utils.GetGlobalUpdatePath(), taskFileName);
                var globalTasks = SeamlessTasks.Parse(globalFileName);
                bool tasksAreDifferent = false;
                // Example: a global file with 3 tasks and no local file makes the tasks differ, so
                // the diff is run and the global file copied; with no usable global file only the
                // first-run flag is set.
                if (globalTasks == null || globalTasks.Tasks == null || globalTasks.Tasks.Length == 0)
                {
                    tasksAreDifferent = false; // isn't a local update, but a explicit local task.
                    Logger.Log(Logger.LOGLEVEL.LOGWARNING, $"Bad or missing global task file ({globalFileName})");
                } else if (localTasks == null || localTasks.Tasks == null || localTasks.Tasks.Length == 0)
                {
                    tasksAreDifferent = true; // copy over
                }
                else
                {
                    // Compare returning false means the two task sets differ.
                    tasksAreDifferent = SeamlessTasks.Compare(globalTasks, localTasks) == false;
                }

                var allTasksSucceeded = true;
                if (tasksAreDifferent)
                {
                    // Only the tasks GetDiff returns are run and recorded.
                    var globalTasksList = SeamlessTasks.GetDiff(globalTasks, localTasks);
                    Logger.Log(Logger.LOGLEVEL.LOGWARNING, $"Task Count: {globalTasksList.Tasks.Count()}");

                    // With DoMerge false no task runs and allTasksSucceeded stays true, so the
                    // diff is still recorded locally as done.
                    if(state.DoMerge)
                    {
                        foreach (var task in globalTasksList.Tasks)
                        {
                            // The &= still runs every task after a failure; one failure keeps the
                            // whole diff out of the local file.
                            allTasksSucceeded &= task.Run(taskFileName);
                        }
                    }

                    if (allTasksSucceeded)
                    { // only do as many as successful
                        try
                        {
                            // if there's a existing file, append and re-write
                            // otherwise just copy
                            if (System.IO.File.Exists(localFilePath))
                            {
                                // Resets attributes such as read-only so the rewrite can overwrite
                                // the file.
                                System.IO.File.SetAttributes(localFilePath, System.IO.FileAttributes.Normal);
                                // A file that exists but is empty or unparseable records no tasks,
                                // so it is rewritten with the new ones.
                                localTasks = localTasks ?? new SeamlessTasks { Tasks = new SeamlessTask[0] };
                                var newTasks = new List<SeamlessTask>(localTasks.Tasks);
                                newTasks.AddRange(globalTasksList.Tasks);
                                localTasks.Tasks = newTasks.ToArray();
                                SeamlessTasks.Write(localTasks, localFilePath);
                                Logger.Log(Logger.LOGLEVEL.LOGWARNING, $"Added {globalTasksList.Tasks.Length} tasks to {localFilePath}");
                            }
                            else
                            {
                                // With no local file, the global file is copied whole, overwriting
                                // set true.
                                System.IO.File.Copy(globalFileName, localFilePath, true);
                                Logger.Log(Logger.LOGLEVEL.LOGWARNING, $"Copied {globalFileName} -> {localFilePath}");
                            }
                        }
                        catch (Exception x)
                        {
                            // Exceptions from the rewrite or copy are logged here and not
                            // rethrown.
                            Logger.LogAndAssert(Logger.LOGLEVEL.LOGWARNING, $"Failed to copy local task file: " + x.ToString());
                        }
                    }
                }
                else
                {
                    Logger.Log(Logger.LOGLEVEL.LOGWARNING, "No Updates or Updates already applied for user.");
                }
                // Set after the merge branch whatever its outcome.
                if (!Updates.CurrentUserFirstRunDone)
                {
                    Updates.CurrentUserFirstRunDone = true;
                }
            }
            else if (currVer < prevVer)
            {
                // Example: prevVer 5, currVer 4 removes every local task with UpdateVersion 5; if
                // none remain the file is deleted, otherwise it is rewritten.
                if(localTasks != null && localTasks.Tasks != null)
                {
                    var newTasks = new List<SeamlessTask>(localTasks.Tasks);
                    var count = newTasks.RemoveAll(x => x.UpdateVersion == prevVer);
                    if (newTasks.Count == 0)
                    {
                        // removing a task file
                        if (System.IO.File.Exists(localFilePath))
                        {
                            System.IO.File.SetAttributes(localFilePath, System.IO.FileAttributes.Normal);
                        }
                        // File.Delete does nothing for a missing file, so it runs outside the
                        // Exists check.
                        System.IO.File.Delete(localFilePath);
                        Logger.Log(Logger.LOGLEVEL.LOGWARNING, $"Deleted {localFilePath} due to no task count");
                    }
                    else
                    {
                        // remove some tasks
                        localTasks.Tasks = newTasks.ToArray();
                        SeamlessTasks.Write(localTasks, localFilePath);
                        Logger.Log(Logger.LOGLEVEL.LOGWARNING, $"Removed {count} tasks from {localFilePath}");
                    }
                }
                // Called even when no local task file could be read.
                CUIUnmerger.UnmergeCUIX(state, taskFileName);
            }
        }
 
        public void Run()
        {
            if(Updates.BaseProductUpdateState.HasValue)
            {
                // The base product's tasks use the root product name plus .task.
                Run(Updates.BaseProductUpdateState.Value, Utils.GetRootProductName() + ".task");
            }
            if(!Utils.IsVanillaAutoCAD())
            {
                if (Updates.CurrentProductUpdateState.HasValue)
                {
                    //check if they are different; a missing base state differs too
                    var baseVal = Updates.BaseProductUpdateState;
                    if(!baseVal.Equals(Updates.CurrentProductUpdateState.Value))
                    {
                        // Uses the lowercased product name, or acad when the name is null, as the
                        // task file name.
                        Run(Updates.CurrentProductUpdateState.Value, (UserData.GetProductName()?.ToLower() ?? "acad") + ".task");
                    }
                }
            }
        }
    }
}
