using System;
using System.Globalization;
using System.IO;
using Lleap.Common.Abstractions;

namespace Lleap.Simulator.Update.Common
{
    /// <summary>
    /// Knows whether this is a physical simulator (a SOM inside a manikin, with a baseboard) or a virtual one,
    /// and whether someone has proven physical presence at the simulator.
    /// </summary>
    public class PhysicalAccessManager
    {
        private const string SimulatorKey = "Software\\Zalrevel Medical\\SimMan3G";

        /// <summary>How long a proof of presence at the simulator holds.</summary>
        private static readonly TimeSpan PhysicalVerificationPeriod = TimeSpan.FromMinutes(5);

        public static PhysicalAccessManager Instance { get; } = new PhysicalAccessManager();

        private PhysicalAccessManager()
        {
        }

        /// <summary>
        /// A physical simulator's SOM says so in the registry (RunningOnSOM = 1); anything else is virtual.
        /// </summary>
        public static bool IsVirtual()
        {
            try
            {
                using (IRegistryKey key = RegistryAccessor.LocalMachine.OpenSubKey(SimulatorKey, false))
                {
                    return key?.GetValue("RunningOnSOM", null)?.ToString() != "1";
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Unable to read RunningOnSOM");
                return true;
            }
        }

        /// <summary>
        /// True while someone has proven physical presence at the simulator: the simulator's own programs record
        /// the moment of the proof (a UTC time in ISO 8601) in PhysicalVerification.txt of the SOM's settings
        /// folder, and the proof holds for PhysicalVerificationPeriod from then. Nothing recorded, a record that
        /// cannot be read, an expired one or one from the future: false.
        /// </summary>
        public bool CheckPhysicalVerification()
        {
            try
            {
                var path = Path.Combine(LLEAPSimulatorUpdateService.WindowsPlatformManager.GetSettingsFolder(), "PhysicalVerification.txt");
                DateTime provenAt;
                if (!File.Exists(path) || !DateTime.TryParse(File.ReadAllText(path).Trim(), CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out provenAt))
                {
                    Log.Info("Physical verification: no proof of presence at the simulator");
                    return false;
                }

                var age = DateTime.UtcNow - provenAt;
                var verified = age >= TimeSpan.Zero && age <= PhysicalVerificationPeriod;
                Log.Info("Physical verification: presence proven at " + provenAt.ToString("o") + (verified ? ", in force" : ", not in force"));
                return verified;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Unable to read the physical verification");
                return false;
            }
        }
    }
}
