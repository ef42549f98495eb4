using System;
using System.Diagnostics;
using Lleap.Simulator.Update.Common;

namespace LLEAPSimulatorUpdateService.UpdateService.NetworkConfig
{
    /// <summary>
    /// Exports and applies the simulator's complete network profile: a netsh script, netsh's own dump of every
    /// adapter's IPv4 settings (and of the Wi-Fi profiles' settings when asked), applied with netsh exec.
    /// </summary>
    public class NetworkConfigManager
    {
        /// <summary>
        /// The script runs with netsh exec. Any nonzero netsh exit throws
        /// InvalidOperationException.
        /// </summary>
        public void ApplyConfig(string path)
        {
            Log.Info("Applying network configuration from " + path);
            RunNetsh("exec \"" + path + "\"");
        }

        /// <summary>
        /// The IPv4 dump always comes first, and the Wi-Fi dump is appended to it. A failure in
        /// either throws, and no partial profile is returned.
        /// </summary>
        public string ExportCompleteProfile(bool includeWifiProfiles)
        {
            var profile = RunNetsh("interface ipv4 dump");
            if (includeWifiProfiles)
            {
                profile += RunNetsh("wlan dump");
            }

            return profile;
        }

        private static string RunNetsh(string arguments)
        {
            var startInfo = new ProcessStartInfo("netsh", arguments)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using (var process = Process.Start(startInfo))
            {
                // Stderr is read asynchronously while stdout is read to the end, so neither pipe
                // can fill up and stall netsh.
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                // On failure, both stderr and stdout go into the log and the exception message.
                if (process.ExitCode != 0)
                {
                    Log.Error("netsh " + arguments + " failed: " + error.Result + output);
                    throw new InvalidOperationException("netsh " + arguments + " failed: " + (error.Result + output).Trim());
                }

                return output;
            }
        }
    }
}
