using System;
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

        public bool CheckPhysicalVerification()
        {
            throw new NotImplementedException("Physical verification comes with the [system] issue");
        }
    }
}
