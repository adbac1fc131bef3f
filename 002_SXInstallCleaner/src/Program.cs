/*
 * Finds installed releases of two product families in the Windows Installer and Uninstall registry
 * areas, keeps the highest version and removes the registry entries of every older one. Main
 * parses the switches and opens an optional append-mode log. It then calls SearchSXInHKLMWindows,
 * which gathers ProductInfo records sorted by four-part version and returns all but the last in a
 * list keyed by product SID. Main deletes each marked product's Installer, Uninstall and component
 * entries, strips those SIDs from the three UpgradeCodes trees, and finally deletes fixed Start
 * menu shortcuts. The static g_SimulateOnly flag is set before any search and makes the registry
 * delete helpers log without deleting. All progress output goes through Log, which writes only
 * when a log file was opened.
 */
using System;
using Microsoft.Win32;
using System.IO;
using System.Text;
using System.Collections.Generic;

namespace SXInstallCleaner
{
    /// <summary>
    /// Holds only static members, and the two globals below are shared by every helper, so Main
    /// must set them before the search starts.
    /// </summary>
    class Program
    {
        // Generic registry constants
        private const string sHKCRInstaller = @"Installer";
        private const string sHKLMClassesInstaller = @"SOFTWARE\Classes\Installer";
        private const string sHKLMWindowsInstaller = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer";

        /// <summary>
        /// Paths relative to HKEY_CLASSES_ROOT: Main appends a product SID to the first two, and
        /// ProcessUpgradeCodes walks the third.
        /// </summary>
        private const string sHKCRInstFeatures = @"Installer\Features";
        private const string sHKCRInstProducts = @"Installer\Products";
        private const string sHKCRInstUpgrade  = @"Installer\UpgradeCodes";
        
        /// <summary>
        /// The same three trees addressed under HKEY_LOCAL_MACHINE, handled by the same calls as
        /// their HKCR counterparts.
        /// </summary>
        private const string sHKLMCLSFeatures = @"SOFTWARE\Classes\Installer\Features";
        private const string sHKLMCLSProducts = @"SOFTWARE\Classes\Installer\Products";
        private const string sHKLMCLSUpgrade  = @"SOFTWARE\Classes\Installer\UpgradeCodes";

        /// <summary>
        /// Each subkey of UserData is a user SID holding Products and Components subkeys, and the
        /// search methods build their paths from this constant.
        /// </summary>
        private const string sHKLMInstUserData = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData";
        private const string sHKLMInstUpgrade  = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UpgradeCodes";

        /// <summary>
        /// For products found only here, the subkey name becomes the ProductSID, and the full path
        /// built from it is the RegistryKey that Main deletes.
        /// </summary>
        private const string sHKLMUninstall    = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>
        /// Its Common Programs value gives the Start menu Programs folder that
        /// RemoveObsoleteStartMenuItems cleans.
        /// </summary>
        private const string sHKLMStartMenu = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders";

        /// <summary>
        /// GetUsername shows this SID as All Users, and the Uninstall pass labels each of its
        /// entries with it.
        /// </summary>
        private const string sAllUserSID = "S-1-5-18";

