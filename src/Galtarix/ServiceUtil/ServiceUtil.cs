/*
 * Finds the Windows service whose executable matches a given file and stops it, and also starts or
 * stops services by name. FindAndStopServiceByExecutable walks every installed service and reads
 * its command line through GetServiceInfo, which does a fresh WMI lookup. It cuts the executable
 * path out of that command line and compares it with the target's full and 8.3 short forms. The
 * first match is stopped through StopService and ends the search. StartService and StopService
 * each wrap a ServiceController, refresh its status and wait at most two minutes for the target
 * state, reporting through a ref flag whether the service was already in it.
 */
using System;
using System.ServiceProcess;
using System.Runtime.InteropServices;
using System.Text;

namespace Galtarix.ServiceUtil
{
    class ServiceUtil
    {
        #region Constants

        // service start constants
        private const int cm_AUTOMATIC_START = 2;
        private const int cm_MANUAL_START = 3;
        private const int cm_DISABLED_START = 4;

        #endregion

        #region DLL Imports

        /// <summary>
        /// Writes the 8.3 short form of longPath into the supplied buffer of bufferSize characters.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern int GetShortPathName(
            string longPath, [MarshalAs(UnmanagedType.LPTStr)]StringBuilder strShortPath, [MarshalAs(UnmanagedType.U4)]int bufferSize);

        #endregion

