/*
 * Message type codes for the manikin's control boards: file transfer, connection and serial
 * commands, bus error codes, event polling, board function settings and bootloader commands. A
 * code's meaning depends on which enum it is read as, because the same number recurs. For example
 * 0x02 is M_FT_FILE_TO_BASE_B_DATA, M_EVENTS, M_MANIKIN_FUNCTIONS and M_IV_B_ENTER_BOOT. Every
 * value in these enums is below 256, so each fits in one byte.
 */
using System.Runtime;


namespace UpdateService
{
    //#########################################################################################
    //Används vid kommunikation med flashkrets när drugevent inte är version 2
    //#########################################################################################
    public enum T_FILESYS
    {
        /// <summary>
        /// Values are set explicitly from 1 to 5 in the order START, DATA, END, RESP, SIZE, so
        /// reordering the members does not change their numbers.
        /// </summary>
        M_FT_FILE_TO_BASE_B_START = 0x01,
        M_FT_FILE_TO_BASE_B_DATA = 0x02,
        M_FT_FILE_TO_BASE_B_END = 0x03,
        M_FT_FILE_TO_BASE_B_RESP = 0x04,
        M_FT_FILE_TO_BASE_B_SIZE = 0x05
    }

    /// <summary>
    /// Codes are sparse rather than consecutive. Requests and their responses sit on adjacent
    /// numbers, such as 0x0a and 0x0b for the connection check and 0x14 and 0x15 for reading the
    /// serial.
    /// </summary>
    public enum T_GENERAL_TYPES
    {
        M_I2C_REQ_CONNECTED = 0x0a,
        M_I2C_RESP_CONNECTED = 0x0b,
        M_RESET_BASEBOARD = 0x0f,
        M_READ_SERIAL = 0x14,
        M_READ_SERIAL_RESPONSE = 0x15,
        M_STORE_SERIAL = 0x16,
        M_STORE_SERIAL_RESPONSE = 0x17
    }

    /// <summary>
    /// Only the first member has an explicit value and the rest count up from 0, so
    /// M_DRUG_EVENT_NO_DEVICE is 1 and M_PULSE_B_NO_DEVICE is 18. Inserting a member anywhere but
    /// at the end shifts every later code.
    /// </summary>
    public enum T_BUS_ERR
    {
        M_RESEND = 0,
        M_DRUG_EVENT_NO_DEVICE,
        M_HEAD_NO_DEVICE,
        M_VALVE_NO_DEVICE,
        M_LEG_NO_DEVICE,
        /// <summary>
        /// Boards have a RESP and a NORESP code each. The compressor and pulse board pairs and
        /// their NO_DEVICE codes sit after the leg board codes rather than with the other boards of
        /// the same kind.
        /// </summary>
        M_IV_B_MSG_RESP,
        M_HEAD_B_MSG_RESP,
        M_VALVE_B_MSG_RESP,
        M_LEG_B_MSG_RESP,
        M_IV_B_MSG_NORESP,
        M_HEAD_B_MSG_NORESP,
        M_VALVE_B_MSG_NORESP,
        M_LEG_B_MSG_NORESP,
        M_COMP_B_MSG_RESP,
        M_COMP_B_MSG_NORESP,
        M_PULSE_B_MSG_RESP,
        M_PULSE_B_MSG_NORESP,
        M_COMP_B_NO_DEVICE,
        M_PULSE_B_NO_DEVICE

    }
    //#########################################################################################
    //Används vid event meddelanden
    //#########################################################################################
    public enum T_EVENTS
    {
        /// <summary>
        /// Each odd code is a GET request and the next even code is its counterpart, for example
        /// M_GET_EVENTS 0x01 pairs with M_EVENTS 0x02.
        /// </summary>
        M_GET_EVENTS = 0x01,
        M_EVENTS = 0x02,
        M_GET_LEGB_PULSE_EVENTS = 0x03,
        M_LEGB_PULSE_EVENTS = 0x04,
        M_GET_IV_B_PULSE_EVENTS = 0x05,
        M_IV_B_PULSE_EVENTS = 0x06,
        M_GET_PULSE_B_PULSE_EVENTS = 0x07,
        M_PULSE_B_PULSE_EVENTS = 0x08
    }

