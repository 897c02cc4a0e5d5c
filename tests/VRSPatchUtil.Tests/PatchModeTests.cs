/*
 * Runs VRSPatchUtil.exe in child processes through PatchRun and checks each mode by its exit code,
 * log text, temp ini and registry values. -PrePatchInst copies the SALicClient licence server path
 * into VRSUpdate.ini in the run's temp folder. -PostPatchInst writes that path back to the
 * registry when the ini is 19 minutes old but not when it is 21, and deletes the ini only when it
 * restores it. -PatchRemove with a prefix removes Updates.ini entries and their settings files. A
 * run without a mode switch exits with -1.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace VRSPatchUtil.Tests
{
    public class PatchModeTests
    {
        /// <summary>
        /// Registry key and value name of the licence server path that -PrePatchInst backs up and
        /// -PostPatchInst restores.
        /// </summary>
        private const string c_strLicClientKey = @"Software\Galtarix\SALicClient";
        private const string c_strUnc = "SharedLicenseServerFileUnc";

        [Fact]
        public void PrePatchInstBacksTheLicenceServerPathUpIntoTheTempIni()
        {
            using (PatchRun oRun = new PatchRun())
            {
                // The value goes straight into the registry files under the run's own folder,
                // which the child reads through MONO_REGISTRY_PATH.
                oRun.SetValue(c_strLicClientKey, c_strUnc, @"\\server\licence");
                Assert.Equal(0, oRun.Run("-PrePatchInst"));
                Assert.Equal(new[] { "[VRSUPDATE]", @"SharedLicenseServerFileUnc=\\server\licence" }, File.ReadAllLines(oRun.Ini));
                // The log must open with Begin, the exe name and version and one line per
                // argument, and close with the return value and an End line; any lines may come in
                // between.
                Assert.Matches(@"Begin\nVRSPatchUtil\.exe \[Version 1\.0\.0\.0\]\nargs\[0\]=-PrePatchInst\n(.*\n)*Returning 0\n.* End\n$", oRun.Log);
            }
        }

        [Fact]
        public void PrePatchInstWithNoValueWritesNoIniAndReturnsOne()
        {
            using (PatchRun oRun = new PatchRun())
            {
                // The first run finds no key at all and the second finds an empty value; both
                // return 1, and the second run shows that the switch is matched with a slash and
                // in lower case.
                Assert.Equal(1, oRun.Run("-PrePatchInst"));
                oRun.SetValue(c_strLicClientKey, c_strUnc, "");
                Assert.Equal(1, oRun.Run("/prepatchinst"));
                Assert.False(File.Exists(oRun.Ini));
            }
        }

        [Fact]
        public void PostPatchInstRestoresAFreshBackupButNotAnOldOne()
        {
            using (PatchRun oRun = new PatchRun())
            {
                oRun.SetValue(c_strLicClientKey, c_strUnc, @"\\server\licence");
                oRun.Run("-PrePatchInst");
                oRun.SetValue(c_strLicClientKey, c_strUnc, "changed by the patch");
                // Backdating the ini by 21 minutes makes the backup too old: the run still returns
                // 0, but the changed value stays and the ini is kept.
                File.SetLastWriteTime(oRun.Ini, DateTime.Now.AddMinutes(-21));
                Assert.Equal(0, oRun.Run("-PostPatchInst"));
                Assert.Equal("changed by the patch", oRun.GetValue(c_strLicClientKey, c_strUnc));
                Assert.True(File.Exists(oRun.Ini));

                // At 19 minutes the backup counts as fresh, so the saved path replaces the changed
                // value and the ini is removed.
                File.SetLastWriteTime(oRun.Ini, DateTime.Now.AddMinutes(-19));
                Assert.Equal(0, oRun.Run("-PostPatchInst"));
                Assert.Equal(@"\\server\licence", oRun.GetValue(c_strLicClientKey, c_strUnc));
                Assert.False(File.Exists(oRun.Ini));
            }
        }

        [Fact]
        public void PatchRemoveDeletesTheListedSettingsFilesThatExistAndTheirKeys()
        {
            // These files live under the machine's common application data folder, not under the
            // run's Root, so the finally block deletes what the test wrote and removes the
            // Galtarix folder only if the test created it.
            string strRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Galtarix");
            string strVrs = Path.Combine(strRoot, "Vrs"), strSettings = Path.Combine(strVrs, "Scanner Settings");
            string strUpdates = Path.Combine(strVrs, "Updates.ini");
            string[] astrFiles = { "a.xml", "b.xml", "c.xml" };
            bool bMadeRoot = !Directory.Exists(strRoot);
            Directory.CreateDirectory(strSettings);
            using (PatchRun oRun = new PatchRun())
            {
                try
                {
                    // Expected outcome: the P7 and p7.4 lines go, the latter written in lower case
                    // with spaces around the equals sign, and a.xml and b.xml are deleted with
                    // them; P7.2, whose file is missing, P7.5 and Q stay, and c.xml stays.
                    File.WriteAllText(strUpdates, "[ComponentUpdates]\nP7=a.xml\nP7.2=missing.xml\nP7.5=c.xml\np7.4 = b.xml\nQ=c.xml\n");
                    foreach (string strFile in astrFiles)
                        File.WriteAllText(Path.Combine(strSettings, strFile), "");
                    // The prefix to remove is passed as a second argument after the mode switch.
                    Assert.Equal(0, oRun.Run("-PostPatchInst", "-PatchRemove:P7"));
                    Assert.Equal(new[] { "[ComponentUpdates]", "P7.2=missing.xml", "P7.5=c.xml", "Q=c.xml" }, File.ReadAllLines(strUpdates));
                    Assert.Equal(new[] { "c.xml" }, Directory.GetFiles(strSettings).Select(Path.GetFileName));
                    Assert.Contains("PatchRemove: P7\n", oRun.Log);
                }
                finally
                {
                    File.Delete(strUpdates);
                    foreach (string strFile in astrFiles)
                        File.Delete(Path.Combine(strSettings, strFile));
                    if (bMadeRoot)
                        Directory.Delete(strRoot, true);
                }
            }
        }

        [Fact]
        public void PostPatchInstRunsVRSInstallUtilFromTheCondorBinFolder()
        {
            using (PatchRun oRun = new PatchRun())
            {
                // The Condor install path is read from the registry; with bin present but no
                // VRSInstallUtil.exe in it, the run logs an execution error and still returns 0.
                string strBin = Path.Combine(oRun.Root, "Condor", "bin");
                Directory.CreateDirectory(strBin);
                oRun.SetValue(@"Software\Galtarix\Condor", "Path", Path.Combine(oRun.Root, "Condor"));
                Assert.Equal(0, oRun.Run("-PostPatchInst"));
                Assert.Contains("Error while executing \"" + Path.Combine(strBin, "VRSInstallUtil.exe") + "\": ", oRun.Log);
                Assert.DoesNotContain("Updated GaltarixVersion.", oRun.Log);

                // Once VRSInstallUtil.exe is copied in from the test binaries, the same run logs
                // the GaltarixVersion update.
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VRSInstallUtil.exe"), Path.Combine(strBin, "VRSInstallUtil.exe"));
                Assert.Equal(0, oRun.Run("-PostPatchInst"));
                Assert.Contains("Updated GaltarixVersion.", oRun.Log);
            }
        }

        [Fact]
        public void NoModeSwitchIsLoggedAndExitsWithMinusOne()
        {
            using (PatchRun oRun = new PatchRun())
            {
                // A return value of -1 reaches the parent as 255, because on Unix a process exit
                // status keeps only its low eight bits.
                Assert.Equal(255, oRun.Run("-PatchRemove:P7"));
                Assert.Matches(@"Begin\n.*\nargs\[0\]=-PatchRemove:P7\nReturning -1\n.* End\n$", oRun.Log);
            }
        }
    }
}
