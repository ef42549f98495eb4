using System;
using System.Diagnostics;
using System.Reflection;
using System.ServiceProcess;
using Lleap.Simulator.Update.Common;

namespace LLEAPSimulatorUpdateService.Framework {
    /// <summary>
    /// Registers and removes the service with the Service Control Manager (sc.exe), as its WindowsService attribute describes it.
    /// </summary>
    public static class WindowsServiceInstaller {
        /// <summary>
        /// Registers the entry assembly's path as the binary, so this must run from the executable
        /// that is to be registered.
        /// </summary>
        public static void RuntimeInstall<T>() where T : IWindowsService {
            var attribute = WindowsServiceAttribute.Of(typeof(T));
            string path = Assembly.GetEntryAssembly().Location;
            // Maps the start mode to sc values. Automatic gives auto, Disabled gives disabled, and
            // every other mode gives demand.
            string start = attribute.StartMode == ServiceStartMode.Automatic ? "auto"
                         : attribute.StartMode == ServiceStartMode.Disabled ? "disabled" : "demand";
            string depends = attribute.ServiceDependsOn != null && attribute.ServiceDependsOn.Length > 0
                           ? $" depend= {string.Join("/", attribute.ServiceDependsOn)}" : "";

            Sc($"create \"{attribute.Name}\" binPath= \"{path}\" start= {start} DisplayName= \"{attribute.DisplayName}\"{depends}");
            // Set by a second call after create. If it fails, the exception comes after the
            // service already exists.
            Sc($"description \"{attribute.Name}\" \"{attribute.Description}\"");
        }

        public static void RuntimeUnInstall<T>() where T : IWindowsService {
            var attribute = WindowsServiceAttribute.Of(typeof(T));
            // Stop fails when the service is not running, so its exit code is ignored. Delete must
            // succeed.
            Sc($"stop \"{attribute.Name}\"", false);
            Sc($"delete \"{attribute.Name}\"");
        }

        private static void Sc(string arguments, bool mustSucceed = true) {
            Log.Info("sc " + arguments);
            using (var process = Process.Start(new ProcessStartInfo("sc", arguments) { UseShellExecute = false, CreateNoWindow = true })) {
                // Waits for sc without a timeout.
                process.WaitForExit();
                if (mustSucceed && process.ExitCode != 0) {
                    throw new InvalidOperationException($"sc {arguments} failed with exit code {process.ExitCode}");
                }
            }
        }
    }
}