    //#########################################################################################
    //Används vid manikinens funktions inställningar
    //#########################################################################################
    public enum T_MANIKIN_FUNCTIONS
    {
        /// <summary>
        /// After the manikin pair at 0x01 and 0x02, the GET codes 0x03 to 0x07 run head, IV, leg,
        /// valve, base. The reply codes 0x08 to 0x0C and the SET codes 0x0D to 0x11 repeat that
        /// board order.
        /// </summary>
        M_GET_MANIKIN_FUNCTIONS = 0x01, //Används i tillverkarens inställnings program
        M_MANIKIN_FUNCTIONS = 0x02,             //Används i inställnings programmen
        M_GET_HEAD_BOARD_FUNCTIONS = 0x03, //Används i LLEAP processen
        M_GET_IV_BOARD_FUNCTIONS = 0x04,        //Nod vid version loggning
        M_GET_LEG_BOARD_FUNCTIONS = 0x05,        //Används i LLEAP processen
        M_GET_VALVE_BOARD_FUNCTIONS = 0x06, //Används i LLEAP processen
        M_GET_BASE_BOARD_FUNCTIONS = 0x07,      //Används i inställnings programmen
        M_HEAD_BOARD_FUNCTIONS = 0x08,     //Används i inställnings programmen
        M_IV_BOARD_FUNCTIONS = 0x09,            //Används i inställnings programmen
        M_LEG_BOARD_FUNCTIONS = 0x0A,            //Används i inställnings programmen
        M_VALVE_BOARD_FUNCTIONS = 0x0B,    //Används i inställnings programmen
        M_BASE_BOARD_FUNCTIONS = 0x0C,          //Används i inställnings programmen
        M_SET_HEAD_BOARD_FUNCTIONS = 0x0D,             //Används i inställnings programmen
        M_SET_IV_BOARD_FUNCTIONS = 0x0E,            //Används i inställnings programmen
        M_SET_LEG_BOARD_FUNCTIONS = 0x0F,             //Används i inställnings programmen
        /// <summary>
        /// Written with a leading zero, 0x010 is simply 16 and 0x011 is 17, continuing the sequence
        /// after 0x0F.
        /// </summary>
        M_SET_VALVE_BOARD_FUNCTIONS = 0x010, //Används i inställnings programmen
        M_SET_BASE_BOARD_FUNCTIONS = 0x011,         //Används i inställnings programmen
        M_SET_MANIKIN_FUNCTIONS = 0x012,        //Används i tillverkarens inställningsprogram
        M_SET_MANIKIN_TYPE = 0x013,             //Används i inställningsprogrammen
        M_GET_MANIKIN_TYPE = 0x014,             //Används i inställningsprogrammen
        M_MANIKIN_TYPE = 0x015,                 //Används i baseboard
        /// <summary>
        /// From 0x16 on, each board has a GET code immediately followed by its reply code, for
        /// example 0x1a and 0x1b for the left SpO2 board, ending with 0x28 and 0x29.
        /// </summary>
        M_GET_COMP_BOARD_FUNCTIONS = 0x016,         //Används i LLEAP processen
        M_COMP_BOARD_FUNCTIONS = 0x017,             //Används i inställnings programmen
        M_GET_PULSE_BOARD_FUNCTIONS = 0x018, //Används i LLEAP processen
        M_PULSE_BOARD_FUNCTIONS = 0x019,     //Används i inställnings programmen
        M_GET_SPO2_LEFT_BOARD_FUNCTIONS = 0x01a,    //Används i LLEAP-processen
        M_SPO2_LEFT_BOARD_FUNCTIONS = 0x01b,    //Används i inställningsprogrammen
        M_GET_SPO2_RIGHT_BOARD_FUNCTIONS = 0x01c,    //Används i LLEAP-processen
        M_SPO2_RIGHT_BOARD_FUNCTIONS = 0x01d,    //Används i inställningsprogrammen
        M_GET_NIBP_OSC_LEFT_BOARD_FUNCTIONS = 0x01e,    //Används i LLEAP-processen
        M_NIBP_OSC_LEFT_BOARD_FUNCTIONS = 0x01f,    //Används i inställningsprogrammen
        M_GET_NIBP_OSC_RIGHT_BOARD_FUNCTIONS = 0x020,    //Används i LLEAP-processen
        M_NIBP_OSC_RIGHT_BOARD_FUNCTIONS = 0x021,    //Används i inställningsprogrammen
        M_GET_CONVULSION_LEFT_ARM_BOARD_FUNCTIONS = 0x022,    //Används i LLEAP-processen
        M_CONVULSION_LEFT_ARM_BOARD_FUNCTIONS = 0x023,    //Används i inställningsprogrammen
        M_GET_CONVULSION_RIGHT_ARM_BOARD_FUNCTIONS = 0x024,    //Används i LLEAP-processen
        M_CONVULSION_RIGHT_ARM_BOARD_FUNCTIONS = 0x025,    //Används i inställningsprogrammen
        M_GET_PULSE_LEFT_ARM_BOARD_FUNCTIONS = 0x026,    //Används i LLEAP-processen
        M_PULSE_LEFT_ARM_BOARD_FUNCTIONS = 0x027,    //Används i inställningsprogrammen
        M_GET_PULSE_RIGHT_ARM_BOARD_FUNCTIONS = 0x028,    //Används i LLEAP-processen
        M_PULSE_RIGHT_ARM_BOARD_FUNCTIONS = 0x029,    //Används i inställningsprogrammen
        //Nytt kommando
        M_GET_MANIKIN_FUNCTIONS_VER_2 = 0x02A,
        /// <summary>
        /// With M_GET_MANIKIN_FUNCTIONS_VER_2 at 0x2A, the version 2 request, reply and set take
        /// 0x2A, 0x2B and 0x2C, right after the last board code 0x29.
        /// </summary>
        M_MANIKIN_FUNCTIONS_VER_2 = 0x02B,
		M_SET_MANIKIN_FUNCTIONS_VER_2 = 0x02C
    }

