/*
 * Integer codes for message classes; each value is set explicitly, with gaps between them, and
 * every listed one fits in a byte.
 */
namespace UnifiedTools_CS
{
    public enum T_SIGNAL : int
    {
        C_VERSION = 0x01,
        C_GENERAL = 0x06,
        C_BOOT = 0x07,
        C_POWERSAVE = 0xC,
        C_POWER = 0x12,
        C_FILE_TRANSFER = 0x17,
        C_MANIKIN_FUNCTIONS = 0x18,
        C_PULSE = 0x83,
        C_BUS_STAT = 0x8d,
    };
}
