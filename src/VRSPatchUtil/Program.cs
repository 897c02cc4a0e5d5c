/*
 * Helper run by a patch installer, with -prepatchinst before installation and -postpatchinst after
 * it; every run appends to VRSPatchUtil.log in the folder named by the TEMP variable. The pre step
 * copies the SharedLicenseServerFileUnc registry value into VRSUpdate.ini in the temp folder. The
 * post step writes that value back when the INI is less than 20 minutes old, then deletes it. It
 * also removes the scanner settings files that Updates.ini lists for the patch named by
 * -PatchRemove, and runs VRSInstallUtil.exe -SetGaltarixVersion. INI files are read and written
 * through the kernel32 private profile functions.
 */
using System;
using System.IO;
using System.Text;
using Microsoft.Win32;
using System.Diagnostics;
using System.Reflection;
using System.Security.AccessControl;
using System.Reflection.Emit;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

namespace VRSPatchUtil
{
    class Program
    {
        #region Enhance the Service Pack Removal

        /// <summary>
        /// Both registry paths are opened under HKEY_LOCAL_MACHINE.
        /// </summary>
        public const string c_regKeySoftware_Galtarix_Condor = @"Software\Galtarix\Condor";
        public const string c_Path = "Path";
        public const string c_strVersion = "Version";
        public const string c_strKeySoftware_Galtarix_SALicClient = @"Software\Galtarix\SALicClient";
        public const string c_strSharedLicenseServerFileUnc = "SharedLicenseServerFileUnc";
        /// <summary>
        /// The backup INI stores the license value in this section, keyed by the registry value's
        /// own name.
        /// </summary>
        public const string c_strVrsUpdateSection = "VRSUPDATE";
        public const string c_strIniFile = "VRSUpdate.ini";

        #endregion

        #region Private members

        public const int c_errSuccess = 0;
        /// <summary>
        /// Main returns this when the command line holds neither switch.
        /// </summary>
        public const int c_errInvalidArgs = -1;

        #endregion

        #region Windows APIs for GetPrivateProfileString

        /// <summary>
        /// Declared without a CharSet, so it marshals as ANSI; GetSectionNames therefore uses a
        /// byte buffer and decodes it with the default code page.
        /// </summary>
        [DllImport("kernel32.dll")]
        internal static extern uint GetPrivateProfileSectionNames
          (byte[] lpszReturnBuffer, int nSize, string lpFileName);

        [DllImport("kernel32.dll")]
        internal static extern uint GetPrivateProfileString(
            string lpAppName, string lpKeyName, string lpDefault,
            StringBuilder lpReturnedString, uint nSize, string lpFileName);

        /// <summary>
        /// A null lpString deletes the key, which PostPatchInstall uses to drop handled Updates.ini
        /// entries.
        /// </summary>
        [DllImport("kernel32.dll")]
        internal static extern bool WritePrivateProfileString(
            string lpAppName, string lpKeyName, string lpString, string lpFileName);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern int GetShortPathName([MarshalAs(UnmanagedType.LPTStr)] string path, [MarshalAs(UnmanagedType.LPTStr)] StringBuilder shortPath, int shortPathLength);


        #endregion

        #region SHOW WINDOW
        /// <summary>
        /// Changes the State of the Window handed over as the first Parameter hwnd
        /// </summary>
        /// <param name="hWnd">Window Handle</param>
        /// <param name="nCmdShow">Window State</param>
        /// <returns>Result Code. False means unsuccessfull.</returns>
        [DllImport("User32.dll")]
        public static extern bool ShowWindow(
            IntPtr hWnd, // handle to window 
            int nCmdShow // show state
            );

        public const int SW_MINIMIZE = 6;   // minimize the specified window and activates the next top-level window in the Z order.
        public const int SW_MAXIMIZE = 3;   // maximize the specified window
        public const int SW_RESTORE = 9;    // activate and display the window.  
        #endregion

