namespace UnifiedTools_CS
{
    /// <summary>
    /// PowerSave messages IDs
    /// </summary>
    public enum T_POWERSAVE : int
    {
        // set
        M_ENTER_POWERSAVE_MODE = 0x01,
        M_EXIT_POWERSAVE_MODE,
        M_SET_IV_POWER_REDUCTION,
        // get
        M_GET_IV_POWER_REDUCTION,
        M_IV_POWER_REDUCTION,
    };
}
