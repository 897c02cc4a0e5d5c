/*
 * Runs one external program with a fixed working folder, arguments and window style, and waits a
 * bounded time for it to exit. LaunchCommand is called after construction, and Dispose closes the
 * handle of the process it last started.
 */
using System;
using System.Diagnostics;


namespace VRSPatchUtil
{
    class CommandLauncher : IDisposable
    {
        private Process m_oProcess = null;
        private ProcessStartInfo m_oStartInfo = null;

        private string m_strExecutable;
        private string m_strWorkingDir;
        private string m_strArguments;

        private ProcessWindowStyle m_eWindowStyle;
        private int m_nTimeout;

        /// <summary>
        /// Defaults to a normal window and a 30000 ms, that is 30 second, wait.
        /// </summary>
        public CommandLauncher(string strExecutable, string strWorkingDir, string strArguments)
            : this(strExecutable, strWorkingDir, strArguments, ProcessWindowStyle.Normal, 30000)
        {
        }

        private bool m_bDisposed = false;

        public CommandLauncher(string strExecutable, string strWorkingDir, string strArguments, ProcessWindowStyle eWindowStyle, int nTimeout)
	    {
            m_strExecutable = strExecutable;
            m_strWorkingDir = strWorkingDir;
            m_strArguments = strArguments;
            m_eWindowStyle = eWindowStyle;
            m_nTimeout = nTimeout;
	    }

        /// <summary>
        /// Returns the exit code only when the process exits within m_nTimeout milliseconds;
        /// otherwise it returns -1 with bProcessExited false. A process still running at the
        /// timeout is left running. Any exception while starting or waiting is caught and written
        /// to strError as its message and stack trace.
        /// </summary>
        public int LaunchCommand(ref string strError, ref bool bProcessExited)
        {
            int nExitCode = -1;
            m_oStartInfo = new ProcessStartInfo(m_strExecutable);
            m_oStartInfo.WindowStyle = m_eWindowStyle;
            m_oStartInfo.WorkingDirectory = m_strWorkingDir;
            m_oStartInfo.Arguments = m_strArguments;

            try
            {
                // Start the child process.
                m_oProcess = Process.Start(m_oStartInfo);
                m_oProcess.Refresh();
                bProcessExited = m_oProcess.WaitForExit(m_nTimeout);
                if (bProcessExited)
                    nExitCode = m_oProcess.ExitCode;
            }
            catch (Exception ex)
            {
                strError = string.Format("{0}\r\n{1}", ex.Message, ex.StackTrace);
            }

            return nExitCode;
        }

        #region Implementation of IDisposable

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected void Dispose(bool bDisposing)
        {
            // m_bDisposed makes repeated Dispose calls harmless; Close releases the process handle
            // without ending the process.
            if (!m_bDisposed)
            {
                if (m_oProcess != null)
                    m_oProcess.Close();
                m_oProcess = null;
                m_bDisposed = true;
            }
        }
        #endregion
    }
}