        //
        // Product information class
        //
        public class ProductInfo
            : IComparable
        {
            /// <summary>
            /// Product code from UserData, or the Uninstall subkey name for entries found only
            /// there; Main uses it as the list key, as the key name deleted under the Installer
            /// trees, and as the value name removed from component and upgrade-code keys.
            /// </summary>
            private string       m_sProductSID;
            /// <summary>
            /// Full HKLM-relative path of the product's key, either
            /// UserData\&lt;sid&gt;\Products\&lt;product&gt; or Uninstall\&lt;name&gt;; Main
            /// deletes it through the two-argument DeleteRegistry.
            /// </summary>
            private string       m_sRegKey;
            private string       m_sDisplayName;
            private string       m_sDisplayVersion;
            private string       m_sPublisher;
            /// <summary>
            /// The four parts are filled by Parse from m_sDisplayVersion, and CompareTo orders
            /// products on them.
            /// </summary>
            private int          m_iMajorVersion;
            private int          m_iMinorVersion;
            private int          m_iBuildNumber;
            private int          m_iPatchNumber;
            /// <summary>
            /// HKLM-relative paths of component keys that hold a value named after this product.
            /// </summary>
            private List<string> m_arrComponents;
            /// <summary>
            /// Extra Uninstall key paths merged in for the same version; stays null when the first
            /// constructor is used, which is why Main checks it before looping.
            /// </summary>
            private List<string> m_arrAltRegistryKey;

            /// <summary>
            /// Copies the component list so later changes to the caller's list do not reach this
            /// object; Parse throws ArgumentException for an invalid version, so no object is made
            /// in that case.
            /// </summary>
            public ProductInfo(
                string sProductSID,
                string sKey,
                string sDisplayName,
                string sDisplayVersion,
                string sPublisher,
                ref List<string > arrComponents
                ) 
            {
                m_sProductSID = sProductSID;
                m_sRegKey = sKey;
                m_sDisplayName = sDisplayName;
                m_sDisplayVersion = sDisplayVersion;
                m_sPublisher = sPublisher;
                m_arrComponents = new List<string>(arrComponents);
                
                Parse(
                    m_sDisplayVersion,
                    out m_iMajorVersion,
                    out m_iMinorVersion, 
                    out m_iBuildNumber, 
                    out m_iPatchNumber
                    );
            }

            /// <summary>
            /// Same as the first constructor plus a copy of the extra Uninstall key paths; the
            /// Uninstall pass uses it to merge an entry into one already found with the same
            /// version.
            /// </summary>
            public ProductInfo(
                string sProductSID,
                string sKey,
                string sDisplayName,
                string sDisplayVersion,
                string sPublisher,
                ref List<string> arrComponents,
                ref List<string> arrAltRegistryKey
                )
            {
                m_sProductSID = sProductSID;
                m_sRegKey = sKey;
                m_sDisplayName = sDisplayName;
                m_sDisplayVersion = sDisplayVersion;
                m_sPublisher = sPublisher;
                m_arrComponents = new List<string>(arrComponents);
                m_arrAltRegistryKey = new List<string>(arrAltRegistryKey);

                Parse(
                    m_sDisplayVersion,
                    out m_iMajorVersion,
                    out m_iMinorVersion,
                    out m_iBuildNumber,
                    out m_iPatchNumber
                    );
      }

            public string ProductSID
            {
                get { return m_sProductSID; }
            }

            public string RegistryKey
            {
                get { return m_sRegKey; }
            }

            public string DisplayName
            {
                get { return m_sDisplayName; }
            }

            public string DisplayVersion
            {
                get { return m_sDisplayVersion; }
            }

            public string Publisher
            {
                get { return m_sPublisher; }
            }

            public int MajorVersion
            {
                get { return m_iMajorVersion; }
            }

            public int MinorVersion
            {
                get { return m_iMinorVersion; }
            }

            public int BuildNumber
            {
                get { return m_iBuildNumber; }
            }

            public int PatchNumber
            {
                get { return m_iPatchNumber; }
            }

            /// <summary>
            /// Returns the stored list itself, not a copy, so a caller that changes it changes this
            /// product.
            /// </summary>
            public List<string> Components
            {
                get { return m_arrComponents; }
            }

            public List<string> AltRegistryKey
            {
                get { return m_arrAltRegistryKey; }
            }

            /// <summary>
            /// Applies the static test to this product's own name and publisher.
            /// </summary>
            public bool IsStorageX()
            {
                return IsStorageX(m_sDisplayName, m_sPublisher);
            }

            public bool IsVFM()
            {
                return IsVFM(m_sDisplayName, m_sPublisher);
            }

            public int CompareTo(object obj)
            {
                if (obj is Program.ProductInfo) {
                    if (MajorVersion > ((Program.ProductInfo)obj).MajorVersion) return 1;
                    if (MajorVersion < ((Program.ProductInfo)obj).MajorVersion) return -1;
                    if (MinorVersion > ((Program.ProductInfo)obj).MinorVersion) return 1;
                    if (MinorVersion < ((Program.ProductInfo)obj).MinorVersion) return -1;
                    if (BuildNumber > ((Program.ProductInfo)obj).BuildNumber) return 1;
                    if (BuildNumber < ((Program.ProductInfo)obj).BuildNumber) return -1;
                    if (PatchNumber > ((Program.ProductInfo)obj).PatchNumber) return 1;
                    if (PatchNumber < ((Program.ProductInfo)obj).PatchNumber) return -1;

                    return 0;
                } else {
                    throw new ArgumentException("CompareTo called to invalid type");
                }
            }

            /// <summary>
            /// Culture-sensitive, case-sensitive substring tests: the name must contain the one
            /// display-name constant and the publisher one of two publisher constants. Callers must
            /// pass non-null strings.
            /// </summary>
            public static bool IsStorageX(string sDisplayName, string sPublisher)
            {
                return ((sDisplayName.IndexOf(sSXDisplayName) >= 0) &&
                    ((sPublisher.IndexOf(sNVPublisher) >= 0) ||
                    (sPublisher.IndexOf(sBRCDPublisher) >= 0)));
            }

            /// <summary>
            /// True only when the name contains any of four display-name constants and the
            /// publisher also contains any of three publisher constants.
            /// </summary>
            public static bool IsVFM(string sDisplayName, string sPublisher)
            {
                return (((sDisplayName.IndexOf(sVFMDisplayName) >= 0) ||
                    (sDisplayName.IndexOf(sVFMDisplayNameAlt) >= 0) ||
                    (sDisplayName.IndexOf(sVFMDisplayNameAlt56) >= 0) ||
                    (sDisplayName.IndexOf(sIBMDisplayName) >= 0)) &&
                    ((sPublisher.IndexOf(sNTAPPublisher) >= 0) ||
                    (sPublisher.IndexOf(sNTAPPublisherAlt) >= 0) ||
                    (sPublisher.IndexOf(sIBMPublisher) >= 0)));
            }

            public static void Parse(
                string sVersion,
                out int iMajorVersion,
                out int iMinorVersion,
                out int iBuildNumber,
                out int iPatchNumber
                )
            {
                // Split on '.' expects at least four numeric parts. Any parts beyond the fourth
                // are ignored, so "6.0.1.2.7" parses as 6.0.1.2. A missing version, or a
                // non-numeric part, is rejected like a short one.
                string s = ".";
                char[] separator = s.ToCharArray();
                // A null version becomes an empty string, which splits into a single part and so
                // fails the length check.
                string[] ss = (sVersion ?? "").Split(separator);

                // Thrown as an ArgumentException so that both searches, which catch
                // ArgumentException, skip entries with invalid version strings.
                if (ss.Length < 4) throw new ArgumentException("Invalid version string");

                try
                {
                    // Parts are converted in order, so a bad third part throws after the first two
                    // were set; callers never see these partial values because the constructor
                    // fails with it.
                    iMajorVersion = Convert.ToInt32(ss[0]);
                    iMinorVersion = Convert.ToInt32(ss[1]);
                    iBuildNumber = Convert.ToInt32(ss[2]);
                    iPatchNumber = Convert.ToInt32(ss[3]);
                }
                catch (FormatException fe)
                {
                    // The original FormatException is kept as the inner exception.
                    throw new ArgumentException("Invalid version string", fe);
                }

            }
        }

