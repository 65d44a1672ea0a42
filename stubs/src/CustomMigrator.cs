// Stand-in for the host's migrator library (the host is the CAD program that loads the plug-ins):
// the folders it knows, and the merge of a user's support files into delivered ones.
using System;
using System.Collections.Specialized;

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

    public abstract class FileMigrator
    {
        public abstract StringCollection MigrateFile(string userFile, string deliveredFile);
    }

    public class LINFileMigrator : FileMigrator
    {
        public override StringCollection MigrateFile(string userFile, string deliveredFile) => throw new NotImplementedException();
    }

    public class PGPFileMigrator : FileMigrator
    {
        public override StringCollection MigrateFile(string userFile, string deliveredFile) => throw new NotImplementedException();
    }

    public class PATFileMigrator : FileMigrator
    {
        public override StringCollection MigrateFile(string userFile, string deliveredFile) => throw new NotImplementedException();
    }
}
