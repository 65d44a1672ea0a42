// Stand-in for the host's migrator library (the host is the CAD program that loads the plug-ins):
// the folders it knows, and the merge of a user's support files into delivered ones.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Autodesk.AutoCAD.CustomMigrator
{
    public static class MigUtil
    {
        /// <summary>Where the host caches the delivered user data; the host sets it.</summary>
        public static string UserDataCacheFolder { get; set; }

        /// <summary>The folder of the product's language, e.g. "en-US"; the host sets it.</summary>
        public static string ProductLanguageFolder { get; set; }

        public static string GetUserDataCacheFolder(string machineRegistryProductRootKey) => UserDataCacheFolder;

        public static string GetProductLanguageFolder() => ProductLanguageFolder;
    }

    /// <summary>
    /// Carries the user's own definitions into a delivered support file: each definition of the
    /// user's file whose name the delivered file lacks is appended to the delivered file, which is
    /// written; the user's file is only read. Delivered definitions win, comments stay where they
    /// are, and each carried definition is one line of the returned log.
    /// </summary>
    public abstract class FileMigrator
    {
        public StringCollection MigrateFile(string userFile, string deliveredFile)
        {
            var log = new StringCollection();
            string[] deliveredLines = File.ReadAllLines(deliveredFile);
            var names = new HashSet<string>(Definitions(deliveredLines).Select(x => x.Key), StringComparer.OrdinalIgnoreCase);
            var carried = new List<string>();
            foreach (var definition in Definitions(File.ReadAllLines(userFile)))
            {
                if (names.Add(definition.Key))
                {
                    carried.AddRange(definition.Value);
                    log.Add($"{GetType().Name}: {definition.Key} carried over from {Path.GetFileName(userFile)}");
                }
            }
            if (carried.Count > 0)
                File.WriteAllLines(deliveredFile, deliveredLines.Concat(carried));
            return log;
        }

        /// <summary>The name of the definition that this line starts, or null.</summary>
        protected abstract string DefinitionName(string line);

        /// <summary>Whether a definition goes on over the lines after its first one.</summary>
        protected virtual bool HasBody => true;

        /// <summary>Each definition's name and lines; its body ends at a blank line, a comment or the next definition.</summary>
        private IEnumerable<KeyValuePair<string, List<string>>> Definitions(string[] lines)
        {
            for (int i = 0; i < lines.Length; i++)
            {
                string name = DefinitionName(lines[i]);
                if (name == null)
                    continue;
                var definition = new List<string> { lines[i] };
                while (HasBody && i + 1 < lines.Length && lines[i + 1].Trim().Length > 0 && !lines[i + 1].TrimStart().StartsWith(";") && DefinitionName(lines[i + 1]) == null)
                    definition.Add(lines[++i]);
                yield return new KeyValuePair<string, List<string>>(name, definition);
            }
        }

        /// <summary>A "*NAME,description" line starts a line type or hatch pattern.</summary>
        protected static string StarredName(string line)
        {
            line = line.Trim();
            return line.StartsWith("*") ? line.Substring(1).Split(',')[0].Trim() : null;
        }
    }

    /// <summary>Line types: *NAME,description then the pattern line.</summary>
    public class LINFileMigrator : FileMigrator
    {
        protected override string DefinitionName(string line) => StarredName(line);
    }

    /// <summary>Command aliases: ALIAS, *COMMAND on one line.</summary>
    public class PGPFileMigrator : FileMigrator
    {
        private static readonly Regex Alias = new Regex(@"^\s*([^;,\s]+)\s*,\s*\*\s*\S+");

        protected override string DefinitionName(string line)
        {
            Match match = Alias.Match(line);
            return match.Success ? match.Groups[1].Value : null;
        }

        protected override bool HasBody => false;
    }

    /// <summary>Hatch patterns: *NAME, description then one line per pattern line family.</summary>
    public class PATFileMigrator : FileMigrator
    {
        protected override string DefinitionName(string line) => StarredName(line);
    }
}