    //#########################################################################################
    //Boot meddelanden
    //#########################################################################################
    public enum T_BOOT_TYPES
    {
        /// <summary>
        /// Up to 0x28 the codes form groups of five, one group per command, in the board order
        /// head, IV, leg, valve, base. A board's code is the group start plus its offset, for
        /// example erase flash for the leg board is 0x15 + 2 = 0x17.
        /// </summary>
        M_HEAD_B_ENTER_BOOT = 0x01,       
        M_IV_B_ENTER_BOOT = 0x02,               
        M_LEG_B_ENTER_BOOT = 0x03,  
        M_VALVE_B_ENTER_BOOT = 0x04,
        M_BASE_B_ENTER_BOOT = 0x05,

        M_HEAD_B_PROG_PAGE = 0x06,              
        M_IV_B_PROG_PAGE = 0x07,
        M_LEG_B_PROG_PAGE = 0x08,              
        M_VALVE_B_PROG_PAGE = 0x09,
        /// <summary>
        /// The base board has a PROG_DATA code in the slot where the other boards have PROG_PAGE.
        /// </summary>
        M_BASE_B_PROG_DATA = 0x0A,

        M_HEAD_B_BOOT_RESP = 0x0B,         
        M_IV_B_BOOT_RESP = 0x0C,                
        M_LEG_B_BOOT_RESP = 0x0D,
        M_VALVE_B_BOOT_RESP = 0x0E,
        M_BASE_B_BOOT_RESP = 0x0F,

        M_HEAD_B_EXIT_BOOT = 0x10,
        M_IV_B_EXIT_BOOT = 0x11,
        M_LEG_B_EXIT_BOOT = 0x12,
        M_VALVE_B_EXIT_BOOT = 0x13,
        M_BASE_B_EXIT_BOOT = 0x14,

