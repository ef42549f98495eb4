/*
 * Runs an installer from the temp folder through DotNetChainInstallerManaged on a thread-pool
 * thread and lets callers poll it. The single shared instance keeps one installer path.
 * startInstall queues doStartInstall and answers after two seconds with a fixed "255;0;0" in the
 * same max;min;pos layout ControlNSIS uses. GetProgressStatus reads the chain installer's static
 * progress value and reports Int32.MaxValue once no process named after the installer file is
 * running. The internal overload swaps the path first, so later version and progress calls use the
 * new path.
 */
using DotNetChainInstaller;
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace LLEAPSimulatorUpdateService
{
    public sealed class ControlDotNetInstaller
    {
        /// <summary>
        /// Full installer path; its file name without extension is also the process name
        /// GetProgressStatus looks for.
        /// </summary>
        String m_InstallerPath;
        private static readonly ControlDotNetInstaller instance = new ControlDotNetInstaller();
        DotNetChainInstallerManaged chainInstaller = new DotNetChainInstallerManaged();

        private ControlDotNetInstaller()
        {
            StringBuilder tempFile = new StringBuilder();
            tempFile.Append(Path.GetTempPath());
            tempFile.Append("DotNet_install.exe");
            m_InstallerPath = tempFile.ToString();
        }

        public static ControlDotNetInstaller Instance
        {
            get
            {
                return instance;
            }
        }

        public String getLog()
        {
            // Reads the whole file named by the PathToInstallLog setting as ASCII in 2048-byte
            // chunks, so non-ASCII bytes become '?'. Throws if the setting is missing or the file
            // cannot be opened.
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
            // Throws FileNotFoundException when the installer is absent, for example after
            // doStartInstall has deleted it. FileVersion can be null when the executable has no
            // version resource.
            return FileVersionInfo.GetVersionInfo(m_InstallerPath).FileVersion;
        }

        public String startInstall()
        {
            ThreadPool.QueueUserWorkItem(new WaitCallback(doStartInstall));
            // Returns before the installation ends; the fixed string does not depend on whether
            // the launch succeeded.
            Thread.Sleep(2000);
            var progress = new StringBuilder();
            progress.Append(255);
            progress.Append(";");
            progress.Append(0);
            progress.Append(";");
            progress.Append(0);
            return progress.ToString();
        }

        void doStartInstall(Object o)
        {

            String[] subfolders;
            try
            {
                // Removes every top-level folder on C: that holds netfx_Core_x86.msi, both before
                // and after the launch. The first error ends that sweep silently.
                subfolders = Directory.GetDirectories(@"c:\");
                foreach (String subfolder in subfolders)
                {

                    if (File.Exists(Path.Combine(subfolder, "netfx_Core_x86.msi")))
                    {
                        Directory.Delete(subfolder, true);
                    }
                }
            }
            catch
            {
                //Eat exception, it is not important.
            }

            // The cleanup sweep and the installer deletion below run only after Launch returns.
            chainInstaller.Launch(m_InstallerPath);

            try
            {
                subfolders = Directory.GetDirectories(@"c:\");
                foreach (String subfolder in subfolders)
                {
                    if (File.Exists(Path.Combine(subfolder, "netfx_Core_x86.msi")))
                    {
                        Directory.Delete(subfolder, true);
                    }
                }
            }
            catch
            {
                //Eat exception, it is not important.
            }
            try
            {
                // After this, getVersionToInstall throws for this path until a new installer is
                // placed there.
                File.Delete(m_InstallerPath);
            }
            catch
            {
                //Eat exception, it is not important.
            }
        }

        public String GetProgressStatus()
        {
            // A negative progress is checked first, so a failure is reported as an exception even
            // when the process has already exited.
            if (DotNetChainInstallerManaged.progress < 0)
            {
                throw new Exception("Installation failed. See logs in manikin temporary folder for more information");
            }
            if ((Process.GetProcessesByName(Path.GetFileNameWithoutExtension(m_InstallerPath))).Length == 0)
            {
                // Int32.MaxValue tells the caller that no installer process is running any more.
                return Int32.MaxValue.ToString();
            }
            return DotNetChainInstallerManaged.progress.ToString();
        }

        /// <summary>
        /// This is merely for Unit testing purpose, can change as soon as there are an interface made for this
        /// </summary>
        /// <param name="path">Path of the installer to run</param>                                      
        /// <returns>A string that say which component to install</returns>
        internal string startInstall(string path)
        {
            m_InstallerPath = path;         // Overwrite the most recent installer version. For testing purpose.
            return startInstall();
        }
    }
}
