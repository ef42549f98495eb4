/*
 * Exposes endpoints that start installs, prepare for an update, start Windows updates and clear
 * the stored installation schedule, mostly by calling InstallationManager. A static flag set
 * through EnableServiceModeUpdates is passed into every later TriggerInstall call, so it must be
 * set before an install is started. Install, prepare and Windows update failures are logged and
 * answered with 409 Conflict.
 */
namespace LLEAPSimulatorUpdateService.Controllers
{
	using System.Net;
	using System.Net.Http;
	using System.Web.Http;
	using System;
	using System.IO;
	using Swashbuckle.Swagger.Annotations;
	using Lleap.Simulator.Update.Library;
	using Lleap.Simulator.Update.Common;
	using static LLEAPSimulatorUpdateService.ServiceImplementation;

#pragma warning disable 0618
	[LogEndpoint]
	[TotpValidationFilter]
	public class InstallController : ApiController
	{
		/// <summary>
		/// Static, so one value is shared across the per-request controller instances and lasts for
		/// the life of the process.
		/// </summary>
		private static bool _enableServiceModeUpdates = false;

		[HttpPost]
		[SwaggerResponse(HttpStatusCode.OK)]
		[SwaggerResponse(HttpStatusCode.Conflict)]
		public HttpResponseMessage StartInstall()
		{
			try
			{
				InstallationManager.TriggerInstall(null, _enableServiceModeUpdates);
				return Request.CreateResponse(HttpStatusCode.OK);
			}
			catch (Exception e)
			{
				Log.Error(e, "Error starting installation");
				return Request.CreateResponse(HttpStatusCode.Conflict);
			}
		}

		[HttpPost]
		[SwaggerResponse(HttpStatusCode.OK)]
		[SwaggerResponse(HttpStatusCode.Conflict)]
		public HttpResponseMessage StartInstallModule(string idmodules)
		{
			try
			{
				// Splits on commas as given: "a,b" yields two ids and spaces are kept. A null
				// idmodules throws inside the try and so returns Conflict.
				InstallationManager.TriggerInstall(idmodules.Split(','), _enableServiceModeUpdates);
				return Request.CreateResponse(HttpStatusCode.OK);
			}
			catch (Exception e)
			{
				Log.Error(e, "Error starting installation of " + idmodules);
				return Request.CreateResponse(HttpStatusCode.Conflict);
			}
		}

		[HttpDelete]
		public HttpResponseMessage ClearSchedule()
		{
			// File.Delete does not throw when the file is already gone, so repeated calls return
			// OK; other IO errors are not caught here.
			File.Delete(FolderManager.GetInstallationSchedulePath());
			return Request.CreateResponse(HttpStatusCode.OK);
		}

		[HttpPost]
		[SwaggerResponse(HttpStatusCode.OK)]
		[SwaggerResponse(HttpStatusCode.Conflict)]

		public HttpResponseMessage Prepare(int seconds)
		{
			try
			{
				InstallationManager.Prepare(seconds);
				return Request.CreateResponse(HttpStatusCode.OK);
			}
			catch (Exception e)
			{
				Log.Error(e, "Error preparing for update");
				return Request.CreateResponse(HttpStatusCode.Conflict);
			}
		}

		[HttpPost]
		[SwaggerResponse(HttpStatusCode.OK)]
		[SwaggerResponse(HttpStatusCode.Forbidden)]
		public HttpResponseMessage EnableServiceModeUpdates(bool executeWinUpdate = true)
		{
			try
			{
				// Only stores the flag for later installs; a POST without the parameter sets it to
				// true.
				_enableServiceModeUpdates = executeWinUpdate;
				return Request.CreateResponse(HttpStatusCode.OK);
			}
			catch (Exception e)
			{
				Log.Error(e, "Error enabling service mode updates for update");
				return Request.CreateResponse(HttpStatusCode.Forbidden);
			}
		}

		[HttpPost]
		[SwaggerResponse(HttpStatusCode.OK)]
		[SwaggerResponse(HttpStatusCode.Conflict)]
		public HttpResponseMessage StartWindowsUpdate(bool includeWindowsActivation = false)
		{
			try
			{
				InstallationManager.TriggerWindowsUpdate(includeWindowsActivation);
				return Request.CreateResponse(HttpStatusCode.OK);
			}
			catch (Exception e)
			{
				Log.Error(e, "Error starting windows update");
				return Request.CreateResponse(HttpStatusCode.Conflict);
			}
		}
	}
#pragma warning restore 0618
}
