/*
 * Runs the line-type, command-alias and hatch-pattern merge tasks against files written into a
 * per-test host folder, then checks the merged target line by line. The theory sends one row per
 * file kind through Task, which picks the merge class, and sets explicit source and target files.
 * One fact sets no files and expects the task to pair the cached support files with the user's.
 * Another fact checks that a missing source fails and leaves the target alone.
 */
using System;
using System.IO;
using Autodesk.AutoCAD.AcSeamless;
using Xunit;

namespace Tests
{
    /// <summary>The line-type, command-alias and hatch-pattern merges, through the tasks themselves.</summary>
    public class FileMergeTaskTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every row gets its own folder and registry
        /// keys, and Dispose removes them.
        /// </summary>
        private readonly TestHost host = new TestHost();

        public void Dispose() => host.Dispose();

        /// <summary>
        /// The delivered set: BORDER is new to the user, and DASHED comes back with a new
        /// description and pattern. The leading comment line is expected to survive the merge.
        /// </summary>
        private const string DeliveredLin = ";; delivered line types\n*BORDER,Border __ __ . __ __ .\nA,.5,-.25,.5,-.25,0,-.25\n*DASHED,Dashed (new) __ __ __\nA,.6,-.3\n";
        /// <summary>
        /// The user's set: an older DASHED, which the delivered one must replace, and MYLINE, which
        /// only the user has and which must be kept.
        /// </summary>
        private const string UserLin = "*DASHED,Dashed __ __ __\nA,.5,-.25\n;; mine\n*MYLINE,My own line ----\nA,1,-.5\n";

        /// <summary>
        /// Each row holds the kind (also the file extension), the delivered text, the user text,
        /// the lines the target must contain and the lines it must lose. A definition both sides
        /// share takes the delivered form (DASHED, CO, ANSI31), while a user-only one (MYLINE, ZZ,
        /// MYHATCH) is kept.
        /// </summary>
        public static TheoryData<string, string, string, string[], string[]> Files => new TheoryData<string, string, string, string[], string[]>
        {
            { "lin", DeliveredLin, UserLin, new[] { ";; delivered line types", "*BORDER,Border __ __ . __ __ .", "*DASHED,Dashed (new) __ __ __", "A,.6,-.3", "*MYLINE,My own line ----", "A,1,-.5" }, new[] { "*DASHED,Dashed __ __ __", "A,.5,-.25" } },
            { "pgp", "; aliases\nL, *LINE\nCO, *COPY\n", "CO, *COPYCLIP\nZZ, *ZOOM\n", new[] { "; aliases", "L, *LINE", "CO, *COPY", "ZZ, *ZOOM" }, new[] { "CO, *COPYCLIP" } },
            { "pat", "*ANSI31, ANSI Iron\n45, 0,0, 0,.125\n", "*ANSI31, old\n45, 0,0, 0,.25\n*MYHATCH, mine\n0, 0,0, 0,.5\n90, 0,0, 0,.5\n", new[] { "*ANSI31, ANSI Iron", "45, 0,0, 0,.125", "*MYHATCH, mine", "0, 0,0, 0,.5", "90, 0,0, 0,.5" }, new[] { "*ANSI31, old", "45, 0,0, 0,.25" } },
        };

        /// <summary>
        /// Any kind other than lin or pgp gives the hatch-pattern task. The cast gives the nested
        /// conditional one common type.
        /// </summary>
        private static FileMergeTask Task(string kind) =>
            kind == "lin" ? new LINMergeTask() : kind == "pgp" ? (FileMergeTask)new PGPMergeTask() : new PATMergeTask();

        [Theory]
        [MemberData(nameof(Files))]
        public void ExplicitFilesKeepTheUsersOwnAndTakeTheDeliveredDefinitions(string kind, string delivered, string user, string[] present, string[] absent)
        {
            string source = Path.Combine(host.Folder, "delivered." + kind);
            string target = Path.Combine(host.UserSupport, "acad." + kind);
            File.WriteAllText(source, delivered);
            File.WriteAllText(target, user);
            var task = Task(kind);
            task.SourceFile = source;
            task.TargetFile = target;

            // Run gets null, so the task has only the SourceFile and TargetFile set above to work
            // from.
            Assert.True(task.Run(null));

            string[] lines = File.ReadAllLines(target);
            foreach (string line in present)
                Assert.Contains(line, lines);
            foreach (string line in absent)
                Assert.DoesNotContain(line, lines);
            // Only the target is written; the delivered file must be left exactly as it was
            // written.
            Assert.Equal(delivered, File.ReadAllText(source));
        }

        [Fact]
        public void WithoutFilesEveryCachedFileIsMergedIntoTheUsersSupportFolder()
        {
            // Both line-type files exist in the cached and the user support folders. With no files
            // set, each cached file should be merged into the user file of the same name.
            foreach (string name in new[] { "acad.lin", "acadiso.lin" })
            {
                File.WriteAllText(Path.Combine(host.CachedSupport, name), DeliveredLin);
                File.WriteAllText(Path.Combine(host.UserSupport, name), UserLin);
            }

            Assert.True(new LINMergeTask().Run(null));

            foreach (string name in new[] { "acad.lin", "acadiso.lin" })
            {
                string[] lines = File.ReadAllLines(Path.Combine(host.UserSupport, name));
                Assert.Contains("*BORDER,Border __ __ . __ __ .", lines);
                Assert.Contains("*MYLINE,My own line ----", lines);
            }
        }

        [Fact]
        public void AMissingSourceFails()
        {
            string target = Path.Combine(host.UserSupport, "acad.pgp");
            File.WriteAllText(target, "ZZ, *ZOOM\n");
            // The source path is never written.
            var task = new PGPMergeTask { SourceFile = Path.Combine(host.Folder, "missing.pgp"), TargetFile = target };

            // Run must report false and leave the user's file exactly as it was.
            Assert.False(task.Run(null));
            Assert.Equal("ZZ, *ZOOM\n", File.ReadAllText(target));
        }
    }
}
