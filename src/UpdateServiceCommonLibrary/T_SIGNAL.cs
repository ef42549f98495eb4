namespace UpdateServiceCommonLibrary
{
    /// <summary>
    /// Message ids sent in class T_COMMANDS.BaseSimSignaling.
    /// </summary>
    public enum T_SIGNAL : byte
    {
        REBOOT_BASEBOARD = 0x2D     // M_BASE_B_REBOOT
    }
}
