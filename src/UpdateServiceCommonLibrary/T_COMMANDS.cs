namespace UpdateServiceCommonLibrary
{
    /// <summary>
    /// DataPacket class ids (the values of UnifiedTools_CS.T_SIGNAL, src/UnifiedTools_CS/Signals.cs).
    /// BaseSimSignaling carries the baseboard's enter-boot and REBOOT_BASEBOARD messages, which are boot
    /// messages (M_BASE_B_ENTER_BOOT, M_BASE_B_REBOOT), so it is the boot class.
    /// </summary>
    public enum T_COMMANDS : byte
    {
        /// <summary>
        /// This byte goes on the wire as the packet's class id, so it must stay equal to the
        /// T_SIGNAL value.
        /// </summary>
        BaseSimSignaling = 0x07,    // C_BOOT
        File2Base = 0x17            // C_FILE_TRANSFER
    }
}
