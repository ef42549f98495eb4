namespace UpdateServiceCommonLibrary
{
    /// <summary>
    /// Sender tag written in the DataPacket's counter byte (header byte 2); the baseboard does not match on it.
    /// </summary>
    public enum T_SOURCE : byte
    {
        SourceCSL = 0x01
    }
}
