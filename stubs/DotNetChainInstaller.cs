// Stand-in for the vendor's DotNetChainInstaller library, which runs a .NET Framework installer in chain
// mode on Windows and reports its progress on the chainer's 0..255 scale (the callers' startInstall answers
// "255;0;0", i.e. done at 255, and InstallationManager shows 100 * progress / 255 percent). Here the
// installer is started as a plain process (a managed .exe runs under mono) with the quiet arguments
// "/q /norestart" and the chainer's "/pipe <section>", the section where the installer reports its progress
// (here a file holding the number), and Launch waits for it to end. progress is what the installer reported
// (0..254) while it runs, 255 when it ended with success (exit code 0, or 3010/1641 for success with a reboot
// to come) and -1 when it could not be started or failed (callers take a negative progress as a failed
// installation).

using System;
using System.Diagnostics;
using System.IO;

namespace DotNetChainInstaller
{
    public class DotNetChainInstallerManaged
    {
        private const int Done = 255;

        public static int progress;

        public void Launch(string path)
        {
            progress = 0;
            var section = Path.GetTempFileName();
            try
            {
                var startInfo = new ProcessStartInfo(path, "/q /norestart /pipe \"" + section + "\"")
                {
                    UseShellExecute = false
                };
                using (var process = Process.Start(startInfo))
                {
                    while (!process.WaitForExit(100))
                    {
                        int reported;
                        // The .NET Framework installer reports its progress through a
                        // shared-memory section named by /pipe; this stub reads a file instead.
                        if (int.TryParse(File.ReadAllText(section).Trim(), out reported))
                        {
                            progress = Math.Min(Math.Max(reported, 0), Done - 1);
                        }
                    }
                    var exitCode = process.ExitCode;
                    progress = exitCode == 0 || exitCode == 3010 || exitCode == 1641 ? Done : -1;
                }
            }
            catch (Exception)
            {
                // Launch runs on a thread-pool thread of the callers: report the failure through progress.
                progress = -1;
            }
            finally
            {
                File.Delete(section);
            }
        }
    }
}