        M_HEAD_B_ERASE_FLASH = 0x15,
        M_IV_B_ERASE_FLASH = 0x16,
        M_LEG_B_ERASE_FLASH = 0x17,
        M_VALVE_B_ERASE_FLASH = 0x18,
        M_BASE_B_ERASE_FLASH = 0x19,

        M_HEAD_B_GET_BOOT_VER = 0x1A,
        M_IV_B_GET_BOOT_VER = 0x1B,
        M_LEG_B_GET_BOOT_VER = 0x1C,
        M_VALVE_B_GET_BOOT_VER = 0x1D,
        M_BASE_B_GET_BOOT_VER = 0x1E,

        M_HEAD_B_GET_BOOT_VER_RESP = 0x1F,
        M_IV_B_GET_BOOT_VER_RESP = 0x20,
        M_LEG_B_GET_BOOT_VER_RESP = 0x21,
        M_VALVE_B_GET_BOOT_VER_RESP = 0x22,
        M_BASE_B_GET_BOOT_VER_RESP = 0x23,

        M_HEAD_B_ENABLE_USER_PROG = 0x24,
        M_IV_B_ENABLE_USER_PROG = 0x25,
        M_LEG_B_ENABLE_USER_PROG = 0x26,
        M_VALVE_B_ENABLE_USER_PROG = 0x27,
        M_BASE_B_ENABLE_USER_PROG = 0x28,

        /// <summary>
        /// The row programming group has only four codes, with no base board entry, so
        /// M_BASE_B_REBOOT takes the next value 0x2D.
        /// </summary>
        M_HEAD_B_PROG_ROW = 0x29,
        M_IV_B_PROG_ROW = 0x2A,
        M_LEG_B_PROG_ROW = 0x2B,
        M_VALVE_B_PROG_ROW = 0x2C,

        M_BASE_B_REBOOT = 0x2D,

        /// <summary>
        /// 0x2E and 0x2F are a version request and its response for the file system and belong to
        /// no board group.
        /// </summary>
        M_FS_REQ_VER = 0x2E,
        M_FS_RESP_VER = 0x2F,
        /// <summary>
        /// From here the compressor board and then the pulse board each get one consecutive block
        /// of ten codes, 0x30 to 0x39 and 0x3A to 0x43, with both PROG_PAGE and PROG_DATA.
        /// </summary>
        M_COMPRESSOR_B_ENTER_BOOT = 0x30,
        
        M_COMPRESSOR_B_PROG_PAGE = 0x31,
        M_COMPRESSOR_B_PROG_DATA = 0x32,
        
        M_COMPRESSOR_B_BOOT_RESP = 0x33,
        
        M_COMPRESSOR_B_EXIT_BOOT = 0x34,
        
        M_COMPRESSOR_B_ERASE_FLASH = 0x35,
        
        M_COMPRESSOR_B_GET_BOOT_VER = 0x36,
        
        M_COMPRESSOR_B_GET_BOOT_VER_RESP = 0x37,
        
        M_COMPRESSOR_B_ENABLE_USER_PROG = 0x38,
        
        M_COMPRESSOR_B_PROG_ROW = 0x39,
        
        M_PULSE_B_ENTER_BOOT = 0x3A,
        
        M_PULSE_B_PROG_PAGE = 0x3B,
        
        M_PULSE_B_PROG_DATA = 0x3C,
        
        M_PULSE_B_BOOT_RESP = 0x3D,
        
        M_PULSE_B_EXIT_BOOT = 0x3E,
        
        M_PULSE_B_ERASE_FLASH = 0x3F,
        
        M_PULSE_B_GET_BOOT_VER = 0x40,
        
        M_PULSE_B_GET_BOOT_VER_RESP = 0x41,
        
        M_PULSE_B_ENABLE_USER_PROG = 0x42,
        
        M_PULSE_B_PROG_ROW = 0x43,
        
