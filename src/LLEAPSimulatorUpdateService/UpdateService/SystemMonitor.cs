using System;
using System.ComponentModel;
using System.Diagnostics;
using Lleap.Simulator.Update.Common;

namespace LLEAPSimulatorUpdateService.UpdateService
{
    /// <summary>
    /// Watches the simulator's system: shutdown requests, the alive messages of the SAPS server and VCA, and reboots.
    /// </summary>
    public class SystemMonitor : INotifyPropertyChanged
    {
        private const string ServerAppName = "ri_app";
        private const string VoiceConferenceAppName = "VoiceConferenceApp";

        public event PropertyChangedEventHandler PropertyChanged;

        public void WaitForShutDownSignal()
        {
            throw new NotImplementedException("Comes with the [system] issue");
        }

        public void AliveMessageReceiver()
        {
            throw new NotImplementedException("Comes with the [system] issue");
        }

        public void DisposeShutDownSignalListener()
        {
            throw new NotImplementedException("Comes with the [system] issue");
        }

        public void DisposeAliveMessageListener()
        {
            throw new NotImplementedException("Comes with the [system] issue");
        }

        public static void RebootSOMStatic()
        {
            Log.Info("Rebooting SOM");
            Process.Start("shutdown", "/r /f /t 0");
        }

        public static void ForceKillServerApp()
        {
            Kill(ServerAppName);
        }

        public static void ForceKillVCAStatic()
        {
            Kill(VoiceConferenceAppName);
        }

        public static void KillServerAppGently()
        {
            foreach (var process in Process.GetProcessesByName(ServerAppName))
            {
                Log.Info("Asking " + ServerAppName + " to close");
                process.CloseMainWindow();
                if (!process.WaitForExit(10 * 1000))
                {
                    process.Kill();
                }
            }
        }

        public static string GetPermanentSettingsFolder()
        {
            // The update service's own settings in the common config folder, which updates leave in place.
            var folder = System.IO.Path.Combine(FolderManager.GetConfigFolder(), "UpdateService");
            System.IO.Directory.CreateDirectory(folder);
            return folder;
        }

        private static void Kill(string processName)
        {
            foreach (var process in Process.GetProcessesByName(processName))
            {
                Log.Info("Killing " + processName);
                process.Kill();
            }
        }
    }
}
