namespace UpdateServiceCommonLibrary
{
    /// <summary>
    /// Manikin functions version 2 (class 0x18 C_MANIKIN_FUNCTIONS, M_SET_MANIKIN_FUNCTIONS_VER_2).
    /// Serialized as 6 bytes: gender, ageYear, skinTone, each a 16-bit little-endian value, the same layout
    /// the baseboard uses in M_MANIKIN_FUNCTIONS_VER_2 (read by CustomSettingsManager). 0x7FFF means "not set".
    /// </summary>
    public class cManFuncsVer2
    {
        public short gender { get; set; }
        public short ageYear { get; set; }
        public short skinTone { get; set; }

        public byte[] Serialize()
        {
            return new byte[]
            {
                (byte)(gender & 0xFF), (byte)((gender >> 8) & 0xFF),
                (byte)(ageYear & 0xFF), (byte)((ageYear >> 8) & 0xFF),
                (byte)(skinTone & 0xFF), (byte)((skinTone >> 8) & 0xFF)
            };
        }
    }
}
