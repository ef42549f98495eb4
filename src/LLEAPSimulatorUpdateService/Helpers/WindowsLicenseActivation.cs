using System;
using System.Diagnostics;
using System.IO;
using Lleap.Simulator.Update.Common;

namespace LLEAPSimulatorUpdateService.Helpers
{
    /// <summary>
    /// Windows' licence activation on the simulator, through Windows' Software Licensing Management Tool
    /// (slmgr.vbs, run by the console script host).
    /// </summary>
    public static class WindowsLicenseActivation
    {
        public static bool IsActivated(bool logDetails)
        {
            var output = RunSlmgr("/dli");
            if (logDetails)
            {
                Log.Info("Windows license: " + output.Trim());
            }
            return output.Contains("License Status: Licensed");
        }

        public static void Activate()
        {
            Log.Info("Windows activation: " + RunSlmgr("/ato").Trim());
        }

        private static string RunSlmgr(string option)
        {
            var script = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "slmgr.vbs");
            var startInfo = new ProcessStartInfo("cscript", "//NoLogo \"" + script + "\" " + option)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            using (var process = Process.Start(startInfo))
            {
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }
    }
}