        // StorageX and VFM Install Cleaner constants
        private const string sSXDisplayName = "StorageX";

        /// <summary>
        /// Display-name fragments of the second product family, any of which satisfies the name
        /// test in IsVFM.
        /// </summary>
        private const string sIBMDisplayName = "IBM VFM";
        private const string sVFMDisplayName = "GaldaLor VFM";
        private const string sVFMDisplayNameAlt = "Network Appliance VFM";
        private const string sVFMDisplayNameAlt56 = "Network Appliance Virtual File Manager";

        /// <summary>
        /// Publisher fragments: IsStorageX accepts sNVPublisher or sBRCDPublisher, IsVFM the other
        /// three, and sBRCDPublisher also heads the log.
        /// </summary>
        private const string sIBMPublisher = "IBM";
        private const string sNVPublisher = "AllaTor";
        private const string sBRCDPublisher = "Galvevik Communications Systems, Inc.";
        private const string sNTAPPublisher = "Network Appliance, Inc.";
        private const string sNTAPPublisherAlt = "Network Appliance";

        /// <summary>
        /// Opened by Main only when -l is given and null otherwise; Log writes nothing while it is
        /// null.
        /// </summary>
        private static StreamWriter g_LogFileStreamWriter;

        /// <summary>
        /// Copied from the -s switch before the search; DeleteRegistry and DeleteValue log their
        /// action but skip the change when it is set.
        /// </summary>
        private static bool g_SimulateOnly;

