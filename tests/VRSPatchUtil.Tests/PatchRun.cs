/*
 * Lets a test run VRSPatchUtil.exe as a separate mono process against a private Root folder. The
 * child's temp variables point at Root/temp, where it writes VRSPatchUtil.log and VRSUpdate.ini,
 * and MONO_REGISTRY_PATH points at Root/registry. SetValue and GetValue read and write that
 * registry's files directly as XML, without going through the registry API.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace VRSPatchUtil.Tests
{
    /// <summary>
    /// Runs the built VRSPatchUtil.exe as the patch installer does, under Mono, with a temp
    /// folder and a registry folder of its own; both are deleted on dispose.
    /// </summary>
    public sealed class PatchRun : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps each run's files apart from every other run.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "VRSPatchUtil.Tests." + Guid.NewGuid().ToString("N"));

        public PatchRun()
        {
            Directory.CreateDirectory(Temp);
        }

        public string Temp { get { return Path.Combine(Root, "temp"); } }
        public string Ini { get { return Path.Combine(Temp, "VRSUpdate.ini"); } }
        /// <summary>
        /// Read from disk on each get, so it shows the latest run; it throws if no run has written
        /// the log yet.
        /// </summary>
        public string Log { get { return File.ReadAllText(Path.Combine(Temp, "VRSPatchUtil.log")); } }

        /// <summary>Writes one string value into an HKLM key of Mono's registry files.</summary>
        public void SetValue(string strKey, string strName, string strValue)
        {
            string strDir = KeyDir(strKey);
            Directory.CreateDirectory(strDir);
            // Saves values.xml from scratch, so after this call the key holds only this one value.
            new XElement("values", new XElement("value", new XAttribute("name", strName), new XAttribute("type", "string"), strValue))
                .Save(Path.Combine(strDir, "values.xml"));
        }

        public string GetValue(string strKey, string strName)
        {
            // Gives null when no value of that name exists, and throws when the key has no
            // values.xml.
            return XDocument.Load(Path.Combine(KeyDir(strKey), "values.xml")).Root.Elements("value")
                .Where(v => (string)v.Attribute("name") == strName).Select(v => v.Value).SingleOrDefault();
        }

        public int Run(params string[] args)
        {
            string strExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VRSPatchUtil.exe");
            // Arguments are joined with spaces and not quoted, so each must be free of spaces.
            ProcessStartInfo oInfo = new ProcessStartInfo("mono", "\"" + strExe + "\" " + string.Join(" ", args));
            oInfo.UseShellExecute = false;
            // Mono reads TMPDIR for the temp path; temp is set as well. MONO_IOMAP=all lets
            // Windows-style paths and case differences resolve on a case-sensitive file system.
            oInfo.Environment["temp"] = Temp;
            oInfo.Environment["TMPDIR"] = Temp;
            oInfo.Environment["MONO_IOMAP"] = "all";
            oInfo.Environment["MONO_REGISTRY_PATH"] = Path.Combine(Root, "registry");
            using (Process oProcess = Process.Start(oInfo))
            {
                // Output is not redirected, so waiting needs no draining of pipes.
                oProcess.WaitForExit();
                return oProcess.ExitCode;
            }
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }

        private string KeyDir(string strKey)
        {
            // Each key is a chain of lower-case folders under the hive; for example
            // Software\Galtarix\Condor becomes
            // Root/registry/LocalMachine/software/galtarix/condor.
            return Path.Combine(Root, "registry", "LocalMachine", strKey.ToLowerInvariant().Replace('\\', '/'));
        }
    }
}
