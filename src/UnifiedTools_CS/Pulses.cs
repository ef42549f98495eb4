namespace UnifiedTools_CS
{
    /// <summary>
    /// Pulse messages IDs
    /// </summary>
    public enum T_PULSE : int
    {
        /// <summary>
        /// left carotid
        /// </summary>
        M_CHK_LEFT_CAROTID = 0x01,

        /// <summary>
        /// right carotid
        /// </summary>
        M_CHK_RIGHT_CAROTID,

        /// <summary>
        /// left radial
        /// </summary>
        M_CHK_LEFT_RADIAL,
        
        /// <summary>
        /// left brachial
        /// </summary>
        M_CHK_LEFT_BRACHIAL,
        
        /// <summary>
        /// left femoral
        /// </summary>
        M_CHK_LEFT_FEMORAL,

        /// <summary>
        /// right femoral
        /// </summary>
        M_CHK_RIGHT_FEMORAL,

        M_PULSE_BEAT = 0x09,
        M_MANUAL_PULSESTR_SETTING = 0x0a,
        M_PULSE_RATE = 0x0b,

        M_CHK_LEFT_DORSAL = 0x0c,
        M_CHK_LEFT_POSTIB = 0x0d,
        M_CHK_LEFT_POP = 0x0e,
        M_CHK_RIGHT_POP = 0x0f,
        M_CHK_RIGHT_DORSAL = 0x10,
        M_CHK_RIGHT_POSTIB = 0x11,
        M_CHK_RIGHT_RADIAL = 0x12
    };
}
