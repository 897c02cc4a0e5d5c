/*
 * Tests ServiceUtil against services that exist only as registry keys, the form read by the
 * registry-backed ServiceController and ManagementObject. AddService writes a key with a random
 * name and the usual service values, and records the name so that Dispose can delete it. xUnit
 * creates a new instance for each test, so the list holds only that test's services. StatusOf
 * reads the state through a new ServiceController after each call. The tests cover finding and
 * stopping a service by its executable, starting and stopping with already-done flags, and reading
 * service info.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceProcess;
using Galtarix.ServiceUtil;
using Microsoft.Win32;
using Xunit;

namespace VRSPatchUtil.Tests
{
    /// <summary>
    /// Each test makes its services under HKLM\SYSTEM\CurrentControlSet\Services of the tests'
    /// registry and deletes them on dispose.
    /// </summary>
    public sealed class ServiceUtilTests : IDisposable
    {
        /// <summary>
        /// Same path as ServiceController's c_strServicesKey, so the registry-backed controller
        /// finds these services.
        /// </summary>
        private const string c_strServices = @"SYSTEM\CurrentControlSet\Services";
        private readonly List<string> m_lstServices = new List<string>();
        private readonly ServiceUtil m_oUtil = new ServiceUtil();

        /// <summary>
        /// nStart defaults to 3, which ManagementObject maps to Manual; 2 maps to Auto and 4 to
        /// Disabled.
        /// </summary>
        private string AddService(string strImagePath, bool bRunning, int nStart = 3)
        {
            string strName = "vrstest" + Guid.NewGuid().ToString("N");
            using (RegistryKey oKey = TestRegistry.LocalMachine.CreateSubKey(c_strServices + @"\" + strName))
            {
                oKey.SetValue("ImagePath", strImagePath);
                oKey.SetValue("DisplayName", "Display " + strName);
                oKey.SetValue("Description", "Describes " + strName);
                oKey.SetValue("ObjectName", "LocalSystem");
                oKey.SetValue("Start", nStart, RegistryValueKind.DWord);
                // A stopped service gets no CurrentState value, which Status reads as Stopped.
                if (bRunning)
                    oKey.SetValue("CurrentState", (int)ServiceControllerStatus.Running, RegistryValueKind.DWord);
            }
            m_lstServices.Add(strName);
            return strName;
        }

        private static ServiceControllerStatus StatusOf(string strName)
        {
            return new ServiceController(strName).Status;
        }

        public void Dispose()
        {
            foreach (string strName in m_lstServices)
                TestRegistry.LocalMachine.DeleteSubKeyTree(c_strServices + @"\" + strName);
        }

        [Fact]
        public void FindAndStopServiceByExecutableStopsTheServiceOfThatLauncher()
        {
            // Two running services: one whose ImagePath quotes the exe and adds an argument, and
            // one with an unquoted path followed by arguments.
            string strQuoted = AddService("\"/opt/Galtarix/Vrs/bin/SalServer.exe\" -service", true);
            string strPlain = AddService("/opt/Galtarix/Vrs/bin/Other.exe -k netsvcs", true);
            string strName = null;
            bool bAlreadyStopped = true;

            // A launcher that no service names returns false, leaves strName null and stops
            // nothing.
            Assert.False(m_oUtil.FindAndStopServiceByExecutable("/opt/Galtarix/Vrs/bin/Missing.exe", ref strName, ref bAlreadyStopped, false));
            Assert.Null(strName);
            Assert.Equal(ServiceControllerStatus.Running, StatusOf(strQuoted));
            Assert.Equal(ServiceControllerStatus.Running, StatusOf(strPlain));

            // This path differs from the ImagePath in case only, yet it matches; bAlreadyStopped
            // comes back false because the service was running.
            Assert.True(m_oUtil.FindAndStopServiceByExecutable("/OPT/Galtarix/Vrs/bin/SalServer.exe", ref strName, ref bAlreadyStopped, false));
            Assert.Equal(strQuoted, strName);
            Assert.False(bAlreadyStopped);
            Assert.Equal(ServiceControllerStatus.Stopped, StatusOf(strQuoted));
            Assert.Equal(ServiceControllerStatus.Running, StatusOf(strPlain));

            // The same strName variable is overwritten with the second matching service's name.
            Assert.True(m_oUtil.FindAndStopServiceByExecutable("/opt/Galtarix/Vrs/bin/Other.exe", ref strName, ref bAlreadyStopped, false));
            Assert.Equal(strPlain, strName);
            Assert.Equal(ServiceControllerStatus.Stopped, StatusOf(strPlain));
        }

        [Fact]
        public void FindAndStopServiceByExecutableTriesTheShortPathOfAnExistingLauncher()
        {
            // The launcher is created as a real file, because this test ties the last argument's
            // effect to an existing launcher.
            string strExe = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".exe");
            File.WriteAllText(strExe, "");
            try
            {
                string strMissing = AddService("/opt/Galtarix/Vrs/bin/Missing.exe", true);
                string strName = null;
                bool bAlreadyStopped = false;
                // With only an unrelated service present, no match is found even when the last
                // argument is true.
                Assert.False(m_oUtil.FindAndStopServiceByExecutable(strExe, ref strName, ref bAlreadyStopped, true));
                Assert.Equal(ServiceControllerStatus.Running, StatusOf(strMissing));

                // The service names the launcher in another form, with backslashes.
                string strService = AddService("\"" + strExe.Replace('/', '\\') + "\" -run", true);
                // The backslash form in ImagePath is not matched with the last argument false, but
                // it is matched with it true.
                Assert.False(m_oUtil.FindAndStopServiceByExecutable(strExe, ref strName, ref bAlreadyStopped, false));
                Assert.True(m_oUtil.FindAndStopServiceByExecutable(strExe, ref strName, ref bAlreadyStopped, true));
                Assert.Equal(strService, strName);
                Assert.Equal(ServiceControllerStatus.Stopped, StatusOf(strService));
                Assert.Equal(ServiceControllerStatus.Running, StatusOf(strMissing));
            }
            finally
            {
                File.Delete(strExe);
            }
        }

        [Fact]
        public void StartServiceAndStopServiceChangeTheStateOrSayItWasSoAlready()
        {
            // The service starts out Stopped, since no CurrentState is written.
            string strName = AddService("/opt/Galtarix/Vrs/bin/SalServer.exe", false);
            bool bAlreadyStarted = true, bAlreadyStopped = true;

            // The first call changes the state and clears the flag; a second call on the same
            // state still returns true but sets the flag.
            Assert.True(m_oUtil.StartService(strName, ref bAlreadyStarted));
            Assert.False(bAlreadyStarted);
            Assert.Equal(ServiceControllerStatus.Running, StatusOf(strName));
            Assert.True(m_oUtil.StartService(strName, ref bAlreadyStarted));
            Assert.True(bAlreadyStarted);

            Assert.True(m_oUtil.StopService(strName, ref bAlreadyStopped));
            Assert.False(bAlreadyStopped);
            Assert.Equal(ServiceControllerStatus.Stopped, StatusOf(strName));
            Assert.True(m_oUtil.StopService(strName, ref bAlreadyStopped));
            Assert.True(bAlreadyStopped);

            // A Start value of 4 marks the service disabled, so starting it throws
            // InvalidOperationException and the state stays Stopped.
            string strDisabled = AddService("/opt/Galtarix/Vrs/bin/Other.exe", false, 4);
            Assert.Throws<InvalidOperationException>(() => m_oUtil.StartService(strDisabled, ref bAlreadyStarted));
            Assert.Equal(ServiceControllerStatus.Stopped, StatusOf(strDisabled));
        }

        [Fact]
        public void GetServiceInfoReadsTheServiceKeyAndState()
        {
            // Spaces around the quoted ImagePath and a Start value of 2 check that PathName comes
            // back trimmed and unquoted and that StartMode reads Auto.
            string strName = AddService(" \"/opt/Galtarix/Vrs/bin/SalServer.exe\" ", true, 2);
            KfxWin32Service oInfo = m_oUtil.GetServiceInfo(new ServiceController(strName));
            Assert.Equal(strName, oInfo.Name);
            Assert.Equal("/opt/Galtarix/Vrs/bin/SalServer.exe", oInfo.PathName);
            Assert.Equal("Auto", oInfo.StartMode);
            Assert.Equal("Display " + strName, oInfo.DisplayName);
            Assert.Equal("Describes " + strName, oInfo.Description);
            Assert.Equal("Running", oInfo.State);
            Assert.True(oInfo.Started);

            // A service with no key must make GetServiceInfo throw; the test accepts any exception
            // type.
            Assert.ThrowsAny<Exception>(() => m_oUtil.GetServiceInfo(new ServiceController("vrstestnosuchservice")));
        }
    }
}
