/*
 * Bit flags for device capabilities. Values combine with bitwise OR, so LockSupported with
 * Removable is 0x0005, and Unknown (0) means no flag is set.
 */
using System;

namespace LLEAPSimulatorUpdateService.UpdateService.UpdateServiceLib
{
    [Flags]
    public enum DeviceCapabilities
    {
        Unknown = 0x0000,
        LockSupported = 0x0001,
        EjectSupported = 0x0002,
        Removable = 0x0004,
        DockDevice = 0x0008,
        UniqueId = 0x0010,
        SilentInstall = 0x0020,
        RawDeviceOk = 0x0040,
        SurpriseRemovalOk = 0x0080,
        HardwareDisabled = 0x0100,
        NonDynamic = 0x0200,
    }
}
