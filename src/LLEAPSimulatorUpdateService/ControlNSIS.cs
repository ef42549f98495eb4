/*
 * Starts an installer executable and tracks it through the progress bar in its window.
 * startInstall launches the process, waits, then searches for a window with the given caption
 * whose child has the class msctls_progress32, and reports the bar as "max;min;pos". The bar
 * handle, the maximum and the WindowsMessages helper are kept in fields of the single shared
 * instance. GetProgressStatus polls the bar position later, and CloseNSIS clicks the "&Close"
 * button in the same window. startInstall must run first; CloseNSIS throws NullReferenceException
 * when the helper has never been created.
 */
using Lleap.Simulator.Update.Common;
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace LLEAPSimulatorUpdateService
{
    public sealed class ControlNSIS
    {
        /// <summary>
        /// Progress bar window handle, 0 when no bar was found by the last startInstall.
        /// </summary>
        int m_ProgressBarHandle;
        int progressMax;
        String m_InstallerPath;
        DateTime processStart;
        WindowsMessages winMessages;
        private static readonly ControlNSIS instance = new ControlNSIS();

        private ControlNSIS()
        {
            StringBuilder tempFile = new StringBuilder();
            tempFile.Append(Path.GetTempPath());
            tempFile.Append("SOM_install.exe");

            m_InstallerPath = tempFile.ToString();
        }

        public static ControlNSIS Instance
        {
            get
            {
                return instance;
            }
        }

        public String getLog()
        {
            FileStream pluginlogfile = new FileStream(ConfigurationManager.AppSettings.Get("PathToInstallLog"), FileMode.Open);
            Byte[] buf = new Byte[2048];
            StringBuilder stringbuf = new StringBuilder();
            int len = 0;

            while ((len = pluginlogfile.Read(buf, 0, buf.Length)) != 0)
            {
                stringbuf.Append(Encoding.ASCII.GetString(buf, 0, len));
            }
            pluginlogfile.Close();

            return stringbuf.ToString();
        }

        public String getVersionToInstall()
        {
            return FileVersionInfo.GetVersionInfo(m_InstallerPath).FileVersion;
        }

        /// <summary>
        /// start the installation process
        /// </summary>
        /// <param name="caption">The caption of the application, used for looking up its progress bar using its caption</param>
        /// <param name="arguments">Any arguments that should be passed to the installater</param>
        /// <returns></returns>
        public String startInstall(String caption, String arguments)
        {
            processStart = DateTime.Now;

            // Both branches dispose the Process object at once, so GetProgressStatus later finds
            // the installer by process name instead.
            if (arguments == null || arguments == "")
            {
                ProcessStartInfo processStartInfo = new ProcessStartInfo(m_InstallerPath)
                {
                    UseShellExecute = false,
                };
                Process.Start(processStartInfo)?.Dispose();
            }
            else
            {
                ProcessStartInfo processStartInfo = new ProcessStartInfo(m_InstallerPath, arguments)
                {
                    UseShellExecute = false,
                };
                Process.Start(processStartInfo)?.Dispose();

            }
            // Gives the installer two seconds to open its window before the search begins.
            Thread.Sleep(2000);

            winMessages = new WindowsMessages();
            winMessages.searchForMainCaption = caption;
            winMessages.SearchForChildCaption = null;
            winMessages.setChildWindowClass = @"msctls_progress32";

            int count = 0;

            // count++ < 30 lets count values 0 to 29 through, so there are at most 30 rounds of
            // 500 ms, about 15 seconds after the first two. Each round searches twice, in the
            // condition and after the sleep, so a bar that appears during the sleep is caught
            // within that round.
            while ((m_ProgressBarHandle = winMessages.SearchForChildHandle()) == 0 && count++ < 30)
            {
                Thread.Sleep(500);
                if (m_ProgressBarHandle == 0)
                {
                    winMessages.searchForMainCaption = caption;
                    winMessages.SearchForChildCaption = null;
                    winMessages.setChildWindowClass = @"msctls_progress32";
                    m_ProgressBarHandle = winMessages.SearchForChildHandle();

                    if (m_ProgressBarHandle != 0)
                    {
                        break;
                    }
                }
            }
            if (m_ProgressBarHandle == 0)
            {
                Log.Info("Unable to find progress");
                //We could not find the progress meter, assume that the installer window is already closed
                //thus stop the thread polling the installer.
                return null;
            }
            // PBM_GETRANGE with wParam 0 returns the high limit and with wParam 1 the low limit,
            // so a bar running from 0 to 100 at 30 gives "100;0;30".
            int progbarMax = winMessages.sendMessage(m_ProgressBarHandle, (int)WindowsMessages.Messages.PBM_GETRANGE, 0, 0);
            int progbarMin = winMessages.sendMessage(m_ProgressBarHandle, (int)WindowsMessages.Messages.PBM_GETRANGE, 1, 0);
            int progbarPos = winMessages.sendMessage(m_ProgressBarHandle, (int)WindowsMessages.Messages.PBM_GETPOS, 0, 0);
            // Kept so GetProgressStatus can report the bar as full once it can no longer be read;
            // it stays 0, or the previous run's value, when no bar was found.
            progressMax = progbarMax;

            var progress = new StringBuilder();
            progress.Append(progbarMax);
            progress.Append(";");
            progress.Append(progbarMin);
            progress.Append(";");
            progress.Append(progbarPos);
            return progress.ToString();
        }

        public String GetProgressStatus()
        {
            try
            {
                // Int32.MaxValue means no process named after the installer file is running, so
                // the installer has exited.
                if ((Process.GetProcessesByName(Path.GetFileNameWithoutExtension(m_InstallerPath))).Length == 0)
                {
                    return Int32.MaxValue.ToString();
                }
                // With no bar handle, or on any exception while reading, the stored maximum is
                // returned instead of a position.
                if (m_ProgressBarHandle == 0)
                {
                    return progressMax.ToString();
                }
                // Parsing the int's own text always succeeds, so the result is the PBM_GETPOS
                // position as sent; for example, 42 gives "42".
                String progbarPos = winMessages.sendMessage(m_ProgressBarHandle, (int)WindowsMessages.Messages.PBM_GETPOS, 0, 0).ToString();
                int parsedPosition = 0;
                if (!Int32.TryParse(progbarPos, out parsedPosition))
                {
                    return progressMax.ToString();
                }
                Int32 progbarPosAsInt = 0;
                if (Int32.TryParse(progbarPos, out progbarPosAsInt))
                {
                    return progbarPosAsInt.ToString();
                }
                return progbarPos;
            }
            catch
            {
                return progressMax.ToString();
            }
        }

        /// <summary>
        /// Reuses the helper set up by startInstall, so the search runs in the installer's window,
        /// now for a Button child captioned "&amp;Close", which it clicks with BM_CLICK. Returns
        /// false when no such button exists. The helper is left configured for the button search
        /// afterwards.
        /// </summary>
        public bool CloseNSIS()
        {
            winMessages.setChildWindowClass = @"Button";
            winMessages.SearchForChildCaption = "&Close";
            int closeButtonHandle = winMessages.SearchForChildHandle();
            if (closeButtonHandle == 0) { return false; }
            winMessages.sendMessage(closeButtonHandle, (int)WindowsMessages.Messages.BM_CLICK, 0, 0);
            return true;
        }

        /// <summary>
        /// This is merely for Unit testing purpose or can be used to install another installer, can change as soon as there are an interface made for this
        /// </summary>
        /// <param name="path">Path of the installer to run</param>                                      
        /// <returns>A string that say which component to install</returns>
        internal string startInstall(string path, string caption, string arguments)
        {
            // The new path is used by every later call, including the process-name check in
            // GetProgressStatus.
            m_InstallerPath = path;         // Overwrite the most recent installer version. For testing purpose.
            return startInstall(caption, arguments);
        }
    }
}
