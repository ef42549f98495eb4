/*
 * Reads and writes the AUOptions value under the Windows Update policy key in HKEY_LOCAL_MACHINE
 * through HTTP endpoints. The setter writes the value as a DWORD and then reads it back, so its
 * response shows what the registry now holds.
 */
using System.Net.Http;
using System.Security.AccessControl;
using System.Web.Http;
using Lleap.Common.Abstractions;
using Lleap.Simulator.Update.Common;
using Lleap.Simulator.Update.Library;

namespace LLEAPSimulatorUpdateService.Controllers
{
    [LogEndpoint]
    [TotpValidationFilter]
    public class WindowsUpdateController : ApiController
    {
        private const string WindowsUpdateRegistryPath = "SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate\\AU";

        /// <summary>
        /// Each access creates or opens the key for writing and returns a new handle, which the
        /// caller must dispose.
        /// </summary>
        private IRegistryKey WindowsUpdateRegistryKey => RegistryAccessor.LocalMachine.CreateSubKey(WindowsUpdateRegistryPath, true);

        private WindowsUpdateStatusDto GetWindowsUpdateStatusDto()
        {
            // OpenSubKey returns null when the key is absent. The null-conditional call then
            // yields null AUOptions, and disposing a null resource in using is a no-op.
            using (IRegistryKey regKey = RegistryAccessor.LocalMachine.OpenSubKey(WindowsUpdateRegistryPath))
            {
                return new WindowsUpdateStatusDto() {
                    AUOptions = (Lleap.Simulator.Update.Library.Enums.AUOptions?)(int?)regKey?.GetValue("AUOptions", null),
                };
            }
        }

        [HttpGet]
        public WindowsUpdateStatusDto GetAutomaticWindowsUpdateStatus()
        {
            return GetWindowsUpdateStatusDto();
        }

        [HttpPost]
        public WindowsUpdateStatusDto SetAutomaticWindowsUpdate(Lleap.Simulator.Update.Library.Enums.AUOptions auOptions)
        {
            Log.Info("Set automatic Windows Update: " + auOptions);
            using (IRegistryKey regKey = WindowsUpdateRegistryKey)
            {
                // The enum is cast to int without a range check, so any integer passed in is
                // written.
                regKey.SetValue("AUOptions", (int)auOptions, Microsoft.Win32.RegistryValueKind.DWord);
            }
            return GetWindowsUpdateStatusDto();
        }
    }

}
