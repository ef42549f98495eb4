namespace Lleap.Simulator.Update.Common
{
    public enum OSTypeEnum
    {
        Unknown,
        Windows10,
        WINDOWS_10_X32,
        WINDOWS_7_X32
    }
}
