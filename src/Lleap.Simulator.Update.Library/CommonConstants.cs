using System;

namespace Lleap.Simulator.Update.Library
{
    /// <summary>
    /// Four parts matter: a two-part Version(7, 0) compares below this one, since unset parts count
    /// as -1.
    /// </summary>
    public static class CommonConstants
    {
        /// <summary>
        /// The oldest LLEAP that this service accepts: UploadController refuses an LLEAP payload below it
        /// (FileUploadFailure.InvalidVersion) and InstallationManager.TriggerInstall refuses to install one
        /// (DowngradeNotAllowedException). "Q7" is read as the LLEAP 7 release line, the first whose installer
        /// fits this service's install flow.
        /// </summary>
        public static Version Q7Version { get; } = new Version(7, 0, 0, 0);
    }
}
