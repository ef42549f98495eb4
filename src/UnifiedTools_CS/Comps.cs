/*
 * Integer codes saying whether a function is not applicable, absent or present, plus separate
 * version-two codes near the signed 16-bit maximum.
 */
namespace UnifiedTools_CS
{
    public enum eManFunc : int
    {
        MAN_FUNC_NA = 0,
        MAN_FUNC_NOT_EXISTS = 1,
        MAN_FUNC_EXISTS = 2,

        MAN_FUNC_VER2_DELETE     = 32766,
        MAN_FUNC_VER2_NO_CHANGE  = 32767,
        MAN_FUNC_VER2_UNKNOWN    = 32767,
    }
};