        #region Main
        /// <summary>
        /// The main entry point for the appliction
        /// </summary>
        /// <param name="args"></param>
        static int Main(string[] args)
        {
            // Minimizes the program's own main window before any work is done.
            IntPtr hWnd = Process.GetCurrentProcess().MainWindowHandle;
            ShowWindow(hWnd, SW_MINIMIZE);
            // Stays c_errInvalidArgs unless one of the two switches is found.
            int nResult = c_errInvalidArgs;
            // Opened in append mode, so successive runs accumulate in one log.
            using (StreamWriter oLogger = new StreamWriter(Path.Combine(Environment.GetEnvironmentVariable("temp"), "VRSPatchUtil.log"), true))
            {
                oLogger.WriteLine(DateTime.Now.ToString() + " Begin");

                // A failure to read the file version is ignored, so the run continues without that
                // log line.
                try
                {
                    // Get product version from the file's version info.
                    FileVersionInfo oFvInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                    string strVersion = oFvInfo.FileVersion;
                    oLogger.WriteLine(string.Format("VRSPatchUtil.exe [Version {0}]", strVersion));
                }
                catch
                {
                }

                for (int nIndex = 0; nIndex < args.Length; nIndex++)
                {
                    oLogger.WriteLine("args[" + nIndex + "]=" + args[nIndex]);
                }

                // The switches are searched for in the whole raw command line, with - or / and in
                // any case, and -prepatchinst wins if both appear.
                if (Regex.IsMatch(Environment.CommandLine, @"[-/]prepatchinst", RegexOptions.IgnoreCase))
                {
                    nResult = PrePatchInstall(oLogger, args);
                }
                else if (Regex.IsMatch(Environment.CommandLine, @"[-/]postpatchinst", RegexOptions.IgnoreCase))
                {
                    nResult = PostPatchInstall(oLogger, args);
                }
                
                oLogger.WriteLine("Returning " + nResult);
                oLogger.WriteLine(DateTime.Now.ToString() + " End");
                oLogger.Flush();
            }
            return nResult;
        }

        #endregion

        #region PrePatchInstall

