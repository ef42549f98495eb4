using System;

namespace LLEAPSimulatorUpdateService.UpdateService.NetworkConfig
{
    public delegate void DiskDetectorEventHandler(object sender, DiskDetectorEventArgs e);

    /// <summary>
    /// DiskArrived can return -1 when no config file exists. Callers must therefore not read every
    /// nonzero result as an exception count.
    /// </summary>
    public interface IConfigItem
    {
        /// <summary>
        /// Try to apply configuration item on corresponding target
        /// </summary>
        /// <returns>
        /// -1: Don't have SystemConfig.XML
        ///  0: Apply Succeed
        /// >0: CanThrow Exception Num
        /// </returns>
        int DiskArrived(string DrivePath);

        /// <summary>
        /// This check need to be return true for app to try apply configuration item first time in StartUp
        /// </summary>
        /// <returns>true: if need to try apply configurationitem in startup</returns>
        bool StartUpCheck();
    }
}
