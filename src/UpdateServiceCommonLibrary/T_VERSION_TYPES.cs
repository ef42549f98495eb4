namespace UpdateServiceCommonLibrary
{
    /// <summary>
    /// Version messages (class id 0x01, C_VERSION). Values are the wire bytes of
    /// UnifiedTools_CS.T_VERSION_TYPES (src/UnifiedTools_CS/Version.cs); the IV board is the drug event board there.
    /// HeadPlus takes the pair after the last one there.
    /// </summary>
    public enum T_VERSION_TYPES : byte
    {
        None = 0x00,
        /// <summary>
        /// Each request is odd and its response is the next value, as in ChestVersionReq 0x0D
        /// answered by 0x0E; keep this pairing for any new message.
        /// </summary>
        BaseRibVersionReq = 0x01,           // M_REQ_VERSION_BASE_B
        BaseRibVersionResp = 0x02,
        IvVersionReq = 0x03,                // M_REQ_VERSION_DRUG_EV
        IvVersionResp = 0x04,
        HeadVersionReq = 0x05,              // M_REQ_VERSION_HEAD
        HeadVersionResp = 0x06,
        ValveVersionReq = 0x07,             // M_REQ_VERSION_VALVE_B
        ValveVersionResp = 0x08,
        LegVersionReq = 0x09,               // M_REQ_VERSION_LEG_B
        LegVersionResp = 0x0A,
        /// <summary>
        /// The values 0x0B and 0x0C are skipped because these are the wire bytes; a new pair must
        /// not take them without a matching wire value.
        /// </summary>
        ChestVersionReq = 0x0D,             // M_REQ_VERSION_COMP_B
        ChestVersionResp = 0x0E,
        PulseVersionReq = 0x0F,             // M_REQ_VERSION_PULSE_B
        PulseVersionResp = 0x10,
        LArmSpO2VersionReq = 0x11,          // M_REQ_VERSION_SPO2_LEFT_B
        LArmSpO2VersionResp = 0x12,
        RArmSpO2VersionReq = 0x13,          // M_REQ_VERSION_SPO2_RIGHT_B
        RArmSpO2VersionResp = 0x14,
        LArmNIBPOSCVersionReq = 0x15,       // M_REQ_VERSION_NIBP_OSC_LEFT_B
        LArmNIBPOSCVersionResp = 0x16,
        RArmNIBPOSCVersionReq = 0x17,       // M_REQ_VERSION_NIBP_OSC_RIGHT_B
        RArmNIBPOSCVersionResp = 0x18,
        LArmConvulsionVersionReq = 0x19,    // M_REQ_VERSION_CONVULSION_LEFT_ARM_B
        LArmConvulsionVersionResp = 0x1A,
        RArmConvulsionVersionReq = 0x1B,    // M_REQ_VERSION_CONVULSION_RIGHT_ARM_B
        RArmConvulsionVersionResp = 0x1C,
        LArmPulseVersionReq = 0x1D,         // M_REQ_VERSION_PULSE_LEFT_ARM_B
        LArmPulseVersionResp = 0x1E,
        RArmPulseVersionReq = 0x1F,         // M_REQ_VERSION_PULSE_RIGHT_ARM_B
        RArmPulseVersionResp = 0x20,
        /// <summary>
        /// New pairs go after 0x22, so that no existing wire byte moves.
        /// </summary>
        HeadPlusVersionReq = 0x21,          // the pair after the last one
        HeadPlusVersionResp = 0x22
    }
}
