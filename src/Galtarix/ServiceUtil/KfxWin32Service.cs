/*
 * Carries the properties of one Windows service as plain public fields; the constructor sets only
 * Name, and ServiceUtil.GetServiceInfo copies the rest from a WMI Win32_Service object.
 */
namespace Galtarix.ServiceUtil
{
    class KfxWin32Service
    {
        public bool AcceptPause = false;
        public bool AcceptStop = false;
        public string Description = null;
        public bool DesktopInteract = false;
        public string DisplayName = null;
        public uint ExitCode = 0;
        public string Name = null;
        public string PathName = null;
        public uint ProcessID = 0;
        /// <summary>
        /// GetServiceInfo does not read this property, so it stays 0.
        /// </summary>
        public uint ServiceSpecificExitCode = 0;
        public string State = null;
        public string Status = null;
        public string StartName = null;
        public string StartMode = null;
        public bool Started = false;
        public string ServiceType = null;
        public string SystemName = null;
        public uint WaitHint = 0;

        public KfxWin32Service(string strServiceName)
        {
            Name = strServiceName;
        }

    }
}
