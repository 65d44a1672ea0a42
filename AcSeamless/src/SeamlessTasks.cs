using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using System.IO;
using System.Collections.Specialized;
using Autodesk.AutoCAD.CustomMigrator;
using System.Xml.Serialization;
using System.Diagnostics;

namespace Autodesk.AutoCAD.AcSeamless
{
    /// <summary>
    /// Seamless update steps
    /// </summary>
    [Serializable()]
    public class SeamlessTasks
    {
        /// <summary>
        /// An array of steps derived from SeamlessTask
        /// </summary>
        [XmlElement(ElementName = "SeamlessTask")]
        public SeamlessTask[] Tasks { get; set; }

        /// <summary>
        /// Parses an update task XML file
        ///
        /// Internally way of deserializing is very fragile once XML schema/class change
        /// unless we implement IXmlSerializable for SeamlessTasks and every subclasses.
        /// </summary>
        /// <param name="filePath">Path to Update Task XML file</param>
        /// <returns>Update task XML deserialized instance. Returns null if file not found or file is invalid.</returns>
        /// <exception cref="System.UnauthorizedAccessException">Thrown if unable to obtain permission to read the file.</exception>
        public static SeamlessTasks Parse(string filePath)
        {
            if (File.Exists(filePath))
            {
                try
                {
                    using (FileStream fs = File.OpenRead(filePath))
                    {
                        XmlSerializer serializer = new XmlSerializer(typeof(SeamlessTasks));
                        object data = serializer.Deserialize(fs);
                        var task = data as SeamlessTasks;

                        // A root element with no SeamlessTask children gives an empty task list.
                        task.Tasks = task.Tasks ?? new SeamlessTask[0];
                        foreach (var item in task.Tasks)
                        {
                            // TaskFileName is XmlIgnore, so it is rebuilt from the file name on
                            // every parse, e.g. "acad.task" gives "acad".
                            item.TaskFileName = Path.GetFileNameWithoutExtension(filePath);
                        }
                        return task;
                    }
                }
                catch (InvalidOperationException)
                {
                    // Could happen if task file is updated and local user file is not updated yet.
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// Write an update task XML
        /// </summary>
        /// <param name="tasks">Update tasks to be serialized</param>
        /// <param name="filePath">File path</param>
        /// <returns>true if succeeded</returns>
        public static bool Write(SeamlessTasks tasks, string filePath)
        {
            // Deleting first matters because OpenWrite does not truncate, and a shorter document
            // would keep the old tail.
            if (File.Exists(filePath))
                File.Delete(filePath);

            try
            {
                using (FileStream fs = File.OpenWrite(filePath))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(SeamlessTasks));
                    serializer.Serialize(fs, tasks);
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Compares two SeamlessTasks instances
        /// </summary>
        /// <param name="a">First seamless task object to compare</param>
        /// <param name="b">Second seamless task object to compare</param>
        /// <returns>True if two instances are identical</returns>
        public static bool Compare(SeamlessTasks a, SeamlessTasks b)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(SeamlessTasks));

            using (MemoryStream msa = new MemoryStream())
            using (MemoryStream msb = new MemoryStream())
            {
                // Equality is byte equality of the serialized XML, so property order and
                // formatting count, not only values.
                serializer.Serialize(msa, a);
                serializer.Serialize(msb, b);
                msa.Position = 0;
                msb.Position = 0;

                return Utils.IsStreamIdentical(msa, msb);
            }
        }

        // Task comparer
        class SeamlessTaskComparer : IEqualityComparer<SeamlessTask>
        {
            public bool Equals(SeamlessTask x, SeamlessTask y)
            {
                // Tasks are matched only by ID; a task whose other fields change but keeps its ID
                // counts as already done.
                return x.ID.Equals(y.ID);
            }

            public int GetHashCode(SeamlessTask obj)
            {
                return obj.ID.GetHashCode();
            }
        }

        /// <summary>
        /// Get Difference
        /// </summary>
        /// <param name="globalT">Global seamless task object</param>
        /// <param name="localT">Local seamless task object</param>
        /// <returns>Different seamless task will be returned. If local xml is not found returns global xml it self.</returns>
        public static SeamlessTasks GetDiff(SeamlessTasks globalT, SeamlessTasks localT)
        {
            // If local file is not found return global file.
            if (localT == null)
                return globalT;

            // If local file is found compare it with global one.
            SeamlessTasks ret = new SeamlessTasks();
            // Keeps global tasks whose IDs are not in the local file, sorted by ID with
            // ordinal-free string order, so IDs should be zero-padded for numeric order.
            ret.Tasks = globalT.Tasks.Except(localT.Tasks, new SeamlessTaskComparer()).OrderBy(x => x.ID).ToArray();

            return ret;
        }
    }

    /// <summary>
    /// Abstract class of seamless tasks
    /// </summary>
    [Serializable()]
    [XmlInclude(typeof(CUIMergeTask))]
    [XmlInclude(typeof(FileMergeTask))]
    public abstract class SeamlessTask : IComparable<SeamlessTask>
    {
        /// <summary>
        /// Comparison function for sorting
        /// </summary>
        /// <param name="b">SeamlessTask object to compare</param>
        /// <returns>A value that indicates the relative order of the objects being compared.</returns>
        public int CompareTo(SeamlessTask b)
        {
            // Orders by ID as a string, e.g. "10" sorts before "9".
            return this.ID.CompareTo(b.ID);
        }

        /// <summary>
        /// Task ID
        /// </summary>
        public string ID
        {
            get;
            set;
        }

        /// <summary>
        /// Depending Task array
        /// </summary>
        public SeamlessTask[] Dependency
        {
            get;
            set;
        }

        [XmlIgnore]
        public string TaskFileName { get; set; } = "";

        /// <summary>
        /// Source File Path. If none specified *.cuix under $ (Support path) will be targeted.
        /// </summary>
        public string SourceFile
        {
            get;
            set;
        }
        /// <summary>
        /// Target File Path. If none specified *.cuix under $ (Support path) will be targeted.
        /// </summary>
        public string TargetFile
        {
            get;
            set;
        }

        /// <summary>
        /// Update Version to tag in CUIX
        /// </summary>
        public int UpdateVersion
        {
            get;
            set;
        }

        /// <summary>
        /// Per-instance lock, so it only serializes backups made through the same task object.
        /// </summary>
        private object lockObj = new object();

        /// <summary>
        /// Backup original file before it is changed.
        /// </summary>
        /// <param name="filePath">File path</param>
        protected void BackupFile(String filePath)
        {
            lock (lockObj)
            {
                if (File.Exists(filePath))
                {
                    // One backup per update version, e.g. acad.cuix with UpdateVersion 3 becomes
                    // acad_bak3.cuix; an existing backup is never overwritten, so it keeps the
                    // oldest pre-update copy.
                    String bakFile = Path.Combine(Path.GetDirectoryName(filePath), Path.GetFileNameWithoutExtension(filePath) + "_bak" + UpdateVersion + Path.GetExtension(filePath));
                    if (!File.Exists(bakFile))
                        File.Copy(filePath, bakFile, true);
                }
            }
        }

        /// <summary>
        /// This method will be overloaded by subclasses.
        /// </summary>
        /// <param name="settings">Setting parameter from caller.</param>
        /// <returns>true when succeded.</returns>
        public virtual bool Run(Object settings)
        {
            return true;
        }
    }

    /// <summary>
    /// Seamless file merge task. Handles *.pat, *.lin and *.pgp files
    /// </summary>
    [Serializable()]
    [XmlInclude(typeof(LINMergeTask))]
    [XmlInclude(typeof(PGPMergeTask))]
    [XmlInclude(typeof(PATMergeTask))]
    public abstract class FileMergeTask : SeamlessTask
    {
        // Actual merge
        private void RunHelper(FileMigrator migrator, String srcFile, String dstFile)
        {
            // Fixed temp name per extension, so two concurrent merges of the same file type would
            // share it.
            String tempPath = Path.Combine(Path.GetTempPath(), "tmp" + Path.GetExtension(srcFile));
            if (File.Exists(tempPath))
                File.SetAttributes(tempPath, FileAttributes.Normal);

            File.Copy(srcFile, tempPath, true);
            File.SetAttributes(tempPath, FileAttributes.Normal);

            // The migrator writes into the temp copy of the source; the target is only read, then
            // replaced.
            StringCollection migLog = migrator.MigrateFile(dstFile, tempPath);
            foreach (string log in migLog)
            {
                Logger.Log(3, log);
            }

            // Target attributes are saved so a read-only target can be overwritten and then
            // restored as it was.
            FileAttributes fa = File.GetAttributes(dstFile);
            File.SetAttributes(dstFile, FileAttributes.Normal);
            File.Copy(tempPath, dstFile, true);
            File.SetAttributes(dstFile, fa);
            File.Delete(tempPath);
        }

        /// <summary>
        /// Run merge operation for File tasks.
        /// </summary>
        /// <param name="migrator">File Migrator object used for merge</param>
        /// <param name="ext">Extensiong for file merge</param>
        /// <returns>true if succeeded</returns>
        public virtual bool Run(FileMigrator migrator, String ext)
        {
            Logger.Log(1, $"[Seamless] Merging {ext.ToUpper()}...");

            if (String.IsNullOrEmpty(SourceFile) || String.IsNullOrEmpty(TargetFile))
            {
                String rootPath = Path.Combine(Utils.GetUserDataCacheFolder(), Utils.GetLanguageFolder(), "Support");
                // With no explicit paths, every matching file in the cached Support folder is
                // merged into the user Support folder of the same name; the first failure stops
                // the rest.
                foreach (var srcFile in Directory.GetFiles(rootPath, ext))
                {
                    try
                    {
                        Logger.Log(2, "{0}...", srcFile);
                        String fileName = Path.GetFileName(srcFile);
                        String dstFile = Path.Combine(Utils.GetUserSupportFolder(), fileName);

                        RunHelper(migrator, srcFile, dstFile);
                    }
                    catch (System.Exception e)
                    {
                        Logger.Log(1, e.Message);
                        return false;
                    }
                }
            }
            else
            {
                Logger.Log(2, "{0}...", SourceFile);

                try
                {
                    String migSrc = SourceFile;
                    String migDst = TargetFile;
                    // A missing explicit path falls back to the file of the same name in the
                    // cached or user Support folder; if that is also missing the task fails
                    // without logging.
                    if (!File.Exists(SourceFile))
                    {
                        migSrc = Path.Combine(Utils.GetUserDataCacheFolder(), Utils.GetLanguageFolder(), "Support", Path.GetFileName(SourceFile));
                        if (!File.Exists(migSrc))
                            return false;
                    }

                    if (!File.Exists(TargetFile))
                    {
                        migDst = Path.Combine(Utils.GetUserSupportFolder(), Path.GetFileName(TargetFile));
                        if (!File.Exists(migDst))
                            return false;
                    }

                    RunHelper(migrator, migSrc, migDst);
                }
                catch (System.Exception e)
                {
                    Logger.Log(1, e.Message);
                    return false;
                }

            }
            return true;
        }


    }

    /// <summary>
    /// Seamless CUI tasks class.
    /// </summary>
    [Serializable()]
    public class CUIMergeTask : SeamlessTask
    {
        /// <summary>
        /// Wrapper for bucket for backward compatibility
        /// </summary>
        public enum CUIXMergeBehavior
        {
            /// <summary>
            /// Run all update given, will not skip like we did before 19.1, needed for categg
            /// </summary>
            Default,
            /// <summary>
            /// Skips only vertical product updates (civil / landdesktop). Updates that vertical produces itself always run regardless.
            /// </summary>
            ProductNameOnly,
            /// <summary>
            /// Updates only performed if in roaming folder. Can be used in conjunction with the product name rule
            /// </summary>
            ProductRoamableOnly
        }

        /// <summary>
        /// Wrapper for category fix
        /// </summary>
        public enum CUIXMergeTarget
        {
            /// <summary>
            /// Merge all unblocked profiles, the previous code path
            /// </summary>
            Default,
            /// <summary>
            /// Merge only in current profile. Required for categg scenario
            /// </summary>
            CurrentProfileOnly
        }

        private CUIXMergeBehavior mergeBehavior;

        /// <summary>
        /// MergeBehavior gets overloaded by product programming and takes precedent. if not set, serialized version will be used
        /// </summary>
        public CUIXMergeBehavior MergeBehavior
        {
            get
            {
                // A registry value for the current product overrides the serialized setting;
                // without a host, key or parsable value the serialized one is used.
                if (HostApplicationServices.Current != null)
                {
                    String regPath = Updates.CurrentProductUpdateRegistryKey;
                    if (regPath != null)
                    {
                        using (var regKey = Utils.OpenRegistry(regPath, false, false))
                        {
                            if (regKey != null)
                            {
                                // A missing value reads as null, which does not parse, so the
                                // serialized setting is used.
                                var val = regKey.GetValue("CUIXMergeBehavior");
                                CUIXMergeBehavior parsedEnum;
                                if (Enum.TryParse((string)val, out parsedEnum))
                                {
                                    return parsedEnum;
                                }
                            }
                        }
                    }
                }
                return mergeBehavior;
            }
            set
            {
                this.mergeBehavior = value;
            }
        }

        private CUIXMergeTarget mergeTarget;

        /// <summary>
        /// MergeTarget gets overloaded by product programming and takes precedent. if not set, serialized version will be used
        /// </summary>
        public CUIXMergeTarget MergeTarget
        {
            get
            {
                if (HostApplicationServices.Current != null)
                {
                    String regPath = Updates.CurrentProductUpdateRegistryKey;
                    if (regPath != null)
                    {
                        using (var regKey = Utils.OpenRegistry(regPath, false, false))
                        {
                            if (regKey != null)
                            {
                                var val = regKey.GetValue("CUIXMergeTarget");
                                CUIXMergeTarget parsedEnum;
                                if (Enum.TryParse((string)val, out parsedEnum))
                                {
                                    return parsedEnum;
                                }
                            }
                        }
                    }
                }
                return mergeTarget;
            }
            set
            {
                this.mergeTarget = value;
            }
        }

        // source task file, used for dependency
        String SourceTaskFile { get; set; }

        /// <summary>
        /// Run run first time merge
        /// </summary>
        /// <returns>true if succeeded</returns>
        private bool RunFirstMerge()
        {
            // Flagged done before the copy, so a failure below never repeats the first-run
            // replacement.
            Updates.CurrentUserFirstRunDone = true;

            Logger.Log(1, "[Seamless] First run detected. Replacing CUIX");

            DirectoryInfo cuixDir = new DirectoryInfo(Path.Combine(Utils.GetUserDataCacheFolder(), Utils.GetLanguageFolder(), "Support"));
            FileInfo[] cuixFiles = cuixDir.GetFiles("*.cuix", SearchOption.AllDirectories);

            // User modified check
            bool userModified = false;
            foreach (var iCuixFile in cuixFiles)
            {
                // One user-edited file blocks replacement of all of them.
                userModified |= Utils.CheckCUIXForUserUpdate(iCuixFile.FullName);
            }

            if (!userModified)
            {
                foreach (var iCuixFile in cuixFiles)
                {
                    String dst = Path.Combine(Utils.GetUserSupportFolder(), iCuixFile.Name);
                    // Overwrites the user's copy outright; no backup is taken on this path.
                    iCuixFile.CopyTo(dst, true);
                    File.SetAttributes(dst, FileAttributes.Normal);
                }
            }
            else
            {
                Logger.Log(2, "Detected user updates. Skipping replacement...");
            }
            return true;
        }

        /// <summary>
        /// Direct source target CUIX merge
        /// </summary>
        /// <returns>Merge Result</returns>
        private CUIXMergeResult RunDirectMerge()
        {
            Logger.Log(1, $"[Seamless] Merging {SourceFile} into {TargetFile}\n");

            CUIXMergeResult ret = CUIXMergeResult.OK;
            {
                RibbonMerger rMerger = new RibbonMerger();
                ret = rMerger.MergeCUIX(SourceFile, TargetFile, UpdateVersion, SourceTaskFile);
            }

            // Workspace merge still runs after SKIPPED, which also stands for already merged, and
            // its result replaces the ribbon result.
            if (ret != CUIXMergeResult.ERROR)
            {
                WorkspaceMerger wMerger = new WorkspaceMerger();
                ret = wMerger.MergeCUIX(SourceFile, TargetFile, UpdateVersion);
            }

            return ret;
        }

        /// <summary>
        /// Running AdMigrator to do more CUIX merge. AdMigrator will merge, LISP/Macro/Hotkeys.
        /// </summary>
        /// <param name="sourceCUIX">Source CUIX file</param>
        /// <param name="targetCUIX">Target CUIX file</param>
        /// <returns>Returns true if succeeded</returns>
        private bool RunMergeAdMigrator(String sourceCUIX, String targetCUIX)
        {
            bool ret = true;
            // Running AdMigrator
            var adMigratorPath = Path.Combine(Utils.GetApplicationFolder(), "AdMigrator.exe");
            using Process migProcess = new Process();
            // Paths are quoted so spaces survive; a path containing a quote would break the
            // argument string.
            migProcess.StartInfo = new ProcessStartInfo(adMigratorPath, $"/s /inplace /source \"{sourceCUIX}\" /target \"{targetCUIX}\"");

            Logger.Log(3, $"{adMigratorPath} {migProcess.StartInfo.Arguments}");

            migProcess.StartInfo.UseShellExecute = false;
            migProcess.StartInfo.RedirectStandardError = true;
            // Each stderr line is logged; reading it as it comes keeps the pipe from filling up.
            migProcess.ErrorDataReceived += (sender, args) =>
            {
                Logger.Log(3, args.Data);
            };

            if (migProcess.Start())
            {
                migProcess.BeginErrorReadLine();
                // Waits without a timeout, and the exit code is ignored; the result only reflects
                // whether the process started.
                migProcess.WaitForExit();
            }
            else
            {
                Logger.LogAndAssert(3, "[Seamless] AdMigrator failed to start.");
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Run CUIX merge
        /// </summary>
        /// <param name="sourceCUIX">Source CUIX file</param>
        /// <param name="targetCUIX">Target CUIX file</param>
        /// <returns>Merge Result</returns>
        private CUIXMergeResult RunMergeWorker(String sourceCUIX, String targetCUIX)
        {
            CUIXMergeResult ret;

            String sourceCUIXName = Path.GetFileName(sourceCUIX);
            String targetCUIXName = Path.GetFileName(targetCUIX);

            bool rules = true;
            switch (MergeBehavior)
            {
                // Product Specific Rule
                case CUIXMergeBehavior.ProductNameOnly:
                    // Names are compared case-insensitively without a culture, so the source file
                    // must have the same name as the profile menu.
                    rules = sourceCUIXName.ToLower().Equals(targetCUIXName.ToLower());
                    break;
                // Roaming check rule
                case CUIXMergeBehavior.ProductRoamableOnly:
                    rules = sourceCUIXName.ToLower().Equals(targetCUIXName.ToLower()) &&
                            targetCUIX.ToLower().StartsWith(Utils.GetUserSupportFolder().ToLower());
                    break;
                default:
                    break;
            }

            if (!String.IsNullOrEmpty(sourceCUIX) && File.Exists(sourceCUIX) &&
                !String.IsNullOrEmpty(targetCUIX) && File.Exists(targetCUIX) &&
                rules)
            {
                // The backup is taken only once all checks pass, so skipped merges leave no
                // backup.
                BackupFile(targetCUIX);

                // Merging CUIX
                RibbonMerger rMerger = new RibbonMerger();
                Logger.Log(2, $"Ribbon Merge Started({sourceCUIX} -> {targetCUIX})");
                ret = rMerger.MergeCUIX(sourceCUIX, targetCUIX, UpdateVersion, SourceTaskFile);
                // Any non-OK ribbon result ends the merge, so workspace and AdMigrator run only
                // after a fresh ribbon merge.
                if (ret != CUIXMergeResult.OK)
                {
                    Logger.Log(2, "Ribbon merge ended with error or has already been merged.");
                    return ret;
                }

                Logger.Log(2, $"Workspace Merge Started({sourceCUIX} -> {targetCUIX})");
                WorkspaceMerger wMerger = new WorkspaceMerger();
                // The ribbon result is OK here, so the workspace result is the merge result.
                ret = wMerger.MergeCUIX(sourceCUIX, targetCUIX, UpdateVersion);

                Logger.Log(2, $"AdMigrator Merge Started({sourceCUIX} -> {targetCUIX})");
                RunMergeAdMigrator(sourceCUIX, targetCUIX);
            }
            else
            {
                Logger.Log(2, "[Seamless] No update or main CUIX found.");
                ret = CUIXMergeResult.SKIPPED;
            }

            return ret;
        }

        /// <summary>
        /// Run typical CUIX merge
        /// </summary>
        /// <returns>Merge Result</returns>
        private CUIXMergeResult RunMerge()
        {
            Logger.Log(1, "[Seamless] Merging CUI...");

            CUIXMergeResult ret = CUIXMergeResult.OK;

            // Current locale
            System.Globalization.CultureInfo cLocale = Utils.GetCurrentLocale();

            // Merge All Profiles
            Updates.PerProductUpdateState? stateInfo = Updates.CurrentProductUpdateState;
            if (stateInfo != null)
            {
                var rootFile = Utils.GetRootUpdateCUIXPath();
                var mainFile = Utils.GetMainUpdateCUIXPath(SourceFile, TaskFileName);

                switch(MergeTarget)
                {
                    default:
                    {
                        HashSet<Tuple<string, bool?>> targetProfiles = new HashSet<Tuple<string, bool?>>();
                        // Only profiles in the current UI language are merged; the set removes
                        // duplicates of the same menu file and flag.
                        foreach (var profile in stateInfo.Value.ProfileInfo.Where(x => x.LanguageCode == cLocale.LCID))
                        {
                            targetProfiles.Add(Tuple.Create(profile.MenuFile.ToLower(), profile.IsAutoCADProfile));
                        }

                        String sourceTaskFile = SourceTaskFile;
                        bool profileFailed = false;
                        foreach (var profile in targetProfiles)
                        {
                            String profilePathName = profile.Item1;
                            SourceTaskFile = sourceTaskFile;

                            // Menu files stored without an extension are taken as .cuix.
                            if (String.IsNullOrEmpty(Path.GetExtension(profilePathName)))
                                profilePathName = profilePathName + ".cuix";

                            var cuixPath = mainFile;
                            try
                            {
                                if (!Utils.IsVanillaAutoCAD())
                                {
                                    var profileName = Path.GetFileName(cuixPath).ToLower();
                                    var menuFileName = Path.GetFileName(profilePathName).ToLower();
                                    var productCUIXName = $"{Utils.GetRootProductName()}.cuix";

                                    bool bIsAutoCADOnly = true;
                                    if (profile.Item2.HasValue)
                                        bIsAutoCADOnly = profile.Item2.Value;
                                    else
                                        bIsAutoCADOnly = menuFileName.Equals(productCUIXName);

                                    // In a vertical product, profiles on the base menu take the
                                    // root update and task file; a profile on the vertical's own
                                    // menu is skipped only when the main update is that same
                                    // product file.
                                    if (bIsAutoCADOnly)
                                    {
                                        cuixPath = rootFile;
                                        // Only for this profile; each profile starts from the
                                        // caller's task file.
                                        SourceTaskFile = $"{Utils.GetRootProductName()}.task";
                                    }
                                    else if (profileName.Equals(productCUIXName))
                                    {
                                        Logger.Log(2, $"Skipping merge for vertical ({cuixPath}) -> ({profilePathName})");
                                        continue;
                                    }
                                }

                                if (!string.IsNullOrEmpty(cuixPath))
                                {
                                    ret = RunMergeWorker(cuixPath, profilePathName);
                                }

                                // A failing profile is logged and the loop goes on to the next
                                // one; the merge fails if any profile failed.
                                if (ret == CUIXMergeResult.ERROR)
                                {
                                    throw new Exception("Internal Error while merging");
                                }
                            }
                            catch (Exception e)
                            {
                                Logger.LogAndAssert(2, $"[Seamless] Merging failed ({cuixPath}) -> ({profilePathName}): \n\t{e.Message}");
                                profileFailed = true;
                            }
                        }
                        if (profileFailed)
                            ret = CUIXMergeResult.ERROR;
                        break;
                    }

                    case CUIXMergeTarget.CurrentProfileOnly:
                    {
                        var profilePath = Utils.GetCurrentProfileCUIXPath();
                        ret = RunMergeWorker(mainFile, profilePath);
                        break;
                    }
                }

            }
            else
            {
                ret = CUIXMergeResult.ERROR;
            }

            return ret;
        }

        /// <summary>
        /// Start seamless udpate process
        /// </summary>
        /// <param name="settings">Settings from the caller</param>
        /// <returns>true if succeeded</returns>
        public override bool Run(object settings)
        {
            // Settings is read as the source task file name; anything that is not a string leaves
            // it null.
            SourceTaskFile = settings as string;

            // An empty TargetFile means a profile-wide merge; the first run replaces files instead
            // of merging them.
            if (String.IsNullOrEmpty(this.TargetFile))
            {
                if (!Updates.CurrentUserFirstRunDone)
                    return RunFirstMerge();

                return RunMerge() != CUIXMergeResult.ERROR;
            }

            // With a target but no source the task fails without running any merge.
            return !(String.IsNullOrEmpty(this.SourceFile) || String.IsNullOrEmpty(this.TargetFile)) &&
                RunDirectMerge() != CUIXMergeResult.ERROR;
        }
    }

    /// <summary>
    /// Specialized LIN update class
    /// </summary>
    [Serializable()]
    public class LINMergeTask : FileMergeTask
    {
        /// <summary>
        /// Specialized run for LIN
        /// </summary>
        /// <param name="settings">Ignored</param>
        /// <returns>true if succeeded</returns>
        public override bool Run(object settings)
        {
            return Run(new LINFileMigrator(), "*.lin");
        }
    }

    /// <summary>
    /// Specialized PGP update class
    /// </summary>
    [Serializable()]
    public class PGPMergeTask : FileMergeTask
    {
        /// <summary>
        /// Specialized run for PGP
        /// </summary>
        /// <param name="settings">Ignored</param>
        /// <returns>true if succeeded</returns>
        public override bool Run(object settings)
        {
            return Run(new PGPFileMigrator(), "*.pgp");
        }
    }

    /// <summary>
    /// Specialized PAT update class
    /// </summary>
    [Serializable()]
    public class PATMergeTask : FileMergeTask
    {
        /// <summary>
        /// Specialized run for PAT
        /// </summary>
        /// <param name="settings">Ignored</param>
        /// <returns>true if succeeded</returns>
        public override bool Run(object settings)
        {
            return Run(new PATFileMigrator(), "*.pat");
        }
    }

}
