using System;

namespace LLEAPSimulatorUpdateService.Services.ServiceUser
{
    /// <summary>
    /// The Windows local account that Service &amp; Support uses on the simulator.
    /// </summary>
    public class ServiceUserService : IServiceUserService
    {
        public bool? IsServiceUserExists()
        {
            throw new NotImplementedException("Comes with the [system] issue");
        }

        public bool? CreateServiceUser(string password)
        {
            throw new NotImplementedException("Comes with the [system] issue");
        }

        public bool? ChangePassword(string newPassword)
        {
            throw new NotImplementedException("Comes with the [system] issue");
        }

        public bool? SetStatus(bool status)
        {
            throw new NotImplementedException("Comes with the [system] issue");
        }

        public bool? GetAccountStatus()
        {
            throw new NotImplementedException("Comes with the [system] issue");
        }

        public bool SetRemoteAccess(string pass)
        {
            throw new NotImplementedException("Comes with the [system] issue");
        }
    }
}
