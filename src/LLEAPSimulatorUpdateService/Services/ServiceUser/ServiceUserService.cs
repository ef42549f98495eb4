using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Lleap.Simulator.Update.Common;

namespace LLEAPSimulatorUpdateService.Services.ServiceUser
{
    /// <summary>
    /// The Windows local account that Service &amp; Support uses on the simulator, kept through Windows' net.exe.
    /// Each answer is null when net could not be run or gave an answer that is not understood.
    /// </summary>
    public class ServiceUserService : IServiceUserService
    {
        private const string ServiceUserName = "ServiceUser";
        private const string RemoteDesktopUsersGroup = "Remote Desktop Users";

        public bool? IsServiceUserExists()
        {
            string output;
            // Only exit code 0 means the account exists. A nonzero code counts as absent only when
            // net's output says "could not be found"; any other wording gives null.
            var exitCode = RunNet("user " + ServiceUserName, out output);
            if (exitCode == 0)
            {
                return true;
            }
            if (exitCode != null && output.Contains("could not be found"))
            {
                return false;
            }
            return null;
        }

        public bool? CreateServiceUser(string password)
        {
            string output;
            var exitCode = RunNet("user " + ServiceUserName + " " + Quote(password) + " /add", out output);
            return exitCode == null ? (bool?)null : exitCode == 0;
        }

        public bool? ChangePassword(string newPassword)
        {
            string output;
            var exitCode = RunNet("user " + ServiceUserName + " " + Quote(newPassword), out output);
            return exitCode == null ? (bool?)null : exitCode == 0;
        }

        /// <summary>
        /// Enables (true) or disables (false) the account.
        /// </summary>
        public bool? SetStatus(bool status)
        {
            string output;
            var exitCode = RunNet("user " + ServiceUserName + " /active:" + (status ? "yes" : "no"), out output);
            return exitCode == null ? (bool?)null : exitCode == 0;
        }

        /// <summary>
        /// True when the account is disabled, as Windows keeps it (its "Account active" is No).
        /// </summary>
        public bool? GetAccountStatus()
        {
            string output;
            // The regex is line-anchored (Multiline) so it picks the "Account active" line out of
            // net user's full listing.
            if (RunNet("user " + ServiceUserName, out output) != 0)
            {
                return null;
            }

            var active = Regex.Match(output, @"^Account active\s+(Yes|No)\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
            if (!active.Success)
            {
                return null;
            }
            return active.Groups[1].Value.Equals("No", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Gives the account the password and lets it log on remotely (Remote Desktop Users).
        /// </summary>
        public bool SetRemoteAccess(string pass)
        {
            string output;
            // The password is set first. The group is not changed if that fails or net cannot be
            // run.
            if (ChangePassword(pass) != true)
            {
                return false;
            }

            var exitCode = RunNet("localgroup " + Quote(RemoteDesktopUsersGroup) + " " + ServiceUserName + " /add", out output);
            // Already being a member counts as success, so this can be called again safely.
            return exitCode == 0 || (exitCode != null && output.Contains("already a member"));
        }

        private static string Quote(string text)
        {
            return "\"" + text + "\"";
        }

        private static int? RunNet(string arguments, out string output)
        {
            output = null;
            try
            {
                using (var process = new Process
                {
                    StartInfo = new ProcessStartInfo("net", arguments)
                    {
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true
                    }
                })
                {
                    process.Start();
                    // stderr is drained asynchronously while stdout is read to the end, so neither
                    // pipe can fill up and stall net before it exits.
                    var error = process.StandardError.ReadToEndAsync();
                    output = process.StandardOutput.ReadToEnd() + error.Result;
                    process.WaitForExit();
                    // Only the first word of the arguments is logged, so the password never
                    // reaches the log. Example: "user ServiceUser ..." logs "net user".
                    Log.Info("net " + arguments.Split(' ')[0] + " for the service user: exit code " + process.ExitCode);
                    return process.ExitCode;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Unable to run net");
                // Null means net could not be started or read, which callers treat differently
                // from a nonzero exit code.
                return null;
            }
        }
    }
}
