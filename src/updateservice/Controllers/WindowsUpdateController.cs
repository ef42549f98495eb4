using System.Net.Http;
using System.Security.AccessControl;
using System.Web.Http;
using Lleap.Common.Abstractions;
using Lleap.Simulator.Update.Common;
using Lleap.Simulator.Update.Library;

namespace LLEAPSimulatorUpdateService.Controllers
{
    [LogEndpoint]
    public class WindowsUpdateController : ApiController
    {
        private const string WindowsUpdateRegistryPath = "SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate\\AU";

        private IRegistryKey WindowsUpdateRegistryKey => RegistryAccessor.LocalMachine.OpenSubKey(WindowsUpdateRegistryPath, true);

        private WindowsUpdateStatusDto GetWindowsUpdateStatusDto()
        {
            IRegistryKey regKey = WindowsUpdateRegistryKey;

            return new WindowsUpdateStatusDto() {
                AUOptions = (Lleap.Simulator.Update.Library.Enums.AUOptions?)regKey.GetValue("AUOptions", null),
            };
        }

    }

}
