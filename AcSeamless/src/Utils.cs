/*
 * Static helpers that locate folders and CUIX files for an update merge, read the product identity
 * from the registry, and compare files block by block. Update files sit under an Update folder
 * beside the running assembly, split by language folder and then Support. Several path lookups
 * return null when there is no host or the file is missing, logging the miss through Logger.
 * SplitProductRegistryKey parses the product registry key, and GetRootProductName,
 * GetRootUpdateCUIXPath and IsVanillaAutoCAD build on its short product name.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.CustomMigrator;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.AcSeamless
{
    static class Utils
    {
        /// <summary>
        /// Returns null when no host application is present; otherwise asks MigUtil for the cache
        /// folder of the machine product registry key.
        /// </summary>
        public static string GetUserDataCacheFolder()
        {
            HostApplicationServices hostApp = HostApplicationServices.Current;
            if (hostApp != null)
                return MigUtil.GetUserDataCacheFolder(hostApp.MachineRegistryProductRootKey);

            return null;
        }

        public static string GetLanguageFolder()
        {
            return MigUtil.GetProductLanguageFolder();
        }

        public static string GetUserSupportFolder()
        {
            HostApplicationServices hostApp = HostApplicationServices.Current;
            if (hostApp != null)
                return Path.Combine(hostApp.RoamableRootFolder, "Support");

            return null;
        }

        public static string GetApplicationFolder()
        {
            return Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
        }

        #region Update Finder

		/// <summary>
		/// Reads MenuFile from HKCU under &lt;product root&gt;\Profiles\&lt;CPROFILE&gt;\General
		/// Configuration and returns it only if that file exists; a value without extension gets
		/// .cuix appended, so 'acad' is tried as 'acad.cuix'. A missing key or file is logged and
		/// gives null.
		/// </summary>
		public static string GetCurrentProfileCUIXPath()
		{
			string rootAcadPath = HostApplicationServices.Current.UserRegistryProductRootKey;
			string currentProfile = Application.GetSystemVariable("CPROFILE") as string;
			string currentProfilePath = string.Format(@"{0}\Profiles\{1}\General Configuration", rootAcadPath, currentProfile);

			using RegistryKey currentProfileKey = Registry.CurrentUser.OpenSubKey(currentProfilePath);
			if (currentProfileKey != null)
			{
				string cuixFilePath = currentProfileKey.GetValue("MenuFile") as string;
				if (String.IsNullOrEmpty(Path.GetExtension(cuixFilePath)))
					cuixFilePath = string.Format("{0}.cuix", cuixFilePath);
				if (File.Exists(cuixFilePath))
					return cuixFilePath;
				else
					Logger.Log(1, string.Format("[Seamless] {0} does not exist.", cuixFilePath));
			}
			else
				Logger.Log(1, string.Format("[Seamless] {0} does not exist.", currentProfilePath));
			return null;
		}

        /// <summary>
        /// Gives &lt;application folder&gt;\Update\&lt;language folder&gt;\Support, where the
        /// update CUIX files are searched.
        /// </summary>
        public static string GetLocalUpdatePath()
        {
            return Path.Combine(GetGlobalUpdatePath(), GetLanguageFolder(), "Support");
        }

        public static string GetGlobalUpdatePath()
        {
            return Path.Combine(GetApplicationFolder(), "Update");
        }
        
        /// <summary>
        /// Returns the first existing file of three tries: filePath as given, filePath under the
        /// local update Support folder (Path.Combine keeps a rooted filePath unchanged), then
        /// &lt;defaultFileName&gt;.cuix there. An empty filePath skips the first two; no host or no
        /// hit gives null.
        /// </summary>
        public static string GetMainUpdateCUIXPath(string filePath, string defaultFileName)
        {
            HostApplicationServices hostApp = HostApplicationServices.Current;
            if (hostApp != null)
            {
                if (!string.IsNullOrEmpty(filePath))
                {
                    //Try 1:
                    if (File.Exists(filePath))
                        return filePath;

                    //Try 2: Try loading the same file in the Support folder
                    string cuixPath = Path.Combine(GetLocalUpdatePath(), filePath);
                    if (File.Exists(cuixPath))
                        return cuixPath;

                    Logger.Log(1, string.Format("[Seamless] {0} does not exist.", filePath));
                }

                //Try 3: Get the default
                string cuixName = string.Format("{0}.cuix", defaultFileName);
                string defaultCUIXPath = Path.Combine(GetLocalUpdatePath(), cuixName);
                if (File.Exists(defaultCUIXPath))
                    return defaultCUIXPath;

                Logger.Log(1, string.Format("[Seamless] {0} does not exist.", defaultCUIXPath));
            }

            return null;
        }

        /// <summary>
        /// Unlike GetMainUpdateCUIXPath, the built path is returned even when the file is missing
        /// (only logged); null comes only when no root product name is found.
        /// </summary>
        public static string GetRootUpdateCUIXPath()
        {
            //NOTE: Needs to return the AutoCAD.cuix path (Which can reside elsewhere for a specialty product), and the real root product i.e. AutoCAD.cuix

            string rootProductName = GetRootProductName();

            if (!string.IsNullOrEmpty(rootProductName))
            {
                string cuixName = string.Format("{0}.cuix", rootProductName);
                string defaultCUIXPath = Path.Combine(GetLocalUpdatePath(), cuixName);
                if (!File.Exists(defaultCUIXPath))
                    Logger.Log(1, string.Format("[Seamless] {0} does not exist.", defaultCUIXPath));

                return defaultCUIXPath;
            }

            return null;
        }

        #endregion

        #region Merge WS

        /// <summary>
        /// Compares two streams in 8-byte blocks from their current positions, each block read as
        /// one Int64. Null streams, or seekable ones of different Length, count as different. The
        /// loop ends after the first block where either read returned fewer than 8 bytes: two
        /// 20-byte streams are read as 8, 8 and 4 bytes.
        /// </summary>
        public static bool IsStreamIdentical(Stream fs1, Stream fs2)
        {
            if (fs1 == null || fs2 == null || (fs1.CanSeek && fs2.CanSeek && fs1.Length != fs2.Length)) return false;

            byte[] firstBlock = new byte[8];
            byte[] secondBlock = new byte[8];
            bool readEndOfStream = true;

            do
            {
                // Read the both streams 8 bytes at a time
                int stream1ReadSize = fs1.Read(firstBlock, 0, 8);
                int stream2ReadSize = fs2.Read(secondBlock, 0, 8);

                // The block contents are different - will return false.
                if (BitConverter.ToInt64(firstBlock, 0) != BitConverter.ToInt64(secondBlock, 0)) return false;

                readEndOfStream = ((stream1ReadSize == 8) && (stream2ReadSize == 8));
            }
            while (readEndOfStream);

            return true;
        }

        /// <summary>
        /// FileInfo.OpenRead throws if either file cannot be opened; both streams are disposed
        /// before returning.
        /// </summary>
        public static bool IsFileIdentical(string path1, string path2)
        {
            FileInfo first = new FileInfo(path1);
            FileInfo second = new FileInfo(path2);

            using (FileStream fs1 = first.OpenRead())
            using (FileStream fs2 = second.OpenRead())
            {
                return IsStreamIdentical(fs1, fs2);
            }
        }

        /// <summary>
        /// Both assignments set static state, so they affect every CustomizationSection used
        /// afterwards in the process.
        /// </summary>
        public static void InitCUIForTest()
        {
            //NOTE: This is needed to run without an editor
            Customization.CustomizationSection.HostServices = new CUIHostServices();

            //NOTE: This is so a newly created menu has consistant revision ids. Only for automated testing purposes.
            Customization.UIDTable.GenerateNonRandomIDs = true;
        }

        #endregion

        #region CUIX File Checks

        /// <summary>
        /// The predicate accepts an element only when it has a Revision with UserVersion above
        /// zero; one accepted element is enough to return true.
        /// </summary>
        public static bool CheckCUIXForUserUpdate(string fileName)
        {
            Customization.CustomizationSection cui = new Customization.CustomizationSection(fileName);
            if (cui != null)
            {
                List<Customization.CustomizationElement> elems = RibbonHelper.RecurseCUIElements(cui,
                    delegate(Customization.CustomizationElement x)
                    {
                        return !(x.Revision == null || x.Revision.UserVersion <= 0);
                    }, true);

                if (elems.Count > 0)
                    return true;
            }

            return false;
        }

        #endregion

        #region Load CUI's

        /// <summary>
        /// Opens keyPath under HKCU, or HKLM when isHKLM is set; with forWrite a missing key is
        /// created, otherwise it yields null. An empty path gives null. The caller owns and must
        /// dispose the returned key.
        /// </summary>
        public static RegistryKey OpenRegistry(string keyPath, bool forWrite = false, bool isHKLM=false)
        {
            if (string.IsNullOrEmpty(keyPath)) return null;

            RegistryKey currKey = null;
            if (!isHKLM)
            {
                currKey = Registry.CurrentUser.OpenSubKey(keyPath, forWrite);
                if (currKey == null && forWrite)
                    currKey = Registry.CurrentUser.CreateSubKey(keyPath);
            }
            else
            {
                currKey = Registry.LocalMachine.OpenSubKey(keyPath, forWrite);
                if (currKey == null && forWrite)
                    currKey = Registry.LocalMachine.CreateSubKey(keyPath);

            }
            return currKey;
        }
        
        public struct RegistryKeyParts
        {
            public string Root { get; set; }
            public string ProdID { get; set; }
            public string ProdShortName { get; set; }
            public string Lang { get; set; }
            public string AutoCADProdID { get; set; }
        }

        /// <summary>
        /// Parses key, or the host's user product root key when key is empty. Matched from the
        /// right, the last segment is ProdID, the part before the last backslash is Root, and
        /// digits after a trailing colon are Lang: Root\ABC-1017:409 gives Root 'Root', ProdID
        /// 'ABC-1017', ProdShortName 'ABC', Lang '409', AutoCADProdID 'ABC-1001'. No key or no
        /// match gives null.
        /// </summary>
        public static RegistryKeyParts? SplitProductRegistryKey(string key)
        {
            string rvtKey = string.IsNullOrEmpty(key) ? HostApplicationServices.Current.UserRegistryProductRootKey : key;
            if (!string.IsNullOrEmpty(rvtKey))
            {
                //NOTE: RightToLeft can almost guarantee that ProdID holds the productID
                //replace a suffix group of 3 numeric values with '001'
                System.Text.RegularExpressions.Regex rvtRootKeyPattern = new System.Text.RegularExpressions.Regex(@"(?<Root>.+)\\(?<ProdID>[\w\-]+)(:(?<Lang>\d+))*",
                    System.Text.RegularExpressions.RegexOptions.RightToLeft);

                System.Text.RegularExpressions.Match matcher = rvtRootKeyPattern.Match(rvtKey);
                if (matcher.Success)
                {
                    // Only the last three digits are replaced, so a ProdID not ending in three
                    // digits is left unchanged.
                    System.Text.RegularExpressions.Regex rvtProdIdKeyPattern = new System.Text.RegularExpressions.Regex(@"(\d\d\d)$");
                    //translate 2014-017 to 2014-001
                    string rvtProdId = rvtProdIdKeyPattern.Replace(matcher.Groups["ProdID"].Value, "001");
                    return new RegistryKeyParts { Root = matcher.Groups["Root"].Value, ProdID = matcher.Groups["ProdID"].Value,
                        ProdShortName = matcher.Groups["ProdID"].Value.Split(new char[] { '-' })[0], Lang = matcher.Groups["Lang"].Value,
                        AutoCADProdID = rvtProdId };
                }
            }
            return null;
        }

        #region Product Name

        /// <summary>
        /// Get the Root ProductID, i.e. AutoCAD, or OEMVertical...
        /// </summary>
        /// <returns></returns>
        public static string GetRootProductName()
        {
            // Null makes SplitProductRegistryKey read the host's key; the short name is
            // lowercased, so ABC-1017 yields 'abc'.
            RegistryKeyParts? rootKey = SplitProductRegistryKey(null);
            if (rootKey != null && rootKey.HasValue)
            {
                string rootProduct = rootKey.Value.ProdShortName.ToLower();
                return rootProduct;
            }

            return null;
        }

		#endregion

		#region Language Utilities
		/// <summary>
		/// The CultureInfo constructor throws for an LCID it does not recognize.
		/// </summary>
		public static System.Globalization.CultureInfo GetCurrentLocale()
		{
			System.Int32 rvtLCID = SystemObjects.DynamicLinker.ProductLcid;
			System.Globalization.CultureInfo rvtCulture = new System.Globalization.CultureInfo(rvtLCID);
			return rvtCulture;
		}
		#endregion Language Utilities

		// ONLY FOR THE AutoCAD Product to check if this is a vanilla install or an OEM product installed into AutoCAD
		public static bool IsVanillaAutoCAD()
		{
			// True only when the lowercased native product name equals the root product name; a
			// null name gives false.
			string prodName = NativeMethods.UserData.GetProductName();
			return prodName?.ToLower().Equals(GetRootProductName()) ?? false;
		}

		#endregion
	}
}
