/*
 * Each test seeds Windows Installer registration keys for several versions of one product, starts
 * the cleaner with command-line options and a log path, and then asserts which keys, values, log
 * lines and console text remain. SeedProduct and SeedUninstall build the keys, Dump takes
 * whole-registry snapshots to prove that a run changed nothing, and Run captures console output.
 * The constructor gives each test a fresh temporary folder and an empty key skeleton, and Dispose
 * removes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Microsoft.Win32;
using Xunit;

namespace SXInstallCleaner.Tests
{
    /// <summary>
    /// Runs the cleaner's entry point in this process against Mono's registry, seeded the way an
    /// installer leaves it. Every test resets the keys it seeds.
    /// </summary>
    public class CleanerTests : IDisposable
    {
        private const string sInstaller = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer";
        /// <summary>
        /// Products and components are seeded under the per-user installer data of the S-1-5-18
        /// account.
        /// </summary>
        private const string sUserData = sInstaller + @"\UserData\S-1-5-18";
        private const string sUninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        /// <summary>
        /// Upgrade codes are kept in two HKLM locations; the HKCR Installer\UpgradeCodes copy is
        /// seeded separately.
        /// </summary>
        private static readonly string[] sUpgradeCodes = { @"SOFTWARE\Classes\Installer\UpgradeCodes", sInstaller + @"\UpgradeCodes" };

        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own folder and log
        /// file.
        /// </summary>
        private readonly string m_sDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly string m_sLog;

        public CleanerTests()
        {
            Directory.CreateDirectory(m_sDir);
            m_sLog = System.IO.Path.Combine(m_sDir, "cleaner.log");
            // Passing false lets the delete skip a tree that is missing, so the first run on a
            // clean registry doesn't throw.
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE", false);
            Registry.ClassesRoot.DeleteSubKeyTree("Installer", false);
            // The parent keys are recreated empty so that each location exists even when a test
            // writes no product under it.
            foreach (string sKey in new string[] { sUserData + @"\Products", sUserData + @"\Components", sUninstall, sUpgradeCodes[0], sUpgradeCodes[1] })
                Registry.LocalMachine.CreateSubKey(sKey).Close();
            Registry.ClassesRoot.CreateSubKey(@"Installer\UpgradeCodes").Close();
        }

        public void Dispose()
        {
            Directory.Delete(m_sDir, true);
        }

        private static void SetValue(RegistryKey root, string sKey, string sName)
        {
            // Stores an empty string under a value whose name carries the data, here a product id;
            // the tests read these names back through ValueNames.
            using (RegistryKey key = root.CreateSubKey(sKey)) key.SetValue(sName, "");
        }

        private static void SeedProduct(string sId, string sVersion, string sUpgradeCode, params string[] arrComponents)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(sUserData + @"\Products\" + sId + @"\InstallProperties"))
            {
                key.SetValue("DisplayName", "GaldaLor VFM");
                key.SetValue("DisplayVersion", sVersion);
                key.SetValue("Publisher", "IBM");
            }
            foreach (string sComponent in arrComponents)
                SetValue(Registry.LocalMachine, sUserData + @"\Components\" + sComponent, sId);
            foreach (string sKey in new string[] { @"Installer\Features\", @"Installer\Products\" })
            {
                Registry.ClassesRoot.CreateSubKey(sKey + sId).Close();
                Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Classes\" + sKey + sId).Close();
            }
            SetValue(Registry.ClassesRoot, @"Installer\UpgradeCodes\" + sUpgradeCode, sId);
            foreach (string sKey in sUpgradeCodes)
                SetValue(Registry.LocalMachine, sKey + @"\" + sUpgradeCode, sId);
        }

        /// <summary>
        /// The key name (e2, e3) shares nothing with the product ids, so in these tests an entry is
        /// tied to a product only by its DisplayVersion.
        /// </summary>
        private static void SeedUninstall(string sKey, string sVersion)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(sUninstall + @"\" + sKey))
            {
                key.SetValue("DisplayName", "GaldaLor VFM");
                key.SetValue("DisplayVersion", sVersion);
                key.SetValue("Publisher", "IBM");
            }
        }

        private static bool Exists(RegistryKey root, string sKey)
        {
            // OpenSubKey returns null for a missing key, and a using statement accepts a null
            // resource.
            using (RegistryKey key = root.OpenSubKey(sKey)) return key != null;
        }

        private static string[] ValueNames(RegistryKey root, string sKey)
        {
            // Returns null for a missing key, so an Assert.Equal against an array fails instead of
            // throwing here.
            using (RegistryKey key = root.OpenSubKey(sKey)) return key == null ? null : key.GetValueNames();
        }

        /// <summary>Every key and value under both roots, one line each.</summary>
        private static string Dump()
        {
            StringBuilder sb = new StringBuilder();
            Dump(Registry.LocalMachine.OpenSubKey("SOFTWARE"), sb);
            Dump(Registry.ClassesRoot.OpenSubKey("Installer"), sb);
            return sb.ToString();
        }

        /// <summary>
        /// Depth first: a key's name, then its values as name=value, then each subkey, so any
        /// added, removed or changed key or value changes the text.
        /// </summary>
        private static void Dump(RegistryKey key, StringBuilder sb)
        {
            sb.AppendLine(key.Name);
            foreach (string sName in key.GetValueNames())
                sb.AppendLine("  " + sName + "=" + key.GetValue(sName));
            foreach (string sSub in key.GetSubKeyNames())
                Dump(key.OpenSubKey(sSub), sb);
        }

        private static string Run(params string[] args)
        {
            // Console.Out is restored in finally even when the entry point throws, so one failing
            // test doesn't swallow the output of later ones.
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // Invokes the cleaner's Main with args as its only parameter; an exception from
                // Main arrives wrapped in TargetInvocationException.
                Assembly.Load("SXInstallCleaner").EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        private void SeedTwoVersions()
        {
            // Two versions under one upgrade code: the tests expect the older a1 to be removed and
            // a2 to be kept.
            SeedProduct("a1", "6.0.1.0", "u1", "c1");
            SeedProduct("a2", "6.1.0.0", "u1", "c2");
        }

        [Fact]
        public void CleanRemovesOlderVersionsAndKeepsTheNewest()
        {
            SeedProduct("a1", "6.0.1.0", "uold", "c1", "cshared");
            SeedProduct("a2", "6.1.0.0", "unew", "c2", "cshared");
            SeedProduct("a3", "6.2.0.0", "unew", "c3", "cshared");
            // Only the 6.1 and 6.2 versions get Uninstall entries: e2 must go with a2, and e3 must
            // stay with a3.
            SeedUninstall("e2", "6.1.0.0");
            SeedUninstall("e3", "6.2.0.0");

            Run("-l", m_sLog);

            foreach (string sOld in new string[] { "a1", "a2" })
            {
                Assert.False(Exists(Registry.LocalMachine, sUserData + @"\Products\" + sOld));
                Assert.False(Exists(Registry.ClassesRoot, @"Installer\Features\" + sOld));
                Assert.False(Exists(Registry.ClassesRoot, @"Installer\Products\" + sOld));
                Assert.False(Exists(Registry.LocalMachine, @"SOFTWARE\Classes\Installer\Features\" + sOld));
                Assert.False(Exists(Registry.LocalMachine, @"SOFTWARE\Classes\Installer\Products\" + sOld));
            }
            Assert.True(Exists(Registry.LocalMachine, sUserData + @"\Products\a3\InstallProperties"));
            Assert.True(Exists(Registry.ClassesRoot, @"Installer\Features\a3"));
            Assert.True(Exists(Registry.ClassesRoot, @"Installer\Products\a3"));
            Assert.True(Exists(Registry.LocalMachine, @"SOFTWARE\Classes\Installer\Features\a3"));
            Assert.True(Exists(Registry.LocalMachine, @"SOFTWARE\Classes\Installer\Products\a3"));

            Assert.False(Exists(Registry.LocalMachine, sUninstall + @"\e2"));
            Assert.True(Exists(Registry.LocalMachine, sUninstall + @"\e3"));

            // Component keys that listed only removed products are deleted, while the shared key
            // survives with just a3's value.
            Assert.False(Exists(Registry.LocalMachine, sUserData + @"\Components\c1"));
            Assert.False(Exists(Registry.LocalMachine, sUserData + @"\Components\c2"));
            Assert.Equal(new string[] { "a3" }, ValueNames(Registry.LocalMachine, sUserData + @"\Components\c3"));
            Assert.Equal(new string[] { "a3" }, ValueNames(Registry.LocalMachine, sUserData + @"\Components\cshared"));

            // uold listed only a1, so its key is deleted outright; unew keeps only a3 in all three
            // locations.
            Assert.False(Exists(Registry.ClassesRoot, @"Installer\UpgradeCodes\uold"));
            Assert.Equal(new string[] { "a3" }, ValueNames(Registry.ClassesRoot, @"Installer\UpgradeCodes\unew"));
            foreach (string sKey in sUpgradeCodes)
            {
                Assert.False(Exists(Registry.LocalMachine, sKey + @"\uold"));
                Assert.Equal(new string[] { "a3" }, ValueNames(Registry.LocalMachine, sKey + @"\unew"));
            }

            // The log names every version found, removes only the two older ones, and records the
            // Uninstall deletion with its full HKEY_LOCAL_MACHINE path.
            string sLog = File.ReadAllText(m_sLog);
            foreach (string sVersion in new string[] { "6.0.1.0", "6.1.0.0", "6.2.0.0" })
                Assert.Matches(String.Format(@"Found \(.+\) GaldaLor VFM \[{0}\]", sVersion), sLog);
            Assert.Contains("Removing GaldaLor VFM [6.0.1.0]...", sLog);
            Assert.Contains("Removing GaldaLor VFM [6.1.0.0]...", sLog);
            Assert.DoesNotContain("Removing GaldaLor VFM [6.2.0.0]...", sLog);
            Assert.Contains(@"Deleted registry key HKEY_LOCAL_MACHINE\" + sUninstall + @"\e2.", sLog);
        }

        [Fact]
        public void CleanLeavesClassesKeysOfVersionsUpTo56()
        {
            // b1 at 5.6 loses its UserData entry yet keeps its Features and Products keys, while
            // b2 at 5.7 loses them; b3 is the newest and is kept.
            SeedProduct("b1", "5.6.0.0", "u1", "c1");
            SeedProduct("b2", "5.7.0.0", "u1", "c2");
            SeedProduct("b3", "6.0.0.0", "u1", "c3");

            Run("-l", m_sLog);

            Assert.False(Exists(Registry.LocalMachine, sUserData + @"\Products\b1"));
            Assert.True(Exists(Registry.ClassesRoot, @"Installer\Features\b1"));
            Assert.True(Exists(Registry.LocalMachine, @"SOFTWARE\Classes\Installer\Products\b1"));
            Assert.False(Exists(Registry.ClassesRoot, @"Installer\Features\b2"));
            Assert.False(Exists(Registry.LocalMachine, @"SOFTWARE\Classes\Installer\Products\b2"));
        }

        [Fact]
        public void CleanGoesOnPastAUserWithoutProductsAndARepeatedVersion()
        {
            SeedTwoVersions();
            Registry.LocalMachine.CreateSubKey(sInstaller + @"\UserData\S-1-5-21-1\Components").Close();
            Registry.LocalMachine.CreateSubKey(sInstaller + @"\UserData\S-1-5-21-2\Components").Close();
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(sInstaller + @"\UserData\S-1-5-21-2\Products\a1\InstallProperties"))
            {
                key.SetValue("DisplayName", "GaldaLor VFM");
                key.SetValue("DisplayVersion", "6.0.1.0");
                key.SetValue("Publisher", "IBM");
            }

            Run("-l", m_sLog);

            Assert.Contains("Removing GaldaLor VFM [6.0.1.0]...", File.ReadAllText(m_sLog));
            Assert.False(Exists(Registry.ClassesRoot, @"Installer\Products\a1"));
            Assert.True(Exists(Registry.ClassesRoot, @"Installer\Products\a2"));
        }

        [Fact]
        public void SimulateLogsTheSameLinesAndChangesNothing()
        {
            SeedTwoVersions();
            // This snapshot must still match after the simulated run.
            string sBefore = Dump();
            string sSimulatedLog = System.IO.Path.Combine(m_sDir, "simulated.log");

            Run("-s", "-l", sSimulatedLog);

            Assert.Equal(sBefore, Dump());
            // The real run must change the registry, which shows that the unchanged snapshot came
            // from -s and not from having nothing to remove.
            Run("-l", m_sLog);
            Assert.NotEqual(sBefore, Dump());
            // A key emptied by a real removal is deleted after it, so the real log has those lines
            // on top of every simulated one.
            string[] arrSimulated = File.ReadAllLines(sSimulatedLog);
            Assert.Contains("Removing GaldaLor VFM [6.0.1.0]...", arrSimulated);
            Assert.Contains(arrSimulated, s => s.StartsWith("Deleted registry value a1 in"));
            Assert.Subset(new HashSet<string>(File.ReadAllLines(m_sLog)), new HashSet<string>(arrSimulated));
        }

        [Fact]
        public void LogIsAppendedAndAnInvalidLogPathChangesNothing()
        {
            SeedTwoVersions();
            // This earlier line must still open the log after a later valid run.
            File.WriteAllText(m_sLog, "earlier run" + Environment.NewLine);
            string sBefore = Dump();
            // The log path points into a folder that doesn't exist.
            string sBadLog = System.IO.Path.Combine(m_sDir, "missing", "cleaner.log");

            string sOutput = Run("-l", sBadLog);

            // The console shows only this error line, and the registry is left untouched.
            Assert.Equal(String.Format("ERROR: Invalid log file path <{0}>", sBadLog), sOutput.Trim());
            Assert.Equal(sBefore, Dump());
            Run("-l", m_sLog);
            string sLog = File.ReadAllText(m_sLog);
            Assert.StartsWith("earlier run", sLog);
            Assert.Contains("GaldaLor VFM [6.0.1.0]", sLog);
        }

        /// <summary>
        /// Each case is rejected: -? given after the log option, an unknown -x, or -s repeated.
        /// </summary>
        [Theory]
        [InlineData("-l", "LOG", "-?")]
        [InlineData("-x", "-l", "LOG")]
        [InlineData("-s", "-l", "LOG", "-s")]
        public void UsageIsPrintedAndNothingChanges(params string[] args)
        {
            SeedTwoVersions();
            string sBefore = Dump();

            // LOG is swapped for the test's own log path, so the final check looks for the right
            // file.
            string sOutput = Run(Array.ConvertAll(args, s => s == "LOG" ? m_sLog : s));

            // The usage text opens with its title line and then the syntax line, and neither the
            // registry nor the log is touched.
            Assert.StartsWith("Usage:" + Environment.NewLine + "SXInstallCleaner [-s] [-l <logfile>] [-?]", sOutput);
            Assert.Equal(sBefore, Dump());
            Assert.False(File.Exists(m_sLog));
        }
    }
}