        //Nya för version 5.0// Spo2
        M_SPO2_LEFT_B_ENTER_BOOT = 0x44,
        /// <summary>
        /// Starting with ENTER_BOOT at 0x44, each newer board has a block of nine consecutive
        /// codes: ENTER_BOOT, BOOT_RESP, EXIT_BOOT, ERASE_FLASH, ERASE_FLASH_RESP, GET_BOOT_VER,
        /// GET_BOOT_VER_RESP, ENABLE_USER_PROG, PROG_ROW. There is no PROG_PAGE or PROG_DATA, and a
        /// left/right pair spans 18 codes, here 0x44 to 0x55.
        /// </summary>
        M_SPO2_LEFT_B_BOOT_RESP = 0x45,
        M_SPO2_LEFT_B_EXIT_BOOT = 0x46,
        M_SPO2_LEFT_B_ERASE_FLASH = 0x47,
        M_SPO2_LEFT_B_ERASE_FLASH_RESP = 0x48,
        M_SPO2_LEFT_B_GET_BOOT_VER = 0x49,
        M_SPO2_LEFT_B_GET_BOOT_VER_RESP = 0x4A,
        M_SPO2_LEFT_B_ENABLE_USER_PROG = 0x4B,
        M_SPO2_LEFT_B_PROG_ROW = 0x4C,

        /// <summary>
        /// The right board's block starts nine codes after the left one, 0x44 + 9 = 0x4D.
        /// </summary>
        M_SPO2_RIGHT_B_ENTER_BOOT = 0x4D,
        M_SPO2_RIGHT_B_BOOT_RESP = 0x4E,
        M_SPO2_RIGHT_B_EXIT_BOOT = 0x4F,
        M_SPO2_RIGHT_B_ERASE_FLASH = 0x50,
        M_SPO2_RIGHT_B_ERASE_FLASH_RESP = 0x51,
        M_SPO2_RIGHT_B_GET_BOOT_VER = 0x52,
        M_SPO2_RIGHT_B_GET_BOOT_VER_RESP = 0x53,
        M_SPO2_RIGHT_B_ENABLE_USER_PROG = 0x54,
        M_SPO2_RIGHT_B_PROG_ROW = 0x55,
        // NIBP OSC
        M_NIBP_OSC_LEFT_B_ENTER_BOOT = 0x56,
        /// <summary>
        /// The same nine-code layout per side gives NIBP 0x56 to 0x67, convulsion 0x68 to 0x79 and
        /// arm pulse 0x7A to 0x8B.
        /// </summary>
        M_NIBP_OSC_LEFT_B_BOOT_RESP = 0x57,
        M_NIBP_OSC_LEFT_B_EXIT_BOOT = 0x58,
        M_NIBP_OSC_LEFT_B_ERASE_FLASH = 0x59,
        M_NIBP_OSC_LEFT_B_ERASE_FLASH_RESP = 0x5A,
        M_NIBP_OSC_LEFT_B_GET_BOOT_VER = 0x5B,
        M_NIBP_OSC_LEFT_B_GET_BOOT_VER_RESP = 0x5C,
        M_NIBP_OSC_LEFT_B_ENABLE_USER_PROG = 0x5D,
        M_NIBP_OSC_LEFT_B_PROG_ROW = 0x5E,

