/*
 * Single shared instance that runs a framework installer in the background. The caller stores the
 * installer bytes in the temp folder, may read the file version, starts the install, then polls
 * progress. startInstall hands the work to a thread pool thread, which clears leftover extraction
 * folders, runs the chain installer and deletes the file. GetProgressStatus combines the chain
 * installer's static progress value with whether a process named after the installer file is still
 * running.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Configuration;
using System.Threading;

namespace UpdateService
{
    public sealed class ControlDotNetInstaller
    {
        private static readonly ControlDotNetInstaller instance = new ControlDotNetInstaller();

        private string m_InstallerPath;

        private DotNetChainInstaller.DotNetChainInstallerManaged chainInstaller = new DotNetChainInstaller.DotNetChainInstallerManaged();
        private ControlDotNetInstaller()
        {            
            StringBuilder sb = new StringBuilder();
            sb.Append(Path.GetTempPath());
            sb.Append("DotNet_install.exe");
            // GetTempPath ends with a separator, so plain appending puts the file directly in the
            // temp folder.
            m_InstallerPath = sb.ToString();
        }

        /// <summary>
        /// Getter för instansen
        /// </summary>
        public static ControlDotNetInstaller Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Hämtar upp den senaste rapporten som finns i log filen
        /// </summary>
        public string getLog()
        {
            // The log path comes from the PathToInstallLog app setting. The whole file is read in
            // 2048-byte chunks and decoded as ASCII, one byte per character, so chunk edges cannot
            // split a character.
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
            // FileMode.Create overwrites any earlier installer, and the method either returns true
            // or throws.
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
        public string startInstall()
        {
            // The installer runs on a pool thread, so this call returns after a fixed 2 second
            // pause. It returns "255;0;0", the same max;min;current layout
            // ControlNSIS.startInstall uses, with a fixed range of 0 to 255.
            ThreadPool.QueueUserWorkItem(new WaitCallback(doStartInstall));
            Thread.Sleep(2000);
            StringBuilder sb = new StringBuilder();
            sb.Append(255);
            sb.Append(";");
            sb.Append(0);
            sb.Append(";");
            sb.Append(0);
            return sb.ToString();
        }

        internal string startInstall(string path)
        {
            // The new path stays for later calls, so GetProgressStatus looks for a process named
            // after this file.
            m_InstallerPath = path;
            return startInstall();
        }

        private void doStartInstall(object o)
        {
            //Ta bort temp filerna på systemet
            try
            {
                // Any folder directly under C:\ that holds netfx_Core_x86.msi is deleted with all
                // its content. The try surrounds the whole loop, so one failure ends that pass.
                foreach (string directory in System.IO.Directory.GetDirectories(@"c:\"))
                {
                    if (File.Exists(System.IO.Path.Combine(directory, "netfx_Core_x86.msi")))
                    {
                        Directory.Delete(directory, true);
                    }
                }
            }
            catch { }

            //Starta installationen
            chainInstaller.Launch(m_InstallerPath);

            //Rensa bort temp filerna på systemet
            try
            {
                foreach (string directory in System.IO.Directory.GetDirectories(@"c:\"))
                {
                    if (File.Exists(System.IO.Path.Combine(directory, "netfx_Core_x86.msi")))
                    {
                        Directory.Delete(directory, true);
                    }
                }
            }
            catch { }

            //Rensa bort filerna i katalogen
            try
            {
                // Runs after Launch returns and the second folder cleanup, so the saved installer
                // is removed last, and a failure here is ignored.
                File.Delete(m_InstallerPath);
            }
            catch { }
        }

        /// <summary>
        /// Hämtar upp processens status
        /// </summary>
        public string GetProgressStatus()
        {
            // Negative progress is checked first, so a failure is reported even after the
            // installer process has exited. When no such process runs, int.MaxValue (2147483647)
            // is returned instead of the progress value.
            if (DotNetChainInstaller.DotNetChainInstallerManaged.progress < 0)
                throw new Exception("Installation failed. See logs in manikin temporary folder for more information");

            if (Process.GetProcessesByName(Path.GetFileNameWithoutExtension(m_InstallerPath)).Length == 0)
                return int.MaxValue.ToString();
            return DotNetChainInstaller.DotNetChainInstallerManaged.progress.ToString();
        }
    }
}
