/*
 * Tests KfxRegGacAsmUtil with ComSample.dll: registering records the COM class in the registry and
 * unregistering removes it, GAC install accepts only a suitable file, and GAC removal reports
 * whether anything was removed. It also checks that EmbededResourceUtil refuses an unknown
 * resource name. Registry keys are read through TestRegistry. GAC results are checked by listing
 * with gacutil, and a finally block uninstalls ComSample whatever happens.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

namespace VRSPatchUtil.Tests
{
    /// <summary>
    /// KfxRegGacAsmUtil and EmbededResourceUtil, with ComSample.dll, a strong-named test assembly
    /// that holds one COM class.
    /// </summary>
    public class AssemblyUtilTests
    {
        /// <summary>
        /// Folder of the test binaries, where ComSample.dll and VRSPatchUtil.exe are looked up.
        /// </summary>
        private static readonly string s_strBin = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string s_strComSample = Path.Combine(s_strBin, "ComSample.dll");

        /// <summary>
        /// Standard output is read to the end before WaitForExit, so a full pipe cannot stall
        /// gacutil.
        /// </summary>
        private static string Gacutil(string strArguments)
        {
            ProcessStartInfo oInfo = new ProcessStartInfo("gacutil", strArguments);
            oInfo.UseShellExecute = false;
            oInfo.RedirectStandardOutput = true;
            using (Process oProcess = Process.Start(oInfo))
            {
                string strOutput = oProcess.StandardOutput.ReadToEnd();
                oProcess.WaitForExit();
                return strOutput;
            }
        }

        [Fact]
        public void RegisterAssemblyRecordsItsComClassAndUnRegisterAssemblyRemovesIt()
        {
            // Built from the [Guid] on ComSample.Scanner, upper-cased inside braces.
            const string c_strClsid = @"CLSID\{5B0E7C2A-3F61-4D8E-9A47-1C2B3D4E5F60}";
            KfxRegGacAsmUtil oUtil = new KfxRegGacAsmUtil();

            oUtil.RegisterAssembly(s_strComSample);
            using (RegistryKey oKey = TestRegistry.ClassesRoot.OpenSubKey(c_strClsid))
            {
                Assert.Equal("ComSample.Scanner", oKey.GetValue("Class"));
                Assert.Equal(AssemblyName.GetAssemblyName(s_strComSample).FullName, oKey.GetValue("Assembly"));
                // CodeBase is expected as the file URI of ComSample.dll, which the
                // RegistrationServices in stubs writes only when the SetCodeBase flag is passed.
                Assert.Equal(new Uri(s_strComSample).AbsoluteUri, oKey.GetValue("CodeBase"));
            }

            oUtil.UnRegisterAssembly(s_strComSample);
            // OpenSubKey gives null once the CLSID key tree is deleted.
            Assert.Null(TestRegistry.ClassesRoot.OpenSubKey(c_strClsid));
        }

        [Fact]
        public void GacInstallTakesOnlyAStrongNamedFileAndGacRemoveTakesItOut()
        {
            KfxRegGacAsmUtil oUtil = new KfxRegGacAsmUtil();
            string strFullName = AssemblyName.GetAssemblyName(s_strComSample).FullName;
            try
            {
                // The full listing is taken first, so the test can show that the next two calls,
                // on the tool's own exe and on a missing file, leave the GAC unchanged.
                string strGac = Gacutil("-l");
                oUtil.GacInstall(Path.Combine(s_strBin, "VRSPatchUtil.exe"));
                oUtil.GacInstall(Path.Combine(s_strBin, "NoSuchAssembly.dll"));
                Assert.Equal(strGac, Gacutil("-l"));

                oUtil.GacInstall(s_strComSample);
                // Listing with a name shows only that assembly's entries; Contains checks the full
                // display name, including its version and public key token.
                Assert.Contains(strFullName, Gacutil("-l ComSample"));
                Assert.True(oUtil.GacRemove(strFullName));
                Assert.DoesNotContain(strFullName, Gacutil("-l ComSample"));
                // A display name that matches nothing installed makes GacRemove return false.
                Assert.False(oUtil.GacRemove("NoSuchAssembly, Version=1.0.0.0, Culture=neutral, PublicKeyToken=0123456789abcdef"));
            }
            finally
            {
                // Runs even when an assert fails, so ComSample is not left in the GAC; gacutil's
                // output is ignored here.
                Gacutil("-u \"" + strFullName + "\"");
            }
        }

        [Fact]
        public void ExtractEmbededResourceOfAnUnknownNameReturnsFalseAndLeavesTheFile()
        {
            string strDir = Path.Combine(Path.GetTempPath(), "VRSPatchUtil.Tests." + Guid.NewGuid().ToString("N"));
            string strFile = Path.Combine(strDir, "Scanner.xml");
            Directory.CreateDirectory(strDir);
            try
            {
                // A file with known text is written first, so the test can show that the failed
                // extraction neither overwrites nor deletes it.
                File.WriteAllText(strFile, "kept");
                Assert.False(new EmbededResourceUtil().ExtractEmbededResource("Scanner.xml", strDir));
                Assert.Equal("kept", File.ReadAllText(strFile));
            }
            finally
            {
                Directory.Delete(strDir, true);
            }
        }
    }
}
