/*
 * Single shared instance that runs an installer executable and follows it through its window.
 * After starting the process it finds the window by caption and the progress bar inside it, then
 * reads range and position with window messages. startInstall must run first, because it creates
 * the WindowsMessages object and stores the progress bar handle and maximum that GetProgressStatus
 * and CloseNSIS use.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Configuration;
using System.Threading;
using Lleap.Simulator.Update.Common;

namespace UpdateService
{
    public sealed class ControlNSIS
    {
        private static readonly ControlNSIS instance = new ControlNSIS();

        /// <summary>
        /// Zero means no progress bar was found, and GetProgressStatus then reports progressMax
        /// instead of asking the window.
        /// </summary>
        int m_ProgressBarHandle;
        int progressMax;
        string m_InstallerPath;

        DateTime processStart;

        WindowsMessages winMessages;


        /// <summary>
        /// Getter för instansen
        /// </summary>
        public static ControlNSIS Instance
        {
            get { return instance; }
        }

        private ControlNSIS()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(Path.GetTempPath());
            sb.Append("SOM_install.exe");
            m_InstallerPath = sb.ToString();
        }

        /// <summary>
        /// Hämtar upp den senaste rapporten som finns i log filen
        /// </summary>
        public string getLog()
        {
            FileStream file = new FileStream(ConfigurationManager.AppSettings.Get("PathToInstallLog"), FileMode.Open);
            byte[] data = new byte[2048];
            StringBuilder sb = new StringBuilder();
            int read = 0;
            while((read = file.Read(data, 0, data.Length)) != 0)
            {
                sb.Append(System.Text.Encoding.ASCII.GetString(data, 0, read));
            }
            file.Close();
            return sb.ToString();
        }

        /// <summary>
        /// Sarar upp installationsfilen till disk
        /// </summary>
        public bool saveInstallerTodisk(byte[] data)
        {
            FileStream file = new FileStream(m_InstallerPath, FileMode.Create);
            file.Write(data, 0, data.Length);
            file.Close();
            return true;
        }

        /// <summary>
        /// Hämtar upp versionsnumret på installationsfilen
        /// </summary>
        public string getVersionToInstall()
        {
            return FileVersionInfo.GetVersionInfo(m_InstallerPath).FileVersion;
        }

        /// <summary>
        /// Startar installationen
        /// </summary>
        public string startInstall(string caption, string arguments)
        {
            processStart = DateTime.Now;
            int num = 0;

            #region Hitta progress bar

            //Starta processen
            if (String.IsNullOrEmpty(arguments))
            {
                // Disposing the process object only releases it here. The installer keeps running
                // and is later found by its window caption and process name.
                Process.Start(new ProcessStartInfo(m_InstallerPath) { UseShellExecute = false })?.Dispose();
			}	
            else
            {
                Process.Start(new ProcessStartInfo(m_InstallerPath, arguments) { UseShellExecute = false })?.Dispose();
            }
            Thread.Sleep(2000);

            //Hitta fönstret och progess baren
            winMessages = new WindowsMessages();
            winMessages.searchForMainCaption = caption;
            winMessages.SearchForChildCaption = null;
            // msctls_progress32 is the Windows common control class for progress bars, so the
            // search looks for such a child of the window titled caption.
            winMessages.setChildWindowClass = "msctls_progress32";
            num = 0;
            // Each pass searches, waits 500 ms and searches again, and num counts up to 30 passes.
            // The search gives up after about 15 seconds plus the 2 second start pause and then
            // returns null.
            while ((m_ProgressBarHandle = winMessages.SearchForChildHandle()) == 0 && num++ < 30)
            {
                Thread.Sleep(500);
                if (m_ProgressBarHandle == 0)
                {
                    winMessages.searchForMainCaption = caption;
                    winMessages.SearchForChildCaption = null;
                    winMessages.setChildWindowClass = "msctls_progress32";
                    m_ProgressBarHandle = winMessages.SearchForChildHandle();
                    if (m_ProgressBarHandle != 0)
                        break;
                }
            }

            if (m_ProgressBarHandle == 0)
            {
                Log.Info("Unable to find progress");
                return null;
            }

            #endregion

            // With PBM_GETRANGE, wParam 0 returns the upper limit and 1 the lower one, so both
            // come from the same message. A bar with range 0 to 100 at position 3 gives "100;0;3".
            int pmax = winMessages.sendMessage(m_ProgressBarHandle, (int)WindowsMessages.Messages.PBM_GETRANGE, 0, 0);
            int pmin = winMessages.sendMessage(m_ProgressBarHandle, (int)WindowsMessages.Messages.PBM_GETRANGE, 1, 0);
            int pcur = winMessages.sendMessage(m_ProgressBarHandle, (int)WindowsMessages.Messages.PBM_GETPOS, 0, 0);
            progressMax = pmax;

            StringBuilder sb = new StringBuilder();
            sb.Append(pmax);
            sb.Append(";");
            sb.Append(pmin);
            sb.Append(";");
            sb.Append(pcur);
            return sb.ToString();
        }

        internal string startInstall(string path, string caption, string arguments)
        {
            m_InstallerPath = path;
            return startInstall(caption, arguments);
        }

        /// <summary>
        /// Hämtar upp processens status
        /// </summary>
        public string GetProgressStatus()
        {
            try
            {
                // The process is looked up by the installer file name without extension,
                // SOM_install for the default path. When none is running, int.MaxValue is returned
                // in place of a position.
                if (Process.GetProcessesByName(Path.GetFileNameWithoutExtension(m_InstallerPath)).Length == 0)
                    return int.MaxValue.ToString();

                if (m_ProgressBarHandle == 0)
                    return progressMax.ToString();
                
                // The bar position is read live on each call. Any exception in this method,
                // including one from the process lookup, falls back to the stored maximum.
                string msg = winMessages.sendMessage(m_ProgressBarHandle, (int)WindowsMessages.Messages.PBM_GETPOS, 0, 0).ToString();

                // Hämta bara upp siffrorna från NSIS sträng
                int number = 0;
                if (!int.TryParse(msg, out number))
                    return progressMax.ToString();

                if (int.TryParse(msg, out number))
                    return number.ToString();
                return msg;
            }
            catch
            {
                return progressMax.ToString();
            }
        }

        /// <summary>
        /// Klicka på close knappen i NSIS dialogen
        /// </summary>
        public bool CloseNSIS()
        {
            // Reuses the main window caption set in startInstall and looks for a Button child
            // captioned &Close, where the ampersand marks the keyboard mnemonic. BM_CLICK presses
            // it as a user click would. The changed search settings stay on the button, but the
            // stored progress bar handle is unaffected.
            winMessages.setChildWindowClass = "Button";
            winMessages.SearchForChildCaption = "&Close";
            int closeButtonHandle = winMessages.SearchForChildHandle();
            if (closeButtonHandle == 0)
                return false;
            winMessages.sendMessage(closeButtonHandle, (int)WindowsMessages.Messages.BM_CLICK, 0, 0);
            return true;
        }
    }
}
