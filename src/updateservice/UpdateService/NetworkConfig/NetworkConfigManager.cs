using System;

namespace LLEAPSimulatorUpdateService.UpdateService.NetworkConfig
{
    /// <summary>
    /// Exports and applies the simulator's complete network profile.
    /// </summary>
    public class NetworkConfigManager
    {
        public void ApplyConfig(string path)
        {
            throw new NotImplementedException("Comes with the [network] issue");
        }

        public string ExportCompleteProfile(bool includeWifiProfiles)
        {
            throw new NotImplementedException("Comes with the [network] issue");
        }
    }
}
