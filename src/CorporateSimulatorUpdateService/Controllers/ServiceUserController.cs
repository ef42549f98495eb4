using System.Net;
using System.Net.Http;
using System.Web.Http;
using Lleap.Simulator.Update.Common;
using LLEAPSimulatorUpdateService.Services.ServiceUser;

namespace LLEAPSimulatorUpdateService.Controllers
{
  /// <summary>
  /// This controller is utilized to run inside the Service&Support secured mode.
  /// </summary>
  [LogEndpoint]
  public class ServiceUserController : ApiController
  {
    public ServiceUserController()
    {
      serviceUserService = new ServiceUserService();
    }

    [HttpGet]
    public HttpResponseMessage IsExists()
    {
      if (!physicalAccessManager.CheckPhysicalVerification())
      {
        return Request.CreateResponse(HttpStatusCode.BadRequest, _physicalVerificationFailedText);
      }

      var result = serviceUserService.IsServiceUserExists();
      return result == null
                 ? Request.CreateResponse(HttpStatusCode.InternalServerError, "Error during service user state determination")
                 : Request.CreateResponse(HttpStatusCode.OK, result);
    }

    [HttpGet]
    public HttpResponseMessage GetStatus()
    {
      if (!physicalAccessManager.CheckPhysicalVerification())
      {
        return Request.CreateResponse(HttpStatusCode.BadRequest, _physicalVerificationFailedText);
      }

      var dependencyCheckResult = AssertServiceUserPresent();
      if (dependencyCheckResult != null)
      {
        return dependencyCheckResult;
      }

      var accountStatusResult = serviceUserService.GetAccountStatus();
      if (accountStatusResult == null)
      {
        return Request.CreateResponse(HttpStatusCode.InternalServerError,
                                      "Could not retrieve service account status");
      }

      return Request.CreateResponse(HttpStatusCode.OK, !accountStatusResult);
    }

    private HttpResponseMessage AssertServiceUserPresent()
    {
      var result = serviceUserService.IsServiceUserExists();
      if (result == null)
      {
        return Request.CreateResponse(HttpStatusCode.InternalServerError, "Error during service user state determination");
      }

      return result.Value
               ? null
               : Request.CreateResponse(HttpStatusCode.BadRequest, "Service user is not present");
    }

    private static readonly PhysicalAccessManager physicalAccessManager = PhysicalAccessManager.Instance;
    private const string _physicalVerificationFailedText = "Physical verification failed";
    private readonly IServiceUserService serviceUserService;
  }
}
