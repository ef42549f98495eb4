namespace UpdateServiceCommonLibrary
{
    /// <summary>
    /// Boot (firmware update) messages, sent and answered in class id 0x07 (C_BOOT).
    /// Each value is the wire byte of UpdateService.T_BOOT_TYPES
    /// (src/UpdateService/CommunicationTypes.cs) for the step that FirmwareManager performs with
    /// the member. FirmwareManager.AddBoards passes the members to FirmwareBoard's constructor in this order:
    ///   *BootVersionReq/*BootVerReq          -> enterboot slot      -> M_x_ENTER_BOOT        / M_x_BOOT_RESP
    ///   *BootUartForce*Req (Gen3 only)       -> eraseflash slot     -> M_x_ERASE_FLASH       / M_x_ERASE_FLASH_RESP (data: 2-byte erase time, ms)
    ///   *EnterBoot(Req)                      -> bootver slot        -> M_x_GET_BOOT_VER      / M_x_GET_BOOT_VER_RESP
    ///   *BootEraseReq                        -> progrow slot        -> M_x_PROG_ROW          / M_x_BOOT_RESP
    ///   *BootRowReq                          -> enableuserprog slot -> M_x_ENABLE_USER_PROG  / M_x_BOOT_RESP
    ///   *BootDoneReq                         -> exitboot slot       -> M_x_EXIT_BOOT         / M_x_BOOT_RESP
    /// so the bytes on the wire carry the meaning the code gives them. In this protocol, one board's
    /// enter/row/user-prog/exit steps are all acknowledged by its single BOOT_RESP (data[0] == 1 on success).
    /// </summary>
    public enum T_BOOT_TYPES : byte
    {
        /// <summary>
        /// The underlying type is byte, so every value must fit in 0x00..0xFF; the highest used is
        /// 0x94. Casting a byte with no member still succeeds, and only Enum.IsDefined rejects it.
        /// </summary>
        None = 0x00,

        // Baseboard (its enter boot goes out in class T_COMMANDS.BaseSimSignaling, the flashing itself over the raw bootloader port)
        BaseBootVersionReq = 0x05,                          // M_BASE_B_ENTER_BOOT
        /// <summary>
        /// Several members share a value; for example, the four Base Resp/Rsp names are all 0x0F.
        /// Enum.ToString or Enum.GetName on 0x0F may return any of them, and a switch cannot list
        /// two of them as separate cases. A reply byte names the board, not the step, so match it
        /// by the step that was sent.
        /// </summary>
        BaseBootVersionResp = 0x0F,                         // M_BASE_B_BOOT_RESP
        /// <summary>
        /// Each Gen1 message kind takes one value per board in the order Head, IV, Leg, Valve,
        /// Base. These runs are ENTER_BOOT 0x01..0x05, BOOT_RESP 0x0B..0x0F, EXIT_BOOT 0x10..0x14,
        /// GET_BOOT_VER 0x1A..0x1E, GET_BOOT_VER_RESP 0x1F..0x23 and ENABLE_USER_PROG 0x24..0x28.
        /// </summary>
        BaseBaseBEnterBoot = 0x1E,                          // M_BASE_B_GET_BOOT_VER
        BaseBaseBEnterBootRsp = 0x23,                       // M_BASE_B_GET_BOOT_VER_RESP
        /// <summary>
        /// The baseboard's programming step is PROG_DATA at 0x0A, outside the PROG_ROW run
        /// 0x29..0x2C used by Head, IV, Leg and Valve.
        /// </summary>
        BaseBootEraseReq = 0x0A,                            // M_BASE_B_PROG_DATA
        BaseBootEraseRsp = 0x0F,                            // M_BASE_B_BOOT_RESP
        BaseBootRowReq = 0x28,                              // M_BASE_B_ENABLE_USER_PROG
        BaseBootRowRsp = 0x0F,                              // M_BASE_B_BOOT_RESP
        BaseBootDoneReq = 0x14,                             // M_BASE_B_EXIT_BOOT
        BaseBootDoneRsp = 0x0F,                             // M_BASE_B_BOOT_RESP

        // Baseboard flash file system (its boot version slot; the reply data is the ASCII version)
        BaseBootFFSEnter = 0x2E,                            // M_FS_REQ_VER
        /// <summary>
        /// These two values lie between the Gen1 range, which ends at 0x2C, and the Gen2 blocks,
        /// which start at 0x30.
        /// </summary>
        BaseBootFFSEnterRsp = 0x2F,                         // M_FS_RESP_VER

        // Head board (Gen1)
        HeadBootVersionReq = 0x01,                          // M_HEAD_B_ENTER_BOOT
        HeadBootVersionResp = 0x0B,                         // M_HEAD_B_BOOT_RESP
        HeadEnterBoot = 0x1A,                               // M_HEAD_B_GET_BOOT_VER
        HeadEnterBootRsp = 0x1F,                            // M_HEAD_B_GET_BOOT_VER_RESP
        HeadBootEraseReq = 0x29,                            // M_HEAD_B_PROG_ROW
        HeadBootEraseRsp = 0x0B,                            // M_HEAD_B_BOOT_RESP
        HeadBootRowReq = 0x24,                              // M_HEAD_B_ENABLE_USER_PROG
        HeadBootRowRsp = 0x0B,                              // M_HEAD_B_BOOT_RESP
        HeadBootDoneReq = 0x10,                             // M_HEAD_B_EXIT_BOOT
        HeadBootDoneRsp = 0x0B,                             // M_HEAD_B_BOOT_RESP

        // IV board (Gen1)
        IVBootVersionReq = 0x02,                            // M_IV_B_ENTER_BOOT
        IVBootVersionResp = 0x0C,                           // M_IV_B_BOOT_RESP
        IVEnterBoot = 0x1B,                                 // M_IV_B_GET_BOOT_VER
        IVEnterBootRsp = 0x20,                              // M_IV_B_GET_BOOT_VER_RESP
        IVBootEraseReq = 0x2A,                              // M_IV_B_PROG_ROW
        IVBootEraseRsp = 0x0C,                              // M_IV_B_BOOT_RESP
        IVBootRowReq = 0x25,                                // M_IV_B_ENABLE_USER_PROG
        IVBootRowRsp = 0x0C,                                // M_IV_B_BOOT_RESP
        IVBootDoneReq = 0x11,                               // M_IV_B_EXIT_BOOT
        IVBootDoneRsp = 0x0C,                               // M_IV_B_BOOT_RESP

        // Leg board (Gen1)
        LegBootVersionReq = 0x03,                           // M_LEG_B_ENTER_BOOT
        LegBootVersionResp = 0x0D,                          // M_LEG_B_BOOT_RESP
        LegEnterBoot = 0x1C,                                // M_LEG_B_GET_BOOT_VER
        LegEnterBootRsp = 0x21,                             // M_LEG_B_GET_BOOT_VER_RESP
        LegBootEraseReq = 0x2B,                             // M_LEG_B_PROG_ROW
        LegBootEraseRsp = 0x0D,                             // M_LEG_B_BOOT_RESP
        LegBootRowReq = 0x26,                               // M_LEG_B_ENABLE_USER_PROG
        LegBootRowRsp = 0x0D,                               // M_LEG_B_BOOT_RESP
        LegBootDoneReq = 0x12,                              // M_LEG_B_EXIT_BOOT
        LegBootDoneRsp = 0x0D,                              // M_LEG_B_BOOT_RESP

        // Valve board (Gen1)
        ValveBootVersionReq = 0x04,                         // M_VALVE_B_ENTER_BOOT
        ValveBootVersionResp = 0x0E,                        // M_VALVE_B_BOOT_RESP
        ValveEnterBoot = 0x1D,                              // M_VALVE_B_GET_BOOT_VER
        ValveEnterBootRsp = 0x22,                           // M_VALVE_B_GET_BOOT_VER_RESP
        ValveBootEraseReq = 0x2C,                           // M_VALVE_B_PROG_ROW
        ValveBootEraseRsp = 0x0E,                           // M_VALVE_B_BOOT_RESP
        ValveBootRowReq = 0x27,                             // M_VALVE_B_ENABLE_USER_PROG
        ValveBootRowRsp = 0x0E,                             // M_VALVE_B_BOOT_RESP
        ValveBootDoneReq = 0x13,                            // M_VALVE_B_EXIT_BOOT
        ValveBootDoneRsp = 0x0E,                            // M_VALVE_B_BOOT_RESP

        // Chest = compressor board (Gen2)
        ChestBootVersionReq = 0x30,                         // M_COMPRESSOR_B_ENTER_BOOT
        /// <summary>
        /// Each Gen2 board uses a 10-value block: Chest starts at 0x30 and Pulse at 0x3A. Offsets
        /// from the start are ENTER_BOOT +0, BOOT_RESP +3, EXIT_BOOT +4, GET_BOOT_VER +6,
        /// GET_BOOT_VER_RESP +7, ENABLE_USER_PROG +8 and PROG_ROW +9; +1, +2 and +5 have no member.
        /// </summary>
        ChestBootVersionResp = 0x33,                        // M_COMPRESSOR_B_BOOT_RESP
        ChestEnterBoot = 0x36,                              // M_COMPRESSOR_B_GET_BOOT_VER
        ChestEnterBootRsp = 0x37,                           // M_COMPRESSOR_B_GET_BOOT_VER_RESP
        ChestBootEraseReq = 0x39,                           // M_COMPRESSOR_B_PROG_ROW
        ChestBootEraseRsp = 0x33,                           // M_COMPRESSOR_B_BOOT_RESP
        ChestBootRowReq = 0x38,                             // M_COMPRESSOR_B_ENABLE_USER_PROG
        ChestBootRowRsp = 0x33,                             // M_COMPRESSOR_B_BOOT_RESP
        ChestBootDoneReq = 0x34,                            // M_COMPRESSOR_B_EXIT_BOOT
        ChestBootDoneRsp = 0x33,                            // M_COMPRESSOR_B_BOOT_RESP

        // Pulse board (Gen2)
        PulseBootVersionReq = 0x3A,                         // M_PULSE_B_ENTER_BOOT
        PulseBootVersionResp = 0x3D,                        // M_PULSE_B_BOOT_RESP
        PulseEnterBoot = 0x40,                              // M_PULSE_B_GET_BOOT_VER
        PulseEnterBootRsp = 0x41,                           // M_PULSE_B_GET_BOOT_VER_RESP
        PulseBootEraseReq = 0x43,                           // M_PULSE_B_PROG_ROW
        PulseBootEraseRsp = 0x3D,                           // M_PULSE_B_BOOT_RESP
        PulseBootRowReq = 0x42,                             // M_PULSE_B_ENABLE_USER_PROG
        PulseBootRowRsp = 0x3D,                             // M_PULSE_B_BOOT_RESP
        PulseBootDoneReq = 0x3E,                            // M_PULSE_B_EXIT_BOOT
        PulseBootDoneRsp = 0x3D,                            // M_PULSE_B_BOOT_RESP

        // SpO2 left arm (Gen3)
        LArmSpO2BootVerReq = 0x44,                          // M_SPO2_LEFT_B_ENTER_BOOT
        /// <summary>
        /// Each Gen3 board uses a 9-value block: ENTER_BOOT +0, BOOT_RESP +1, EXIT_BOOT +2,
        /// ERASE_FLASH +3, ERASE_FLASH_RESP +4, GET_BOOT_VER +5, GET_BOOT_VER_RESP +6,
        /// ENABLE_USER_PROG +7 and PROG_ROW +8. The blocks start at 0x44, 0x4D, 0x56, 0x5F, 0x68,
        /// 0x71, 0x7A, 0x83 and 0x8C, so the first value after them is 0x95.
        /// </summary>
        LArmSpO2BootVerRsp = 0x45,                          // M_SPO2_LEFT_B_BOOT_RESP
        /// <summary>
        /// Each Gen3 board has its own ERASE_FLASH_RESP value that no other member shares, so this
        /// reply byte alone names both board and step.
        /// </summary>
        LArmSpO2BootUartForceSpO2Req = 0x47,                // M_SPO2_LEFT_B_ERASE_FLASH
        LArmSpO2BootUart2ForceSpO2Rsp = 0x48,               // M_SPO2_LEFT_B_ERASE_FLASH_RESP
        LArmSpO2EnterBootReq = 0x49,                        // M_SPO2_LEFT_B_GET_BOOT_VER
        LArmSpO2EnterBootRsp = 0x4A,                        // M_SPO2_LEFT_B_GET_BOOT_VER_RESP
        LArmSpO2BootEraseReq = 0x4C,                        // M_SPO2_LEFT_B_PROG_ROW
        LArmSpO2BootEraseRsp = 0x45,                        // M_SPO2_LEFT_B_BOOT_RESP
        LArmSpO2BootRowReq = 0x4B,                          // M_SPO2_LEFT_B_ENABLE_USER_PROG
        LArmSpO2BootRowRsp = 0x45,                          // M_SPO2_LEFT_B_BOOT_RESP
        LArmSpO2BootDoneReq = 0x46,                         // M_SPO2_LEFT_B_EXIT_BOOT
        LArmSpO2BootDoneRsp = 0x45,                         // M_SPO2_LEFT_B_BOOT_RESP

        // SpO2 right arm (Gen3)
        RArmSpO2BootVerReq = 0x4D,                          // M_SPO2_RIGHT_B_ENTER_BOOT
        RArmSpO2BootVerRsp = 0x4E,                          // M_SPO2_RIGHT_B_BOOT_RESP
        RArmSpO2BootUartForceSpO2Req = 0x50,                // M_SPO2_RIGHT_B_ERASE_FLASH
        RArmSpO2BootUart2ForceSpO2Rsp = 0x51,               // M_SPO2_RIGHT_B_ERASE_FLASH_RESP
        RArmSpO2EnterBootReq = 0x52,                        // M_SPO2_RIGHT_B_GET_BOOT_VER
        RArmSpO2EnterBootRsp = 0x53,                        // M_SPO2_RIGHT_B_GET_BOOT_VER_RESP
        RArmSpO2BootEraseReq = 0x55,                        // M_SPO2_RIGHT_B_PROG_ROW
        RArmSpO2BootEraseRsp = 0x4E,                        // M_SPO2_RIGHT_B_BOOT_RESP
        RArmSpO2BootRowReq = 0x54,                          // M_SPO2_RIGHT_B_ENABLE_USER_PROG
        RArmSpO2BootRowRsp = 0x4E,                          // M_SPO2_RIGHT_B_BOOT_RESP
        RArmSpO2BootDoneReq = 0x4F,                         // M_SPO2_RIGHT_B_EXIT_BOOT
        RArmSpO2BootDoneRsp = 0x4E,                         // M_SPO2_RIGHT_B_BOOT_RESP

        // NIBP OSC left arm (Gen3)
        LArmNIBPOSCBootVerReq = 0x56,                       // M_NIBP_OSC_LEFT_B_ENTER_BOOT
        LArmNIBPOSCBootVerRsp = 0x57,                       // M_NIBP_OSC_LEFT_B_BOOT_RESP
        LArmNIBPOSCBootUartForceNIBPOSCReq = 0x59,          // M_NIBP_OSC_LEFT_B_ERASE_FLASH
        LArmNIBPOSCBootUart2ForceNIBPOSCRsp = 0x5A,         // M_NIBP_OSC_LEFT_B_ERASE_FLASH_RESP
        LArmNIBPOSCEnterBootReq = 0x5B,                     // M_NIBP_OSC_LEFT_B_GET_BOOT_VER
        LArmNIBPOSCEnterBootRsp = 0x5C,                     // M_NIBP_OSC_LEFT_B_GET_BOOT_VER_RESP
        LArmNIBPOSCBootEraseReq = 0x5E,                     // M_NIBP_OSC_LEFT_B_PROG_ROW
        LArmNIBPOSCBootEraseRsp = 0x57,                     // M_NIBP_OSC_LEFT_B_BOOT_RESP
        LArmNIBPOSCBootRowReq = 0x5D,                       // M_NIBP_OSC_LEFT_B_ENABLE_USER_PROG
        LArmNIBPOSCBootRowRsp = 0x57,                       // M_NIBP_OSC_LEFT_B_BOOT_RESP
        LArmNIBPOSCBootDoneReq = 0x58,                      // M_NIBP_OSC_LEFT_B_EXIT_BOOT
        LArmNIBPOSCBootDoneRsp = 0x57,                      // M_NIBP_OSC_LEFT_B_BOOT_RESP

        // NIBP OSC right arm (Gen3)
        RArmNIBPOSCBootVerReq = 0x5F,                       // M_NIBP_OSC_RIGHT_B_ENTER_BOOT
        RArmNIBPOSCBootVerRsp = 0x60,                       // M_NIBP_OSC_RIGHT_B_BOOT_RESP
        RArmNIBPOSCBootUartForceNIBPOSCReq = 0x62,          // M_NIBP_OSC_RIGHT_B_ERASE_FLASH
        RArmNIBPOSCBootUart2ForceNIBPOSCRsp = 0x63,         // M_NIBP_OSC_RIGHT_B_ERASE_FLASH_RESP
        RArmNIBPOSCEnterBootReq = 0x64,                     // M_NIBP_OSC_RIGHT_B_GET_BOOT_VER
        RArmNIBPOSCEnterBootRsp = 0x65,                     // M_NIBP_OSC_RIGHT_B_GET_BOOT_VER_RESP
        RArmNIBPOSCBootEraseReq = 0x67,                     // M_NIBP_OSC_RIGHT_B_PROG_ROW
        RArmNIBPOSCBootEraseRsp = 0x60,                     // M_NIBP_OSC_RIGHT_B_BOOT_RESP
        RArmNIBPOSCBootRowReq = 0x66,                       // M_NIBP_OSC_RIGHT_B_ENABLE_USER_PROG
        RArmNIBPOSCBootRowRsp = 0x60,                       // M_NIBP_OSC_RIGHT_B_BOOT_RESP
        RArmNIBPOSCBootDoneReq = 0x61,                      // M_NIBP_OSC_RIGHT_B_EXIT_BOOT
        RArmNIBPOSCBootDoneRsp = 0x60,                      // M_NIBP_OSC_RIGHT_B_BOOT_RESP

        // Convulsion left arm (Gen3)
        LArmConvulsionBootVerReq = 0x68,                    // M_CONVULSION_LEFT_ARM_B_ENTER_BOOT
        LArmConvulsionBootVerRsp = 0x69,                    // M_CONVULSION_LEFT_ARM_B_BOOT_RESP
        LArmConvulsionBootUartForceConvulsionReq = 0x6B,    // M_CONVULSION_LEFT_ARM_B_ERASE_FLASH
        LArmConvulsionBootUart2ForceConvulsionRsp = 0x6C,   // M_CONVULSION_LEFT_ARM_B_ERASE_FLASH_RESP
        LArmConvulsionEnterBootReq = 0x6D,                  // M_CONVULSION_LEFT_ARM_B_GET_BOOT_VER
        LArmConvulsionEnterBootRsp = 0x6E,                  // M_CONVULSION_LEFT_ARM_B_GET_BOOT_VER_RESP
        LArmConvulsionBootEraseReq = 0x70,                  // M_CONVULSION_LEFT_ARM_B_PROG_ROW
        LArmConvulsionBootEraseRsp = 0x69,                  // M_CONVULSION_LEFT_ARM_B_BOOT_RESP
        LArmConvulsionBootRowReq = 0x6F,                    // M_CONVULSION_LEFT_ARM_B_ENABLE_USER_PROG
        LArmConvulsionBootRowRsp = 0x69,                    // M_CONVULSION_LEFT_ARM_B_BOOT_RESP
        LArmConvulsionBootDoneReq = 0x6A,                   // M_CONVULSION_LEFT_ARM_B_EXIT_BOOT
        LArmConvulsionBootDoneRsp = 0x69,                   // M_CONVULSION_LEFT_ARM_B_BOOT_RESP

        // Convulsion right arm (Gen3)
        RArmConvulsionBootVerReq = 0x71,                    // M_CONVULSION_RIGHT_ARM_B_ENTER_BOOT
        RArmConvulsionBootVerRsp = 0x72,                    // M_CONVULSION_RIGHT_ARM_B_BOOT_RESP
        RArmConvulsionBootUartForceConvulsionReq = 0x74,    // M_CONVULSION_RIGHT_ARM_B_ERASE_FLASH
        RArmConvulsionBootUart2ForceConvulsionRsp = 0x75,   // M_CONVULSION_RIGHT_ARM_B_ERASE_FLASH_RESP
        RArmConvulsionEnterBootReq = 0x76,                  // M_CONVULSION_RIGHT_ARM_B_GET_BOOT_VER
        RArmConvulsionEnterBootRsp = 0x77,                  // M_CONVULSION_RIGHT_ARM_B_GET_BOOT_VER_RESP
        RArmConvulsionBootEraseReq = 0x79,                  // M_CONVULSION_RIGHT_ARM_B_PROG_ROW
        RArmConvulsionBootEraseRsp = 0x72,                  // M_CONVULSION_RIGHT_ARM_B_BOOT_RESP
        RArmConvulsionBootRowReq = 0x78,                    // M_CONVULSION_RIGHT_ARM_B_ENABLE_USER_PROG
        RArmConvulsionBootRowRsp = 0x72,                    // M_CONVULSION_RIGHT_ARM_B_BOOT_RESP
        RArmConvulsionBootDoneReq = 0x73,                   // M_CONVULSION_RIGHT_ARM_B_EXIT_BOOT
        RArmConvulsionBootDoneRsp = 0x72,                   // M_CONVULSION_RIGHT_ARM_B_BOOT_RESP

        // Pulse left arm (Gen3)
        LArmPulseBootVerReq = 0x7A,                         // M_PULSE_LEFT_ARM_B_ENTER_BOOT
        LArmPulseBootVerRsp = 0x7B,                         // M_PULSE_LEFT_ARM_B_BOOT_RESP
        LArmPulseBootUartForcePulseReq = 0x7D,              // M_PULSE_LEFT_ARM_B_ERASE_FLASH
        LArmPulseBootUart2ForcePulseRsp = 0x7E,             // M_PULSE_LEFT_ARM_B_ERASE_FLASH_RESP
        LArmPulseEnterBootReq = 0x7F,                       // M_PULSE_LEFT_ARM_B_GET_BOOT_VER
        LArmPulseEnterBootRsp = 0x80,                       // M_PULSE_LEFT_ARM_B_GET_BOOT_VER_RESP
        LArmPulseBootEraseReq = 0x82,                       // M_PULSE_LEFT_ARM_B_PROG_ROW
        LArmPulseBootEraseRsp = 0x7B,                       // M_PULSE_LEFT_ARM_B_BOOT_RESP
        LArmPulseBootRowReq = 0x81,                         // M_PULSE_LEFT_ARM_B_ENABLE_USER_PROG
        LArmPulseBootRowRsp = 0x7B,                         // M_PULSE_LEFT_ARM_B_BOOT_RESP
        LArmPulseBootDoneReq = 0x7C,                        // M_PULSE_LEFT_ARM_B_EXIT_BOOT
        LArmPulseBootDoneRsp = 0x7B,                        // M_PULSE_LEFT_ARM_B_BOOT_RESP

        // Pulse right arm (Gen3)
        RArmPulseBootVerReq = 0x83,                         // M_PULSE_RIGHT_ARM_B_ENTER_BOOT
        RArmPulseBootVerRsp = 0x84,                         // M_PULSE_RIGHT_ARM_B_BOOT_RESP
        RArmPulseBootUartForcePulseReq = 0x86,              // M_PULSE_RIGHT_ARM_B_ERASE_FLASH
        RArmPulseBootUart2ForcePulseRsp = 0x87,             // M_PULSE_RIGHT_ARM_B_ERASE_FLASH_RESP
        RArmPulseEnterBootReq = 0x88,                       // M_PULSE_RIGHT_ARM_B_GET_BOOT_VER
        RArmPulseEnterBootRsp = 0x89,                       // M_PULSE_RIGHT_ARM_B_GET_BOOT_VER_RESP
        RArmPulseBootEraseReq = 0x8B,                       // M_PULSE_RIGHT_ARM_B_PROG_ROW
        RArmPulseBootEraseRsp = 0x84,                       // M_PULSE_RIGHT_ARM_B_BOOT_RESP
        RArmPulseBootRowReq = 0x8A,                         // M_PULSE_RIGHT_ARM_B_ENABLE_USER_PROG
        RArmPulseBootRowRsp = 0x84,                         // M_PULSE_RIGHT_ARM_B_BOOT_RESP
        RArmPulseBootDoneReq = 0x85,                        // M_PULSE_RIGHT_ARM_B_EXIT_BOOT
        RArmPulseBootDoneRsp = 0x84,                        // M_PULSE_RIGHT_ARM_B_BOOT_RESP

        // Head board plus (Gen3): the block after the other boards', in the same order as the other Gen3 boards
        HeadPlusBootVerReq = 0x8C,                          // (ENTER_BOOT)
        /// <summary>
        /// Same 9-value layout starting at 0x8C; for example, PROG_ROW is 0x8C + 8 = 0x94, the
        /// highest value in the enum.
        /// </summary>
        HeadPlusBootVerRsp = 0x8D,                          // (BOOT_RESP)
        HeadPlusBootUartForceReq = 0x8F,                    // (ERASE_FLASH)
        HeadPlusBootUart2ForceRsp = 0x90,                   // (ERASE_FLASH_RESP)
        HeadPlusEnterBootReq = 0x91,                        // (GET_BOOT_VER)
        HeadPlusEnterBootRsp = 0x92,                        // (GET_BOOT_VER_RESP)
        HeadPlusBootEraseReq = 0x94,                        // (PROG_ROW)
        HeadPlusBootEraseRsp = 0x8D,                        // (BOOT_RESP)
        HeadPlusBootRowReq = 0x93,                          // (ENABLE_USER_PROG)
        HeadPlusBootRowRsp = 0x8D,                          // (BOOT_RESP)
        HeadPlusBootDoneReq = 0x8E,                         // (EXIT_BOOT)
        HeadPlusBootDoneRsp = 0x8D                          // (BOOT_RESP)
    }
}
