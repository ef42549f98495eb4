using System;
using System.ComponentModel;

namespace LLEAPSimulatorUpdateService.UpdateService
{
    /// <summary>
    /// Watches the simulator's system: shutdown requests, the alive messages of the SAPS server and VCA, and reboots.
    /// </summary>
    public class SystemMonitor : INotifyPropertyChanged
    {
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
            throw new NotImplementedException("Comes with the [system] issue");
        }

        public static void ForceKillServerApp()
        {
            throw new NotImplementedException("Comes with the [system] issue");
        }

        public static void ForceKillVCAStatic()
        {
            throw new NotImplementedException("Comes with the [system] issue");
        }

        public static void KillServerAppGently()
        {
            throw new NotImplementedException("Comes with the [system] issue");
        }

        public static string GetPermanentSettingsFolder()
        {
            throw new NotImplementedException("Comes with the [system] issue");
        }
    }
}
