namespace UpdateServiceCommonLibrary
{
    /// <summary>
    /// File transfer messages (class T_COMMANDS.File2Base). Requests take the values of
    /// UpdateService.T_FILESYS (src/UpdateService/CommunicationTypes.cs); every step is answered with the single
    /// M_FT_FILE_TO_BASE_B_RESP, whose data[0] is 0x01 on success.
    /// </summary>
    public enum T_FILE_CMDS : byte
    {
        FILE_INIT_REQ = 0x01,   // M_FT_FILE_TO_BASE_B_START, data: ASCII target path
        FILE_DATA_REQ = 0x02,   // M_FT_FILE_TO_BASE_B_DATA, data: next chunk of the file
        FILE_CRC_REQ = 0x03,    // M_FT_FILE_TO_BASE_B_END, data: CRC16 of the file, big-endian
        FILE_SIZE_REQ = 0x05,   // M_FT_FILE_TO_BASE_B_SIZE, data: file size, 4 bytes big-endian
        /// <summary>
        /// The four response names share 0x04, so they compare equal, cannot be separate cases of
        /// one switch, and ToString may print any of them.
        /// </summary>
        FILE_INIT_RESP = 0x04,  // M_FT_FILE_TO_BASE_B_RESP
        FILE_SIZE_RESP = 0x04,
        FILE_DATA_RESP = 0x04,
        FILE_CRC_RESP = 0x04
    }
}
