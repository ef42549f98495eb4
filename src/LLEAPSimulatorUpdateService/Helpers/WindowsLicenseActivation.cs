using System;

namespace LLEAPSimulatorUpdateService.Helpers
{
    /// <summary>
    /// Windows' licence activation on the simulator.
    /// </summary>
    public static class WindowsLicenseActivation
    {
        public static bool IsActivated(bool logDetails)
        {
            throw new NotImplementedException("Comes with the [winupdate] issue");
        }

        public static void Activate()
        {
            throw new NotImplementedException("Comes with the [winupdate] issue");
        }
    }
}