        static int PrePatchInstall(TextWriter oLogger, string[] args)
        {
            // Counts the values backed up; zero means nothing was written.
            int nResult = 0;
            RegistryKey regSubKey = null;
            try
            {
                regSubKey = Registry.LocalMachine.OpenSubKey(c_strKeySoftware_Galtarix_SALicClient);
                if (regSubKey != null)
                {
                    using (regSubKey)
                    {
                        // The value is cast to string, so a non-string registry type throws
                        // InvalidCastException, which the catch below logs.
                        string strSharedLicenseServerFileUnc = (string)regSubKey.GetValue(c_strSharedLicenseServerFileUnc);
                        if (!string.IsNullOrEmpty(strSharedLicenseServerFileUnc))
                        {
                            string strTempIniFilePath = Path.Combine(Path.GetTempPath(), c_strIniFile);
                            oLogger.WriteLine("strSharedLicenseServerFileUnc: " + strSharedLicenseServerFileUnc);
                            // An INI left by an earlier run has its read-only bit cleared so the
                            // profile write can update it.
                            if (File.Exists(strTempIniFilePath))
                                SetFileWritable(strTempIniFilePath);
                            // WritePrivateProfileString creates the INI if it does not exist yet.
                            WritePrivateProfileString(c_strVrsUpdateSection, c_strSharedLicenseServerFileUnc, strSharedLicenseServerFileUnc, strTempIniFilePath);
                            nResult += 1;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                string strError = string.Format("An error has occurred while backing up SharedLicenseServerFileUnc value from Registry: {0}", ex.StackTrace);
                oLogger.WriteLine(strError);
            }
            // A run with nothing to back up, or one that threw, returns 1 rather than 0.
            return nResult > 0 ? c_errSuccess : 1;
        }

        #endregion

        #region PostPatchInstall

        /// <summary>
        /// Always returns c_errSuccess; each of its three steps logs its own failures, and the next
        /// step still runs.
        /// </summary>
        static int PostPatchInstall(TextWriter oLogger, string[] args)
        {
            oLogger.WriteLine("PostPatchInstall Enter.");
            // Values come from args of the form -Name:value or /Name=value; BuildName and Remove
            // are only logged.
            string strPatchRemove = GetArgValue(args, "PatchRemove");
            string strBuildName = GetArgValue(args, "BuildName");
            string strRemove = GetArgValue(args, "Remove");
            oLogger.WriteLine("PatchRemove: " + strPatchRemove);
            oLogger.WriteLine("BuildName: " + strBuildName);
            oLogger.WriteLine("Remove: " + strRemove);

            bool bUpdatePatch = !string.IsNullOrEmpty(strPatchRemove);
            string strGaltarixVersion = string.Empty;
            int nPendingCount = 0;

            RegistryKey regSubKey = null;

            // The path is built the same way as in PrePatchInstall, so both steps use the same
            // file when run as the same user.
            string strTempIniFilePath = Path.Combine(Path.GetTempPath(), c_strIniFile);
            oLogger.WriteLine("strTempIniFilePath: " + strTempIniFilePath);
            // For a missing file GetLastWriteTime returns a fixed early time instead of throwing,
            // and the Exists test below decides.
            DateTime oTempFileTime = File.GetLastWriteTime(strTempIniFilePath);
            // Only a backup at most 20 minutes old is restored: one written at 10:00 is used until
            // 10:20. An older INI is left in place untouched.
            DateTime oExpireTime = DateTime.Now.AddMinutes(-20);
            if (File.Exists(strTempIniFilePath) && oTempFileTime.CompareTo(oExpireTime) >= 0)
            {
                //Restore SharedLicenseServerFileUnc Registry Value.
                try
                {
                    // Opened writable (true) because SetValue may be called below.
                    regSubKey = Registry.LocalMachine.OpenSubKey(c_strKeySoftware_Galtarix_SALicClient, true);
                    if (regSubKey != null)
                    {
                        using (regSubKey)
                        {
                            string strSharedLicenseServerFileUnc = (string)regSubKey.GetValue(c_strSharedLicenseServerFileUnc);
                            if (!string.IsNullOrEmpty(strSharedLicenseServerFileUnc))
                            {
                                oLogger.WriteLine("strSharedLicenseServerFileUnc: " + strSharedLicenseServerFileUnc);
                            }
                            string strLicenseValue = GetSettingString(strTempIniFilePath, c_strVrsUpdateSection, c_strSharedLicenseServerFileUnc, "");
                            // Writes the backup only when it is non-empty and differs
                            // case-sensitively from the current value; a missing current value
                            // compares as different, so it is restored.
                            if (!string.IsNullOrEmpty(strLicenseValue) &&
                                string.Compare(strSharedLicenseServerFileUnc, strLicenseValue) != 0)
                            {
                                try
                                {
                                    regSubKey.SetValue(c_strSharedLicenseServerFileUnc, strLicenseValue, RegistryValueKind.String);
                                    nPendingCount += 1;
                                }
                                catch (Exception ex)
                                {
                                    string strError = string.Format("An error has occurred while restoring SharedLicenseServerFileUnc={0} to Registry: {1}", strLicenseValue, ex.Message);
                                    oLogger.WriteLine(strError);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    string strError = string.Format("An error has occurred while restoring SharedLicenseServerFileUnc to Registry: {0}", ex.StackTrace);
                    oLogger.WriteLine(strError);
                }

                // The INI is deleted after any restore attempt, whether or not the registry write
                // succeeded.
                SetFileWritable(strTempIniFilePath);
                File.Delete(strTempIniFilePath);
            }

            //Remove Patch Installer Updates.ini Setting Key.
            string strComUpdateDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // Updates.ini is read from the Galtarix\Vrs folder, and the settings files below are
            // deleted from its Scanner Settings subfolder.
            string strComUpdateFile = string.Format(@"{0}\Galtarix\Vrs\Updates.ini", strComUpdateDir);
            if (bUpdatePatch)
            {
                // Six key names are tried: for -PatchRemove:P1 they are P1, P1.0, P1.1, P1.2, P1.3
                // and P1.4.
                string[] strParentAppIds = { "{0}", "{0}.0", "{0}.1", "{0}.2", "{0}.3", "{0}.4" };
                foreach (string strId in strParentAppIds)
                {
                    // Each key is handled in its own try, so a failure on one key moves on to the
                    // next.
                    try
                    {
                        string strKeyName = string.Format(strId, strPatchRemove);
                        // The value in section ComponentUpdates is a file name under Scanner
                        // Settings; keys without a value are skipped.
                        string strStoreName = GetSettingString(strComUpdateFile, "ComponentUpdates", strKeyName, "");
                        if (string.IsNullOrEmpty(strStoreName))
                            continue;

                        //Remove Patch Settings files in old directory.
                        string strUpdateFile = Path.Combine(strComUpdateDir, @"Galtarix\Vrs\Scanner Settings");
                        strUpdateFile = Path.Combine(strUpdateFile, strStoreName);
                        if (!string.IsNullOrEmpty(strStoreName) && File.Exists(strUpdateFile))
                        {
                            try
                            {
                                SetFileWritable(strUpdateFile);
                                File.Delete(strUpdateFile);
                                // The Updates.ini key is removed only after its file was deleted;
                                // if the deletion throws, the key stays.
                                WritePrivateProfileString("ComponentUpdates", strKeyName, null, strComUpdateFile);
                            }
                            catch
                            {
                                //Do Nothing
                            }
                        }
                    }
                    catch
                    {
                        //Do Nothing
                    }
                }
            }

            //Update GaltarixVersion back to GaltarixReg.xml
            try
            {
                // The install folder is read from the Condor key's Path value. VRSInstallUtil.exe
                // in its bin subfolder is run hidden, with bin as the working folder and a
                // 30-second limit.
                regSubKey = Registry.LocalMachine.OpenSubKey(c_regKeySoftware_Galtarix_Condor);
                if (regSubKey != null)
                {
                    using (regSubKey)
                    {
                        string strImageControlsPath = (string)regSubKey.GetValue(c_Path);
                        if (!string.IsNullOrEmpty(strImageControlsPath))
                        {
                            strImageControlsPath = Path.Combine(strImageControlsPath, @"bin");
                            oLogger.WriteLine("ImgCtls: " + strImageControlsPath);
                            string strExecutable = null, strArguments = null;
                            strExecutable = Path.Combine(strImageControlsPath, @"VRSInstallUtil.exe");
                            strArguments = @"-SetGaltarixVersion";
                            oLogger.WriteLine("strExecutable: " + strExecutable);
                            oLogger.WriteLine("strArguments: " + strArguments);

                            string strError = string.Empty;
                            bool bProcessExited = false;
                            int nExitCode = 0;
                            using (CommandLauncher oLauncher = new CommandLauncher(strExecutable, strImageControlsPath, strArguments, ProcessWindowStyle.Hidden, 30000))
                            {
                                nExitCode = oLauncher.LaunchCommand(ref strError, ref bProcessExited);
                            }
                            // Success needs both an exit within the limit and exit code 0. A
                            // timeout or a non-zero code leaves strError empty, so only the path
                            // is logged.
                            if (bProcessExited && nExitCode == c_errSuccess)
                            {
                                oLogger.WriteLine("Updated GaltarixVersion.");
                            }
                            else
                            {
                                // This WriteLine overload fills {0} with the executable path and
                                // {1} with the launcher's error text.
                                oLogger.WriteLine("Error while executing \"{0}\": {1}", strExecutable, strError);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                string strError = string.Format("An error has occurred while updating GaltarixVersion to GaltarixReg.xml: {0}", ex.StackTrace);
                oLogger.WriteLine(strError);
            }

            oLogger.WriteLine("PostPatchInstall Exit.");
            return c_errSuccess;
        }

        #endregion

        #region INI file utilities

        /// <summary>
        /// Gets the value of the command line option (if any) with the 
        /// specified name, returns a null if that option can't be found in the 
        /// current command line.
        /// </summary>
        /// <param name="strName">The name of the option.</param>
        /// <returns>Command line arg value</returns>
        private static string GetArgValue(string strName)
        {
            // The name is inserted into the pattern as is. A quoted value is taken up to the next
            // quote, otherwise up to the first whitespace. So -BuildName:"Rel 2" yields Rel 2,
            // /BuildName=Rel2 yields Rel2, and a missing option gives null.
            Match regMatch = System.Text.RegularExpressions.Regex.Match(Environment.CommandLine, string.Format(@"[-/]{0}[:=](""(?<value>.*?)""|(?<value>\S*))", strName), RegexOptions.IgnoreCase);
            if (regMatch.Success)
                return regMatch.Groups["value"].Value;
            return null;
        }
        /// <summary>
        /// Gets the value of the command line option (if any) with the 
        /// specified name, returns a null if that option can't be found in the 
        /// current command line.
        /// </summary>
        /// <param name="strArgs">Argument array</param>
        /// <param name="strName">The name of the option.</param>
        /// <returns>Command line arg value</returns>
        private static string GetArgValue(string[] strArgs, string strName)
        {
            // Each args element is tested in order and the first match wins; the pattern may match
            // anywhere inside an element.
            foreach (string strArg in strArgs)
            {
                Match regMatch = System.Text.RegularExpressions.Regex.Match(strArg, string.Format(@"[-/]{0}[:=](""(?<value>.*?)""|(?<value>\S*))", strName), RegexOptions.IgnoreCase);
                if (regMatch.Success)
                    return regMatch.Groups["value"].Value;
            }
            return null;
        }
        /// <summary>
        /// Reads INI file section names.
        /// </summary>
        /// <param name="strIniPath">INI file path</param>
        /// <returns>Section Names</returns>
        /// <remarks>You cannot write similar version of this method in Visual Basic, because GetPrivateProfileSectionNames returns null as separators, not vbNullChar.</remarks>
        private static string[] GetSectionNames(string strIniPath)
        {
            byte[] rgBuffer = new byte[512];
            // Starts with 512 bytes and grows by 512 while the returned count reaches the buffer
            // size minus 2, which signals a truncated list.
            int nResult = (int)GetPrivateProfileSectionNames(rgBuffer, rgBuffer.Length, strIniPath);
            while (nResult >= (rgBuffer.Length - 2))
            {
                rgBuffer = new byte[rgBuffer.Length + 512];
                nResult = (int)GetPrivateProfileSectionNames(rgBuffer, rgBuffer.Length, strIniPath);
            }

            String s = Encoding.Default.GetString(rgBuffer);
            // Names are separated by NUL characters, and the unused tail of the buffer is also
            // NULs, so the array ends with empty strings.
            return s.Split((char) 0);
        }
        /// <summary>
        /// Gets value of a key in INI file.
        /// </summary>
        /// <param name="strFile">INI file path</param>
        /// <param name="strSection">Section name</param>
        /// <param name="strKeyName">Key name</param>
        /// <param name="strDefaultValue">Default value</param>
        /// <returns></returns>
        private static string GetSettingString(string strFile, string strSection, string strKeyName, string strDefaultValue)
        {
            string strValue = strDefaultValue;
            StringBuilder sbResult = new StringBuilder(512);
            // Reads at most 511 characters plus the terminator. A return of 0, as for a missing
            // key with an empty default, keeps strDefaultValue.
            if (GetPrivateProfileString(strSection, strKeyName,
                strDefaultValue, sbResult, (uint)sbResult.Capacity, strFile) != 0)
            {
                strValue = sbResult.ToString();
            }
            return strValue;
        }

        /// <summary>
        /// Unlike the copy in EmbededResourceUtil, this one has no existence check; each caller
        /// here tests File.Exists first.
        /// </summary>
        private static void SetFileWritable(string strFileName)
        {
            FileAttributes oAttr = FileAttributes.Normal;
            oAttr = File.GetAttributes(strFileName);
            oAttr = oAttr & ~FileAttributes.ReadOnly;
            File.SetAttributes(strFileName, oAttr);
        }

        #endregion
    }
}