        /// <summary>
        /// Runs the whole cleanup; any exception after the log is opened is written to the log and
        /// stops the remaining steps, and the log is then still closed.
        /// </summary>
        static void Main(string[] args)
        {
            bool   bShowHelp;
            bool   bSimulateOnly;
            string sLogFile;

            bool bSuccess = ParseArgs(
                args,
                out bShowHelp,
                out bSimulateOnly,
                out sLogFile
                );

            // Bad switches and -? both print usage to the console and exit before any registry
            // access.
            if ((!bSuccess) || (bShowHelp))
            {
                Console.WriteLine("Usage:");
                Console.WriteLine("SXInstallCleaner [-s] [-l <logfile>] [-?]");
                Console.WriteLine("-s            (Optional) Simulate without actually deleting the registry keys");
                Console.WriteLine("-l <logfile>  (Optional) Create (or append if exist) log file");
                Console.WriteLine("-?            (Optional) Show this help");
                return;
            }

            // Open log file if applicable
            if (sLogFile.Length > 0)
            {
                // C# requires each derived exception to be caught before its base:
                // DirectoryNotFoundException and PathTooLongException derive from IOException, and
                // ArgumentNullException from ArgumentException. Every failure prints to the
                // console and ends the run.
                try
                {
                    // Opens in append mode with UTF-8, so repeated runs add to one log.
                    g_LogFileStreamWriter = new StreamWriter(
                        sLogFile, 
                        true, 
                        Encoding.UTF8
                        );
                }
                catch (UnauthorizedAccessException)
                {
                    Console.WriteLine(String.Format("ERROR: Access is denied when creating log file <{0}>", sLogFile));
                    return;
                }
                catch (ArgumentNullException)
                {
                    Console.WriteLine(String.Format("ERROR: Invalid log file path <{0}>", sLogFile));
                    return;
                }
                catch (DirectoryNotFoundException)
                {
                    Console.WriteLine(String.Format("ERROR: Invalid log file path <{0}>", sLogFile));
                    return;
                }
                catch (PathTooLongException)
                {
                    Console.WriteLine(String.Format("ERROR: Invalid log file path <{0}> - Path Too Long", sLogFile));
                    return;
                }
                catch (System.Security.SecurityException)
                {
                    Console.WriteLine(String.Format("ERROR: You do not have required permission to access log file path <{0}>", sLogFile));
                    return;
                }
                catch (IOException)
                {
                    Console.WriteLine(String.Format("ERROR: Invalid log file path <{0}>", sLogFile));
                    return;
                }
                catch (ArgumentException)
                {
                    Console.WriteLine(String.Format("ERROR: Invalid log file path <{0}>", sLogFile));
                    return;
                }
                catch (Exception)
                {
                    Console.WriteLine(String.Format("ERROR: Unexpected error in creating log file <{0}>", sLogFile));
                    return;
                }
            }

            // Set simulation flag
            g_SimulateOnly = bSimulateOnly;

            try
            {
                // From here on, every line is recorded only if a log file was opened.
                Log(String.Format("{0} Install Cleaner", sBRCDPublisher));
                Log("");
                Log("Search for Installed applications...");

                // Keyed by product SID, so products are removed in SID string order rather than
                // version order; Add throws if two marked products share a SID, and Main's catch
                // then logs it.
                SortedList<string, ProductInfo> slDeleteProductSID = new SortedList<string,ProductInfo>();

                // Fills the list with every found version except the highest.
                SearchSXInHKLMWindows(ref slDeleteProductSID);

                Log("");

                // If there are any product to be removed, go do it

                foreach (KeyValuePair<string, ProductInfo> kvp in slDeleteProductSID)
                {
                    Log(String.Format(
                        "Removing {0}...", 
                        kvp.Value.DisplayVersion == null ? kvp.Value.DisplayName : String.Format(
                            "{0} [{1}]", 
                            kvp.Value.DisplayName,
                            kvp.Value.DisplayVersion
                            )));

                    // StorageX 5.6 and lower do not store the registry of the install product under HKCR
                    if ((kvp.Value.MajorVersion > 5) || ((kvp.Value.MajorVersion == 5) && (kvp.Value.MinorVersion > 6)))
                    {
                        // Delete HKCR\Installer\Features\ProductSID
                        DeleteRegistry(
                            Registry.ClassesRoot,
                            sHKCRInstFeatures,
                            kvp.Value.ProductSID
                            );

                        // Delete HKCR\Installer\Products\ProductSID
                        DeleteRegistry(
                            Registry.ClassesRoot,
                            sHKCRInstProducts,
                            kvp.Value.ProductSID
                            );
                    
                        // Delete HKLM\SOFTWARE\Classes\Installer\Features\ProductSID
                        DeleteRegistry(
                            Registry.LocalMachine,
                            sHKLMCLSFeatures,
                            kvp.Value.ProductSID
                            );

                        // Delete HKLM\SOFTWARE\Classes\Installer\Products\ProductSID
                        DeleteRegistry(
                            Registry.LocalMachine,
                            sHKLMCLSProducts,
                            kvp.Value.ProductSID
                            );
                    }

                    // Delete HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\ApplicationKey
                    DeleteRegistry(
                        Registry.LocalMachine,
                        kvp.Value.RegistryKey);

                    // Delete HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\AltApplicationKey
                    if (kvp.Value.AltRegistryKey != null)
                    {
                        // Extra Uninstall keys merged in by the Uninstall pass for this same
                        // version; each is split into parent and name and deleted.
                        foreach (string s in kvp.Value.AltRegistryKey)
                        {
                            DeleteRegistry(
                                Registry.LocalMachine,
                                s);
                        }
                    }

                    // Delete HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\UserSID\Components
                    foreach (string s in kvp.Value.Components)
                    {
                        // Each entry is a component key path under UserData that SearchComponents
                        // found holding a value named after this product; it is opened writable so
                        // that value can be removed.
                        RegistryKey regKey = Registry.LocalMachine.OpenSubKey(s, true);
                        
                        // Removes only this product's reference; values left by other products in
                        // the same component stay.
                        DeleteValue(
                            regKey,
                            kvp.Value.ProductSID);

                        // If no more products is referencing this component, delete it anyway
                        if (regKey.ValueCount == 0)
                        {
                            // The whole component key is deleted once no value is left; under -s
                            // the value is not removed, so the count stays above zero and this
                            // step is not logged.
                            DeleteRegistry(
                                Registry.LocalMachine,
                                s);
                        }
                    }

                    Log("");
                }

                // If we deleted some products, detele the corresponding upgrade codes
                if (slDeleteProductSID.Count > 0)
                {
                    // Upgrade codes are handled after all products, so each tree is scanned once
                    // against the full set of SIDs being removed.
                    Log("Removing UpgradeCodes...");

                    // Go through HKCR\Installer\UpgradeCodes
                    ProcessUpgradeCodes(
                        Registry.ClassesRoot,
                        sHKCRInstUpgrade,
                        ref slDeleteProductSID
                        );

                    // Go through HKLM\SOFTWARE\Classes\Installer\UpgradeCodes
                    ProcessUpgradeCodes(
                        Registry.LocalMachine,
                        sHKLMCLSUpgrade,
                        ref slDeleteProductSID
                        );

                    // Go through HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UpgradeCodes
                    ProcessUpgradeCodes(
                        Registry.LocalMachine,
                        sHKLMInstUpgrade,
                        ref slDeleteProductSID
                        );
                }

                // Remove obsoletes items from Start menu (but don't touch executible files)
                RemoveObsoleteStartMenuItems();
            }
            catch (Exception e)
            {
                // Any failure above skips the rest of the run; the exception text and stack trace
                // go to the log only.
                Log("");
                Log("Unexpected Exception:");
                Log(e.ToString());
                Log("");
                Log("Stack Trace:");
                Log(e.StackTrace);
            }

            // Closing flushes and releases the log; it sits after the catch, so it also runs after
            // a logged exception.
            if (g_LogFileStreamWriter != null) g_LogFileStreamWriter.Close();
        }

