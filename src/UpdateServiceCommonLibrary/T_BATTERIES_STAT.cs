using System;

namespace UpdateServiceCommonLibrary
{
    /// <summary>
    /// The baseboard's batteries status (class 0x12 C_POWER, message 39 M_BATTERIES_STATUS).
    /// Layout of the reply data: byte 0 = the manikin's power source (0 = power cord, 1 = running on battery);
    /// any further bytes (per-battery details) are not read. Another byte 0 value is kept as it is, so callers
    /// see a ManikinPower that is neither member (unknown).
    /// </summary>
    public class T_BATTERIES_STAT
    {
        public enum ManikinPowerEnum : byte
        {
            PowerCord = 0,
            RunningWithBattery = 1
        }

        public bool HasReceivedBatteryStatus { get; set; }

        public ManikinPowerEnum ManikinPower { get; private set; }

        public static T_BATTERIES_STAT FromData(byte[] data)
        {
            if (data == null || data.Length < 1)
            {
                throw new ArgumentException("Batteries status without data");
            }
            return new T_BATTERIES_STAT { ManikinPower = (ManikinPowerEnum)data[0] };
        }
    }
}