        M_NIBP_OSC_RIGHT_B_ENTER_BOOT = 0x5F,
        M_NIBP_OSC_RIGHT_B_BOOT_RESP = 0x60,
        M_NIBP_OSC_RIGHT_B_EXIT_BOOT = 0x61,
        M_NIBP_OSC_RIGHT_B_ERASE_FLASH = 0x62,
        M_NIBP_OSC_RIGHT_B_ERASE_FLASH_RESP = 0x63,
        M_NIBP_OSC_RIGHT_B_GET_BOOT_VER = 0x64,
        M_NIBP_OSC_RIGHT_B_GET_BOOT_VER_RESP = 0x65,
        M_NIBP_OSC_RIGHT_B_ENABLE_USER_PROG = 0x66,
        M_NIBP_OSC_RIGHT_B_PROG_ROW = 0x67,
        //Convulsion
        M_CONVULSION_LEFT_ARM_B_ENTER_BOOT = 0x68,
        M_CONVULSION_LEFT_ARM_B_BOOT_RESP = 0x69,
        M_CONVULSION_LEFT_ARM_B_EXIT_BOOT = 0x6A,
        M_CONVULSION_LEFT_ARM_B_ERASE_FLASH = 0x6B,
        M_CONVULSION_LEFT_ARM_B_ERASE_FLASH_RESP = 0x6C,
        M_CONVULSION_LEFT_ARM_B_GET_BOOT_VER = 0x6D,
        M_CONVULSION_LEFT_ARM_B_GET_BOOT_VER_RESP = 0x6E,
        M_CONVULSION_LEFT_ARM_B_ENABLE_USER_PROG = 0x6F,
        M_CONVULSION_LEFT_ARM_B_PROG_ROW = 0x70,

        M_CONVULSION_RIGHT_ARM_B_ENTER_BOOT = 0x71,
        M_CONVULSION_RIGHT_ARM_B_BOOT_RESP = 0x72,
        M_CONVULSION_RIGHT_ARM_B_EXIT_BOOT = 0x73,
        M_CONVULSION_RIGHT_ARM_B_ERASE_FLASH = 0x74,
        M_CONVULSION_RIGHT_ARM_B_ERASE_FLASH_RESP = 0x75,
        M_CONVULSION_RIGHT_ARM_B_GET_BOOT_VER = 0x76,
        M_CONVULSION_RIGHT_ARM_B_GET_BOOT_VER_RESP = 0x77,
        M_CONVULSION_RIGHT_ARM_B_ENABLE_USER_PROG = 0x78,
        M_CONVULSION_RIGHT_ARM_B_PROG_ROW = 0x79,
        //Pulse
        M_PULSE_LEFT_ARM_B_ENTER_BOOT = 0x7A,
        M_PULSE_LEFT_ARM_B_BOOT_RESP = 0x7B,
        M_PULSE_LEFT_ARM_B_EXIT_BOOT = 0x7C,
        M_PULSE_LEFT_ARM_B_ERASE_FLASH = 0x7D,
        M_PULSE_LEFT_ARM_B_ERASE_FLASH_RESP = 0x7E,
        M_PULSE_LEFT_ARM_B_GET_BOOT_VER = 0x7F,
        M_PULSE_LEFT_ARM_B_GET_BOOT_VER_RESP = 0x80,
        M_PULSE_LEFT_ARM_B_ENABLE_USER_PROG = 0x81,
        M_PULSE_LEFT_ARM_B_PROG_ROW = 0x82,

        M_PULSE_RIGHT_ARM_B_ENTER_BOOT = 0x83,
        M_PULSE_RIGHT_ARM_B_BOOT_RESP = 0x84,
        M_PULSE_RIGHT_ARM_B_EXIT_BOOT = 0x85,
        M_PULSE_RIGHT_ARM_B_ERASE_FLASH = 0x86,
        M_PULSE_RIGHT_ARM_B_ERASE_FLASH_RESP = 0x87,
        M_PULSE_RIGHT_ARM_B_GET_BOOT_VER = 0x88,
        M_PULSE_RIGHT_ARM_B_GET_BOOT_VER_RESP = 0x89,
        M_PULSE_RIGHT_ARM_B_ENABLE_USER_PROG = 0x8A,
        M_PULSE_RIGHT_ARM_B_PROG_ROW = 0x8B,

        /// <summary>
        /// The test codes are written in decimal and stand apart at 200 to 203, above the last
        /// board code 0x8B (139), leaving 140 to 199 unused.
        /// </summary>
        M_TEST_B_ENTER_BOOT = 200,
        M_TEST_B_PROG_PAGE = 201,
        M_TEST_B_BOOT_RESP = 202,
        M_TEST_B_EXIT_BOOT = 203
    }
}
