// Stand-in for the Windows service manager (System.ServiceProcess), for Mono off Windows, which
// has none. A service is a key of HKLM\SYSTEM\CurrentControlSet\Services in Mono's registry, as
// Windows keeps it; its current state is the value CurrentState (a ServiceControllerStatus),
// none meaning stopped. Starting or stopping a service only changes that state.
using System.Linq;
using System.Threading;
using Microsoft.Win32;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7,
    }

    public class TimeoutException : SystemException
    {
        public TimeoutException(string strMessage) : base(strMessage)
        {
        }
    }

    public class ServiceController : IDisposable
    {
        internal const string c_strServicesKey = @"SYSTEM\CurrentControlSet\Services";
        internal const string c_strCurrentState = "CurrentState";
        private const int c_nDisabledStart = 4;

        public ServiceController(string strName)
        {
            ServiceName = strName;
        }

        public string ServiceName { get; private set; }

        /// <summary>Read from the registry each time, so nothing is cached.</summary>
        public ServiceControllerStatus Status
        {
            get
            {
                using (RegistryKey oKey = OpenKey(false))
                    return (ServiceControllerStatus)(int)oKey.GetValue(c_strCurrentState, (int)ServiceControllerStatus.Stopped);
            }
        }

        public bool CanStop
        {
            get { return Status == ServiceControllerStatus.Running; }
        }

        public static ServiceController[] GetServices()
        {
            using (RegistryKey oKey = Registry.LocalMachine.OpenSubKey(c_strServicesKey))
            {
                if (oKey == null)
                    return new ServiceController[0];
                return oKey.GetSubKeyNames().Select(strName => new ServiceController(strName)).ToArray();
            }
        }

        /// <summary>
        /// Empty here, unlike System.ServiceProcess, where Refresh drops cached values; in this
        /// stub Status rereads the registry on every get.
        /// </summary>
        public void Refresh()
        {
        }

        public void Start()
        {
            using (RegistryKey oKey = OpenKey(true))
            {
                if ((int)oKey.GetValue("Start", 0) == c_nDisabledStart)
                    throw new InvalidOperationException(string.Format("Cannot start service {0}: it is disabled.", ServiceName));
                oKey.SetValue(c_strCurrentState, (int)ServiceControllerStatus.Running, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// Only writes Stopped, with no check of the current state, whereas the real class asks the
        /// service manager and throws if the service is not running.
        /// </summary>
        public void Stop()
        {
            using (RegistryKey oKey = OpenKey(true))
                oKey.SetValue(c_strCurrentState, (int)ServiceControllerStatus.Stopped, RegistryValueKind.DWord);
        }

        public void WaitForStatus(ServiceControllerStatus eDesired, TimeSpan tsTimeout)
        {
            DateTime oEnd = DateTime.UtcNow + tsTimeout;
            while (Status != eDesired)
            {
                if (DateTime.UtcNow >= oEnd)
                    throw new TimeoutException(string.Format("Service {0} did not reach {1} in time.", ServiceName, eDesired));
                Thread.Sleep(250);
            }
        }

        public void Dispose()
        {
        }

        internal RegistryKey OpenKey(bool bWritable)
        {
            RegistryKey oKey = Registry.LocalMachine.OpenSubKey(c_strServicesKey + @"\" + ServiceName, bWritable);
            if (oKey == null)
                throw new InvalidOperationException(string.Format("Service {0} was not found.", ServiceName));
            return oKey;
        }
    }
}
