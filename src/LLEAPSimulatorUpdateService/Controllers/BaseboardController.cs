/*
 * An empty Web API controller with no actions, carrying only the LogEndpoint and
 * TotpValidationFilter attributes.
 */
namespace LLEAPSimulatorUpdateService.Controllers
{
	using System.Net.Http;
	using System.Web.Http;
#pragma warning disable 0618
	[LogEndpoint]
	[TotpValidationFilter]
	public class BaseboardController : ApiController
	{
		public BaseboardController()
		{
		}
	}
#pragma warning restore 0618
}