        /// <summary>
        /// Returns true once a service's executable matches strExecutable, after asking StopService
        /// to stop it; the result of that stop is not part of the return value. strServiceName is
        /// written only on a match, and bSalServerAlreadyStopped is passed straight through to
        /// StopService. When bTryShortPath is set, each service's own path is also shortened before
        /// the comparison.
        /// </summary>
        public bool FindAndStopServiceByExecutable(string strExecutable, ref string strServiceName, ref bool bSalServerAlreadyStopped, bool bTryShortPath)
        {
            string strMatchedPath = null;
            // Save the 8.3 format path to DOCS in a StringBuilder
            const int cm_maxPath = 256;
            string strShortPath;
            // 256 characters is the buffer size passed to both GetShortPathName calls.
            StringBuilder sbShortPath = new StringBuilder(cm_maxPath);
            GetShortPathName(strExecutable, sbShortPath, cm_maxPath);
            strShortPath = sbShortPath.ToString();
            
            ServiceController[] aServices = ServiceController.GetServices();
            
            for (int iIndex = 0; iIndex < aServices.Length; iIndex++)
            {
                ServiceController oService = aServices[iIndex];
                // Each controller is disposed at the end of its own iteration, including
                // iterations left early by continue.
                using (oService)
                {
                    // Of the seven ServiceControllerStatus values, only StartPending and
                    // ContinuePending reach this continue, so stopped, stopping, paused and
                    // running services are all examined.
                    if (oService.Status != ServiceControllerStatus.Stopped && 
                        oService.Status != ServiceControllerStatus.StopPending &&
                        oService.Status != ServiceControllerStatus.Paused &&
                        oService.Status != ServiceControllerStatus.PausePending &&
                        oService.Status != ServiceControllerStatus.Running)
                        continue;

                    // Get as much info about the service as we can.
                    string[] astrNames = null;
                    string strSvcPathName = string.Empty;
                    // oServiceInfo is used further down only after a non-empty PathName came from
                    // it, so those uses never see it null.
                    KfxWin32Service oServiceInfo = GetServiceInfo(oService);

                    if (oServiceInfo != null)
                    {
                        strSvcPathName = oServiceInfo.PathName;
                    }

                    if (string.IsNullOrEmpty(strSvcPathName))
                        continue;

                    // Trim the whitespace
                    strSvcPathName = strSvcPathName.Trim();

                    // A path that still begins with a quote is split on quotes with empty pieces
                    // dropped; the first piece is the executable and the rest are arguments.
                    if (strSvcPathName.StartsWith("\""))
                    {
                        // service path starts w/ quoted launcher i.e.: "path + File.Exe" -params
                        astrNames = strSvcPathName.Split("\"".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                    }
                    else// .Exe is at the end of exe path string i.e.: path + File.Exe -param
                    {
                        int nExe = -1;
                        // Otherwise the executable ends at the first .exe, found
                        // case-insensitively. ToStringOrDefault trims quotes at both ends, so a
                        // PathName of "C:\A\b.exe" -k arrives here as C:\A\b.exe" -k. Here .exe is
                        // found at index 6, so the executable ends at index 10.
                        nExe = strSvcPathName.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                        // When nothing follows .exe, the whole string is the executable, as for
                        // C:\A\b.exe, whose length 10 equals 6 + 4.
                        if (nExe + 4 == strSvcPathName.Length)
                        {//no params
                            string[] strExeOnly = { strSvcPathName };
                            astrNames = strExeOnly;

                        }
                        else
                        {
                            if (nExe + 4 < strSvcPathName.Length)
                            {// remove params only
                                // Arguments follow, so the text is cut just after .exe: C:\A\b.exe
                                // -k becomes C:\A\b.exe.
                                string[] strExeOnly = { strSvcPathName.Substring(0, nExe + 4) };
                                astrNames = strExeOnly;

                            }//else // name mismatch, do nothing i.e. astr = null
                        }
                    }


                    if ((astrNames != null) && (astrNames.Length > 0))
                    {
                        strMatchedPath = astrNames[0];
                        bool bServiceFound = false; 
                        // does this service use the same launcher as the specified path to the Executable?
                        // we have to deal with the 8.3 DOS filename format versus full path format
                        if ((strExecutable.Equals(strMatchedPath, StringComparison.OrdinalIgnoreCase)) ||
                            (strShortPath.Equals(strMatchedPath, StringComparison.OrdinalIgnoreCase)))
                        {
                            bServiceFound = true;
                            strServiceName = oServiceInfo.Name;
                        }
                        else
                        {
                            if (bTryShortPath)
                            {
                                // sbShortPath still holds the target's short form; it is emptied so
                                // that a launcher with no short path (a missing file) cannot match.
                                sbShortPath.Length = 0;
                                // Both sides are now in short form, so two different spellings of
                                // the same existing file compare equal.
                                GetShortPathName(strMatchedPath, sbShortPath, cm_maxPath);
                                if (strShortPath.Equals(sbShortPath.ToString(), StringComparison.OrdinalIgnoreCase))
                                {
                                    strServiceName = oServiceInfo.Name;
                                    bServiceFound = true;
                                }
                            }
                        }
                        // If comparing both sides succeeded, stop the service and set the 
                        // success flag
                        if (bServiceFound)
                        {
                            // The search ends at the first match; services later in the array are
                            // not examined.
                            StopService(oServiceInfo.Name, ref bSalServerAlreadyStopped);
                            return true;
                        }
                    }
                }// using
            }

            // No examined service had a matching executable; strServiceName and the stop flag keep
            // the values they came in with.
            return false;
        }

        #region StartService

        public bool StartService(string strServiceName,ref bool bAlreadyStarted)
        {
            // The controller is created for the name and disposed after the private overload
            // returns.
            using (ServiceController oService = new ServiceController(strServiceName))
                return StartService(oService,ref bAlreadyStarted);
        }

        /// <summary>
        /// Running, StartPending, ContinuePending and PausePending count as already started and
        /// return true. Only a Stopped service is started. A Paused or StopPending service returns
        /// false and leaves bAlreadyStarted unwritten. Exceptions from Start are not caught here;
        /// only the wait timeout is.
        /// </summary>
        private bool StartService(ServiceController oService,ref bool bAlreadyStarted)
        {
            bool bResult = false;
            if (oService != null)
            {
                // Refresh makes the Status checks below read the service's current state rather
                // than a value cached in the controller.
                oService.Refresh();
                if (oService.Status == ServiceControllerStatus.Running ||
                    oService.Status == ServiceControllerStatus.StartPending ||
                    oService.Status == ServiceControllerStatus.ContinuePending ||
                    oService.Status == ServiceControllerStatus.PausePending )
                {
                    bAlreadyStarted = true;
                    bResult = true;
                }
                else
                {
                    if (oService.Status == ServiceControllerStatus.Stopped)
                    {
                        bAlreadyStarted = false;
                        oService.Start();
                        try
                        {
                            // Waits up to two minutes (0 h, 2 min, 0 s); on timeout the catch
                            // leaves the result false.
                            oService.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 2, 0));
                            bResult = true;
                        }
                        catch (System.ServiceProcess.TimeoutException)
                        {
                        }

                    }
                }
            }
            return bResult;
        }

        #endregion

        #region StopService

        public bool StopService(string strServiceName, ref bool bAlreadyStopped)
        {
            using (ServiceController oService = new ServiceController(strServiceName))
                return StopService(oService, ref bAlreadyStopped);
        }

        /// <summary>
        /// A Stopped service returns true with bAlreadyStopped set. Any other state is stopped only
        /// if CanStop is true; otherwise the result is false and the flag is not written.
        /// </summary>
        private bool StopService(ServiceController oService, ref bool bAlreadyStopped)
        {
            bool bResult = false;
            if (oService != null)
            {
                oService.Refresh();
                if (oService.Status == ServiceControllerStatus.Stopped)
                {
                    bAlreadyStopped = true;
                    bResult = true;
                }
                else
                {
                    if (oService.CanStop)
                    {
                        bAlreadyStopped = false;
                        oService.Stop();
                        try
                        {
                            oService.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 2, 0));
                            // The status is read again after the wait, so true is returned only
                            // for a service confirmed Stopped.
                            oService.Refresh();
                            if (oService.Status == ServiceControllerStatus.Stopped)
                            {
                                bResult = true;
                            }
                        }
                        catch (System.ServiceProcess.TimeoutException)
                        {
                        }
                    }
                }
            }
            return bResult;
        }

        #endregion

        /// <summary>
        /// Binds a ManagementObject to the WMI path Win32_Service.Name='&lt;name&gt;' and copies
        /// its properties into a new KfxWin32Service. Text values pass through ToStringOrDefault,
        /// and booleans go through their string form back into bool. The three numeric values
        /// ExitCode, ProcessID and WaitHint are unboxed to uint directly.
        /// </summary>
        public KfxWin32Service GetServiceInfo(ServiceController oSvc)
        {
            // binding a ManagementObject object to a WMI path ensures the use of a non-cached value [avoids cached: pathname, startmode issues]
            KfxWin32Service oService = null;
            using (System.Management.ManagementObject winService =
                new System.Management.ManagementObject("Win32_Service.Name='" + oSvc.ServiceName + "'"))
            {
                winService.Get();
                oService = new KfxWin32Service(oSvc.ServiceName);

                oService.PathName = ToStringOrDefault(winService.GetPropertyValue("PathName"), "");
                oService.StartMode = ToStringOrDefault(winService.GetPropertyValue("StartMode"), "");
                // A WMI boolean prints as True or False, which Convert.ToBoolean parses back; a
                // null property becomes the default false.
                oService.AcceptPause = Convert.ToBoolean(ToStringOrDefault(winService.GetPropertyValue("AcceptPause"), "false"));
                oService.AcceptStop = Convert.ToBoolean(ToStringOrDefault(winService.GetPropertyValue("AcceptStop"), "false"));
                oService.DisplayName = ToStringOrDefault(winService.GetPropertyValue("DisplayName"), "");
                oService.Description = ToStringOrDefault(winService.GetPropertyValue("Description"), "");
                oService.DesktopInteract = Convert.ToBoolean(ToStringOrDefault(winService.GetPropertyValue("DesktopInteract"), "false"));
                oService.ExitCode = (uint)winService.GetPropertyValue("ExitCode");
                oService.ProcessID = (uint)winService.GetPropertyValue("ProcessID");
                oService.ServiceType = ToStringOrDefault(winService.GetPropertyValue("ServiceType"), "");
                oService.Started = Convert.ToBoolean(ToStringOrDefault(winService.GetPropertyValue("Started"), "false"));
                oService.StartMode = ToStringOrDefault(winService.GetPropertyValue("StartMode"), "");
                oService.StartName = ToStringOrDefault(winService.GetPropertyValue("StartName"), "");
                oService.State = ToStringOrDefault(winService.GetPropertyValue("State"), "");
                oService.Status = ToStringOrDefault(winService.GetPropertyValue("Status"), "");
                // When no SystemName is reported, the local machine name is used.
                oService.SystemName = ToStringOrDefault(winService.GetPropertyValue("SystemName"), System.Environment.MachineName);
                oService.WaitHint = (uint)winService.GetPropertyValue("WaitHint");
            }
            return oService;
        }

        #region Private methods

        /// <summary>
        /// Handles type cast for object - string parameters.
        /// </summary>
        private string ToStringOrDefault(object obj, string strDefault)
        {
            // A null object returns strDefault as given. Any other value is converted to text and
            // stripped of double quotes and spaces at both ends, so a quoted path comes back
            // without its quotes.
            string strResult = strDefault;
            if (obj != null)
            {
                strResult = obj.ToString();
                strResult = strResult.Trim("\" ".ToCharArray());
            }

            return strResult;
        }

        #endregion
    }
}
