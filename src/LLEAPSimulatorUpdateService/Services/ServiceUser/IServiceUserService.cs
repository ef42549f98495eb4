/*
 * Declares operations for managing a service user account. Five of the six return bool?.
 */
namespace LLEAPSimulatorUpdateService.Services.ServiceUser
{
    public interface IServiceUserService
    {

        bool? IsServiceUserExists();
        bool? CreateServiceUser(string password);
        bool? ChangePassword(string newPassword);
        bool? SetStatus(bool status);
        bool? GetAccountStatus();
        bool SetRemoteAccess(string pass);
    }
}