        /// <summary>
        /// Accepts these forms: no arguments; up to three arguments that include -? anywhere
        /// (help); -s alone; -l with a file; -s -l with a file; or -l with a file then -s. For
        /// example "-l run.log -s" sets the log name and simulation, while "-s run.log" or four
        /// arguments return false and Main prints usage.
        /// </summary>
        private static bool ParseArgs(string[] args, out bool bShowHelp, out bool bSimulateOnly, out string sLogFile)
        {
            bShowHelp = false;
            bSimulateOnly = false;
            // Defaults are set first, so all three outs hold defined values on every return path.
            sLogFile = String.Empty;

            // With no arguments the run deletes for real and writes no log.
            if (args.Length == 0) return true;
            if (args.Length > 3) return false;

            if (((args.Length == 1) && (args[0] == "-?")) ||
                ((args.Length == 2) && ((args[0] == "-?") || (args[1] == "-?"))) ||
                ((args.Length == 3) && ((args[0] == "-?") || (args[1] == "-?") || (args[2] == "-?")))
                )
            {
                bShowHelp = true;
                return true;
            }

            if ((args.Length == 1) && (args[0] == "-s"))
            {
                bSimulateOnly = true;
                return true;
            }

            if ((args.Length == 2) && (args[0] == "-l"))
            {
                sLogFile = args[1];
                return true;
            }

            if (args.Length == 3)
            {
                if ((args[0] == "-s") && (args[1] == "-l"))
                {
                    sLogFile = args[2];
                    bSimulateOnly = true;
                    return true;
                }

                if ((args[0] == "-l") && (args[2] == "-s"))
                {
                    sLogFile = args[1];
                    bSimulateOnly = true;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Builds one version-sorted list from two passes, Windows Installer UserData first and
        /// Uninstall second, then copies every entry except the highest-versioned one into
        /// slDeleteProductSID.
        /// </summary>
        private static void SearchSXInHKLMWindows(ref SortedList<string, ProductInfo> slDeleteProductSID)
        {
            // Products are keyed by ProductInfo, so two products with equal
            // Major.Minor.Build.Patch cannot both be held. The second one found is dropped by the
            // catch in the Uninstall pass or in SearchProductSubtree.
            SortedList<ProductInfo, string > slFound = new SortedList<ProductInfo,string >();

            // Search in HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData
            RegistryKey regKeyUserData = Registry.LocalMachine.OpenSubKey(sHKLMInstUserData);
            // Each subkey name of UserData is a user SID; it is passed along for labels and for
            // the component lookup.
            string[] sUserSIDs = regKeyUserData.GetSubKeyNames();

            foreach (string sUserSID in sUserSIDs)
            {
                SearchUserSubtree(
                    Registry.LocalMachine,
                    sUserSID,
                    String.Format(
                        @"{0}\{1}",
                        sHKLMInstUserData,
                        sUserSID),
                    ref slFound);
            }

            //
            // Search in HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall
            //

            RegistryKey regKeyUninstall = Registry.LocalMachine.OpenSubKey(sHKLMUninstall);
            // Entries that lack any of DisplayName, DisplayVersion or Publisher are skipped before
            // matching.
            string[] sRegKeys = regKeyUninstall.GetSubKeyNames();

            foreach (string sRegKey in sRegKeys)
            {
                // Opened read-only, and closed at the end of each loop turn.
                RegistryKey regKeyProduct = regKeyUninstall.OpenSubKey(sRegKey);

                if (regKeyProduct.ValueCount > 0)
                {
                    List<string> arrValueNames = new List<string>(regKeyProduct.GetValueNames());
                    if (arrValueNames.Contains("DisplayName") &&
                        arrValueNames.Contains("DisplayVersion") &&
                        arrValueNames.Contains("Publisher")) 
                    {
                        // Read with as string, so a value of another registry type becomes null.
                        string sDisplayName = regKeyProduct.GetValue("DisplayName") as string;
                        string sDisplayVersion = regKeyProduct.GetValue("DisplayVersion") as string;
                        string sPublisher = regKeyProduct.GetValue("Publisher") as string;

                        if (ProductInfo.IsStorageX(sDisplayName, sPublisher) ||
                            ProductInfo.IsVFM(sDisplayName, sPublisher))
                        {
                            // Every Uninstall entry is labeled as an All Users install.
                            string sInfo = String.Format("({0}) {1} [{2}]", GetUsername(sAllUserSID), sDisplayName, sDisplayVersion);

                            // Empty Components subkeys
                            List<string> arrComponents = new List<string>();
                            // For an Uninstall-only entry the product SID is the subkey name
                            // itself, and its component list stays empty.
                            try
                            {
                                ProductInfo info = new ProductInfo(
                                        sRegKey,
                                        String.Format(@"{0}\{1}", sHKLMUninstall, sRegKey),
                                        sDisplayName,
                                        sDisplayVersion,
                                        sPublisher,
                                        ref arrComponents);

                                int iIndex = slFound.IndexOfKey(info);
                                if (iIndex >= 0) {
                                    // The merged entry keeps the earlier entry's SID, key, name,
                                    // version, publisher and components, and adds this Uninstall
                                    // path to its extra keys, so removing that version also
                                    // deletes this Uninstall key.
                                    ProductInfo xinfo = slFound.Keys[iIndex];

                                    if (xinfo.Components != null) 
                                        arrComponents = new List<string>(xinfo.Components);
                                    
                                    List<string> arrAltRegistryKey = new List<string>();
                                    if (xinfo.AltRegistryKey != null) 
                                        arrAltRegistryKey = new List<string>(xinfo.AltRegistryKey);
                                    arrAltRegistryKey.Add(String.Format(@"{0}\{1}", sHKLMUninstall, sRegKey));

                                    info = new ProductInfo(
                                        xinfo.ProductSID,
                                        xinfo.RegistryKey,
                                        xinfo.DisplayName,
                                        xinfo.DisplayVersion,
                                        xinfo.Publisher,
                                        ref arrComponents,
                                        ref arrAltRegistryKey);

                                    // The earlier label is kept, and the old entry is removed so
                                    // the Add below succeeds with the merged one.
                                    sInfo = slFound[xinfo];
                                    slFound.Remove(xinfo);
                                }
                                // Add throws an ArgumentException when another entry already has
                                // the same version. Parse also throws it when a version is
                                // invalid. The catch below swallows both, so such an entry is
                                // skipped and never marked for removal.
                                slFound.Add(info, sInfo);
                            }
                            catch (ArgumentException ae) {}
                        }
                    }
                }

                regKeyProduct.Close();
            }

            // Mark every found version except the highest one for removal
            int iCount = slFound.Count - 1;
            // The list is in ascending version order. With three versions iCount starts at 2, so
            // the first two are marked and the last, highest one is only logged; with one or none
            // found, nothing is marked.
            foreach (KeyValuePair<ProductInfo, string > kvp in slFound)
            {
                Log(String.Format("Found {0}", kvp.Value));

                if (iCount > 0) {
                    slDeleteProductSID.Add(kvp.Key.ProductSID, kvp.Key); 
                    iCount--;
                }
            }
        }

        /// <summary>
        /// Walks UserData\&lt;sid&gt;\Products and hands each product subkey, with its full path,
        /// to SearchProductSubtree.
        /// </summary>
        private static void SearchUserSubtree(
            RegistryKey regKeyRoot,
            string sUserSID, 
            string sKey, 
            ref SortedList<ProductInfo, string > arrResults
            )
        {
            string sSubKey = String.Format(@"{0}\Products", sKey);

            RegistryKey regKey = regKeyRoot.OpenSubKey(sSubKey);
            // A user holding only Components or Patches has no Products subkey.
            if (regKey == null) return;

            string[] sProductSIDs = regKey.GetSubKeyNames();
            foreach (string sProductSID in sProductSIDs)
            {
                SearchProductSubtree(
                    regKeyRoot,
                    sUserSID,
                    sProductSID, 
                    String.Format(
                        @"{0}\{1}",
                        sSubKey,
                        sProductSID),
                    ref arrResults);
            }
        }

        /// <summary>
        /// Reads the product's InstallProperties values and, when they match either product family,
        /// adds a ProductInfo whose RegistryKey is the product's key under Products, not its
        /// InstallProperties subkey.
        /// </summary>
        private static void SearchProductSubtree(
            RegistryKey regKeyRoot,
            string sUserSID,
            string sProductSID,
            string sKey, 
            ref SortedList<ProductInfo, string > arrResults
            )
        {
            string sSubKey = String.Format(@"{0}\InstallProperties", sKey);

            RegistryKey regKey = regKeyRoot.OpenSubKey(sSubKey);
            // A product without an InstallProperties subkey is skipped.
            if (regKey != null)
            {
                string sDisplayName = regKey.GetValue("DisplayName") as string;
                string sDisplayVersion = regKey.GetValue("DisplayVersion") as string;
                string sPublisher = regKey.GetValue("Publisher") as string;

                // A missing DisplayVersion is passed on, and Parse then rejects it while building
                // the ProductInfo, as it does an invalid one. A missing name or publisher skips the
                // product before that.
                if ((sDisplayName != null) && (sPublisher != null)) {
                    if (ProductInfo.IsStorageX(sDisplayName,sPublisher) ||
                        ProductInfo.IsVFM(sDisplayName, sPublisher)) {
                        string sInfo;
                        if (sDisplayVersion == null)
                        {
                            sInfo = sDisplayName;
                        } else {
                            // The label shows the owner SID, or All Users for sAllUserSID.
                            sInfo = String.Format("({0}) {1} [{2}]", GetUsername(sUserSID), sDisplayName, sDisplayVersion);
                        }

                        List<string> arrComponents = new List<string>();
                        // Looks through the same user's Components for keys that reference this
                        // product code.
                        SearchComponents(sUserSID, sProductSID, ref arrComponents);

                        // Like the Uninstall pass, an invalid version or a second product with
                        // the same version is skipped.
                        try
                        {
                            arrResults.Add(
                                new ProductInfo(
                                    sProductSID,
                                    sKey,
                                    sDisplayName,
                                    sDisplayVersion,
                                    sPublisher,
                                    ref arrComponents
                                    ), 
                                sInfo
                                );
                        }
                        catch (ArgumentException ae) {}
                    }
                }
            }
        }

        /// <summary>
        /// Scans every component subkey of UserData\&lt;sid&gt;\Components and records the full
        /// HKLM-relative path of each one with a value named exactly sProductSID. The break stops
        /// at the first match, so a component is listed at most once.
        /// </summary>
        private static void SearchComponents(string sUserSID, string sProductSID, ref List<string> arrComponents)
        {
            string sKey = String.Format(@"{0}\{1}\Components", sHKLMInstUserData, sUserSID);

            RegistryKey regKey = Registry.LocalMachine.OpenSubKey(sKey);
            string[] sSubkeys = regKey.GetSubKeyNames();
            foreach (string sSubkey in sSubkeys)
            {
                RegistryKey regKeyComp = regKey.OpenSubKey(sSubkey);
                string[] sValueNames = regKeyComp.GetValueNames();
                foreach (string sValueName in sValueNames)
                {
                    if (sValueName == sProductSID)
                    {
                        arrComponents.Add(String.Format(@"{0}\{1}", sKey, sSubkey));
                        break;
                    }
                }
                regKeyComp.Close();
            }
            regKey.Close();
        }

        /// <summary>
        /// Deletes three fixed shortcuts and their folder, then one shortcut of the other family,
        /// under the Common Programs folder; each is removed only if present and logged after
        /// removal. Any exception ends the rest of this method and is logged, and Main still goes
        /// on to close the log.
        /// </summary>
        private static void RemoveObsoleteStartMenuItems()
        {
            try
            {
                string sKey = String.Format(@"{0}", sHKLMStartMenu);

                RegistryKey regKey = Registry.LocalMachine;
                regKey = regKey.OpenSubKey(sKey);

                // Shell Folders stores the folder path as a string value, so ToString yields the
                // path.
                object o = regKey.GetValue("Common Programs");
                string sStartMenu = o.ToString();

                string sFile;

                // Remove old StorageX start menu items - do not touch executibles
                sFile = String.Format(@"{0}\{1}", sStartMenu, @"Galvevik\Tapestry StorageX\ReadMe.lnk");
                if (File.Exists(sFile)) 
                {
                    File.Delete(sFile);
                    Log(String.Format("Removing shortcut {0}...", sFile));
                }

                sFile = String.Format(@"{0}\{1}", sStartMenu, @"Galvevik\Tapestry StorageX\Help.lnk");
                if (File.Exists(sFile))
                {
                    File.Delete(sFile);
                    Log(String.Format("Removing shortcut {0}...", sFile));
                }

                sFile = String.Format(@"{0}\{1}", sStartMenu, @"Galvevik\Tapestry StorageX\Tapestry StorageX Client.lnk");
                if (File.Exists(sFile))
                {
                    File.Delete(sFile);
                    Log(String.Format("Removing shortcut {0}...", sFile));
                }

                // Directory.Delete without the recursive flag throws IOException when the folder
                // still holds anything, for example a shortcut not listed above; the catch then
                // logs it and the last shortcut below is not reached.
                string sDir = String.Format(@"{0}\{1}", sStartMenu, @"Galvevik\Tapestry StorageX");
                if (Directory.Exists(sDir))
                {
                    Directory.Delete(sDir);
                    Log(String.Format("Removing shortcut folder {0}...", sDir));
                }

                // Remove old start menu item of VFM

                sFile = String.Format(@"{0}\{1}", sStartMenu, @"Network Appliance\Virtual File Manager\Virtual File Manager.lnk");
                if (File.Exists(sFile))
                {
                    File.Delete(sFile);
                    Log(String.Format("Removing shortcut {0}...", sFile));
                }
            }
            catch (Exception e)
            {
                Log("");
                Log("Unexpected Exception in RemoveObsoleteStartMenuItems:");
                Log(e.ToString());
                Log("");
                Log("Stack Trace:");
                Log(e.StackTrace);
            }

        }

        /// <summary>
        /// Each subkey under the UpgradeCodes tree is an upgrade code whose value names are product
        /// SIDs. Values naming a product being removed are deleted, and any subkey then left
        /// without values is deleted too, including one that held none to begin with.
        /// </summary>
        private static void ProcessUpgradeCodes(
            RegistryKey regKeyRoot,
            string sUpgradeCodesSubkey,
            ref SortedList<string, ProductInfo> slDeleteProductSID
            )
        {
            // Opened writable, and each upgrade-code subkey below is opened writable too, so its
            // values can be deleted.
            RegistryKey regKeyUpgradeCodes = regKeyRoot.OpenSubKey(sUpgradeCodesSubkey, true);

            string[] sSubkeys = regKeyUpgradeCodes.GetSubKeyNames();

            foreach (string sSubkey in sSubkeys)
            {
                RegistryKey regKeyVer = regKeyUpgradeCodes.OpenSubKey(sSubkey, true);

                string[] sValueNames = regKeyVer.GetValueNames();

                foreach (string sValueName in sValueNames)
                {
                    if (slDeleteProductSID.ContainsKey(sValueName))
                    {
                        DeleteValue(regKeyVer, sValueName);
                    }
                }

                // If the subkey has no value left in it, go ahead and delete the key
                if (regKeyVer.ValueCount == 0)
                {
                    // Deleted through the parent path and subkey name, which opens the parent
                    // again.
                    DeleteRegistry(regKeyRoot, sUpgradeCodesSubkey, sSubkey);
                }
            }
        }

        /// <summary>
        /// Logs the full key path as deleted before acting, so a simulated run logs the same lines
        /// as a real one. It then removes the whole subtree; a missing subkey throws
        /// ArgumentException, which is ignored.
        /// </summary>
        private static void DeleteRegistry(RegistryKey regKeyRoot, string sParentKey, string sSubkeyName)
        {
            Log(String.Format(@"Deleted registry key {0}\{1}\{2}.", regKeyRoot.Name, sParentKey, sSubkeyName));

            RegistryKey regKey = regKeyRoot.OpenSubKey(sParentKey, true);

            if (!g_SimulateOnly) {
                try
                {
                    regKey.DeleteSubKeyTree(sSubkeyName);
                }
                catch (System.ArgumentException ae) {}
            }

            if (regKey != null) regKey.Close();
        }

        /// <summary>
        /// Splits a full path at its last backslash, so
        /// "SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Foo" becomes parent "...\Uninstall"
        /// and name "Foo". A path with no backslash, or with one only at index 0, is ignored
        /// without logging.
        /// </summary>
        private static void DeleteRegistry(RegistryKey regKeyRoot, string sKey)
        {
            int iPos = sKey.LastIndexOf(@"\");

            if (iPos > 0)
            {
                string sParentKey = sKey.Substring(0, iPos);
                string sName = sKey.Substring(iPos+1); 

                DeleteRegistry(regKeyRoot, sParentKey, sName);
            }
        }

        /// <summary>
        /// Logs first; in a real run a failure from the registry call is not caught here and
        /// reaches the caller, and in Main that ends the run through its catch.
        /// </summary>
        private static void DeleteValue(RegistryKey regKey, string sValue)
        {
            Log(String.Format(@"Deleted registry value {0} in {1}.", sValue, regKey.Name));
            if (!g_SimulateOnly) 
            {
                regKey.DeleteValue(sValue);
            }
        }

        /// <summary>
        /// Writes only to the log file, never to the console, and flushes each line so the log
        /// stays complete if a later step throws.
        /// </summary>
        private static void Log(string s)
        {
            if (g_LogFileStreamWriter != null)
            {
                // Log to log file
                g_LogFileStreamWriter.WriteLine(s);
                g_LogFileStreamWriter.Flush();
            }
        }

        /// <summary>
        /// Only sAllUserSID gets a name; any other SID is returned unchanged for display.
        /// </summary>
        private static string GetUsername(string sSID)
        {
            if (sSID == sAllUserSID) return "All Users";

            return sSID;
        }
    }
}
