// Stand-in for System.EnterpriseServices.Internal.Publish, for Mono off Windows, where the
// framework's throws NotImplementedException: it hands the GAC work on to Mono's gacutil, which
// installs into and removes from Mono's real GAC.
using System.Diagnostics;
using System.Reflection;

namespace System.EnterpriseServices.Internal
{
    public class Publish
    {
        public void GacInstall(string strAssemblyPath)
        {
            Gacutil("-i \"" + strAssemblyPath + "\"");
        }

        public void GacRemove(string strAssemblyPath)
        {
            Gacutil("-u \"" + AssemblyName.GetAssemblyName(strAssemblyPath).FullName + "\"");
        }

        private static void Gacutil(string strArguments)
        {
            ProcessStartInfo oInfo = new ProcessStartInfo("gacutil", strArguments);
            oInfo.UseShellExecute = false;
            oInfo.RedirectStandardOutput = true;
            using (Process oProcess = Process.Start(oInfo))
            {
                oProcess.StandardOutput.ReadToEnd();
                oProcess.WaitForExit();
            }
        }
    }
}
