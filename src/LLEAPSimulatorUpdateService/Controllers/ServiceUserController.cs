/*
 * Manages a service user account over HTTP: checking that it exists, creating it, reading and
 * setting its status, changing its password and setting remote access, all through an
 * IServiceUserService built in the constructor. Every action first requires
 * PhysicalAccessManager's physical verification and answers 400 when it fails. Every action except
 * IsExists and Create then runs AssertServiceUserPresent, which returns a ready error response or
 * null to continue. Service results of null, or false for SetRemoteAccess, become 500. The
 * controller carries LogEndpoint but no TotpValidationFilter.
 */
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
      // Web API creates a controller per request, so each request also gets a new
      // ServiceUserService.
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
      // The result is a nullable bool. Null means the state could not be determined and becomes
      // 500, while true or false goes back with 200.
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

      // The service's status is negated before it is sent, so a false from GetAccountStatus
      // reaches the client as true.
      return Request.CreateResponse(HttpStatusCode.OK, !accountStatusResult);
    }

    [HttpPost]
    public HttpResponseMessage Create([FromBody] string password)
    {
      if (!physicalAccessManager.CheckPhysicalVerification())
      {
        return Request.CreateResponse(HttpStatusCode.BadRequest, _physicalVerificationFailedText);
      }

      // There is no AssertServiceUserPresent check here, so creation is attempted whether or not a
      // user already exists.
      var result = serviceUserService.CreateServiceUser(password);
      return result == null
                 ? Request.CreateResponse(HttpStatusCode.InternalServerError, "Error during service user creation")
                 : Request.CreateResponse(HttpStatusCode.OK, result);
    }

    [HttpPost]
    public HttpResponseMessage ChangePassword([FromBody] string newPassword)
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

      var result = serviceUserService.ChangePassword(newPassword);
      return result == null
                 ? Request.CreateResponse(HttpStatusCode.InternalServerError, "Could not change service user password")
                 : Request.CreateResponse(HttpStatusCode.OK, result);
    }

    [HttpPost]
    public HttpResponseMessage SetStatus(bool status)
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

      var result = serviceUserService.SetStatus(status);
      return result == null
                 ? Request.CreateResponse(HttpStatusCode.InternalServerError, "Could not set service account status")
                 : Request.CreateResponse(HttpStatusCode.OK, result);
    }

    [HttpPost]
    public HttpResponseMessage SetRemoteAccess([FromBody] string pass)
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

      // SetRemoteAccess returns a plain bool, so failure shows as false rather than null, and
      // success always answers true.
      return serviceUserService.SetRemoteAccess(pass)
                 ? Request.CreateResponse(HttpStatusCode.OK, true)
                 : Request.CreateResponse(HttpStatusCode.InternalServerError, "Could not set remote access");
    }

    /// <summary>
    /// Shared precondition for actions on an existing user: null when the user exists, 500 when
    /// existence cannot be determined, and 400 when the user is absent.
    /// </summary>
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

    /// <summary>
    /// Static and read once from the Instance singleton when the type is initialized, so every
    /// request uses the same manager.
    /// </summary>
    private static readonly PhysicalAccessManager physicalAccessManager = PhysicalAccessManager.Instance;
    private const string _physicalVerificationFailedText = "Physical verification failed";
    private readonly IServiceUserService serviceUserService;
  }
}
