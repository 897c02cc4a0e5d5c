// Stand-in for WMI (System.Management), for Mono off Windows, which has none: a Win32_Service
// object whose properties come from the service's key and state, as the ServiceController
// stand-in keeps them.
using System.Collections.Generic;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace System.Management
{
    public class ManagementObject : IDisposable
    {
        private static readonly string[] s_astrStartModes = { "Boot", "System", "Auto", "Manual", "Disabled" };
        private static readonly string[] s_astrStates = { "Unknown", "Stopped", "Start Pending", "Stop Pending", "Running", "Continue Pending", "Pause Pending", "Paused" };

        private readonly string m_strName;
        private readonly Dictionary<string, object> m_oProperties = new Dictionary<string, object>();

        /// <summary>Takes a path of the form Win32_Service.Name='name'.</summary>
        public ManagementObject(string strPath)
        {
            m_strName = Regex.Match(strPath, @"^Win32_Service\.Name='(.*)'$").Groups[1].Value;
        }

        /// <summary>Reads the service; throws InvalidOperationException when there is none.</summary>
        public void Get()
        {
            ServiceController oService = new ServiceController(m_strName);
            // Read before the key is opened here: Mono shares one handle among a key's opens.
            ServiceControllerStatus eStatus = oService.Status;
            bool bRunning = eStatus == ServiceControllerStatus.Running;
            using (RegistryKey oKey = oService.OpenKey(false))
            {
                int nStart = (int)oKey.GetValue("Start", 3);
                int nType = (int)oKey.GetValue("Type", 0x10);
                m_oProperties["PathName"] = oKey.GetValue("ImagePath");
                m_oProperties["DisplayName"] = oKey.GetValue("DisplayName");
                m_oProperties["Description"] = oKey.GetValue("Description");
                m_oProperties["StartName"] = oKey.GetValue("ObjectName");
                m_oProperties["StartMode"] = nStart >= 0 && nStart < s_astrStartModes.Length ? s_astrStartModes[nStart] : "Unknown";
                m_oProperties["ServiceType"] = (nType & 0x20) != 0 ? "Share Process" : "Own Process";
                m_oProperties["DesktopInteract"] = (nType & 0x100) != 0;
                m_oProperties["State"] = s_astrStates[(int)eStatus];
                m_oProperties["Started"] = bRunning;
                m_oProperties["AcceptStop"] = bRunning;
                m_oProperties["AcceptPause"] = false;
                m_oProperties["Status"] = "OK";
                m_oProperties["ExitCode"] = 0u;
                m_oProperties["ProcessID"] = 0u;
                m_oProperties["WaitHint"] = 0u;
                m_oProperties["SystemName"] = Environment.MachineName;
            }
        }

        public object GetPropertyValue(string strName)
        {
            return m_oProperties[strName];
        }

        public void Dispose()
        {
        }
    }
}
