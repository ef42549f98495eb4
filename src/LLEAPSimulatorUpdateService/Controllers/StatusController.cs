/*
 * Reports service state over HTTP. Get assembles a ServiceStatusDto from registry values,
 * ModuleStatusManager and InstallationManager. On each call it also extends the
 * InstallationManager reservation and reloads the shared ServicingStatus update summary from a
 * file, so regular polling drives both. The other actions read the result, schedule and log files,
 * returning null when a file is missing. They also start a background update check or a module
 * rescan, probe internet access and return the server clock.
 */
namespace LLEAPSimulatorUpdateService.Controllers
{
	using System;
	using System.Collections.Generic;
	using System.Net;
	using System.Net.Http;
	using System.Threading.Tasks;
	using System.Web.Http;
	using Lleap.Simulator.Update.Library;
	using LLEAPSimulatorUpdateService.UpdateService;
	using static LLEAPSimulatorUpdateService.ServiceImplementation;

	using Lleap.Simulator.Update.Common;
	using Swashbuckle.Swagger.Annotations;
	using System.Linq;
	using LLEAPSimulatorUpdateService.Firmware;
	using Newtonsoft.Json;

	[LogEndpoint]
	[TotpValidationFilter]
	public class StatusController : ApiController
	{
		[SkipTotpValidationFilter]//No security for Status
		[HttpGet]        
		public ServiceStatusDto Get()
		{
			// Called first, so the reservation is extended even if building the rest of the status
			// later throws.
			InstallationManager.ReserveExtend(10);//Hing it from the UI regularly calling GetStatus
			PlatformInfo pi = RegistryAccess.GetLLEAPSomVersion();
			string WinUpdateResult = null;
			string servicingStatus_LastWindowsUpdateAvailable = null;

			// The date is captured before the file reload below, so it reflects the summary stored
			// before this call, such as the one loaded by the previous poll.
			if (InstallationManager.ServicingStatus != null &&
				InstallationManager.ServicingStatus.windows_updates_available != null)
			{
				servicingStatus_LastWindowsUpdateAvailable =
					InstallationManager.ServicingStatus.windows_updates_available.date_checked.ToString("yyyy-MM-ddTHH:mm:ss");
			}

			try
			{
				// Any error reading winupdate.txt is swallowed and last_win_update stays null; its
				// text is returned unchanged.
				string Path = System.IO.Path.Combine(FolderManager.GetDownloadArea(), "winupdate.txt");
				if (System.IO.File.Exists(Path)) WinUpdateResult = System.IO.File.ReadAllText(Path);
			}
			catch
			{ }

			try
			{
				WindowsUpdateManager updateManager = new WindowsUpdateManager();
				string Path = updateManager.GetFilePath();
				// The file replaces the shared summary on each poll, and a missing file clears it
				// to null. If ServicingStatus itself is null, the exception is logged and Get
				// still returns.
				if (System.IO.File.Exists(Path))
				{
					InstallationManager.ServicingStatus.windows_updates_available = new AvailableWindowsUpdatesSummary(
						JsonConvert.DeserializeObject<WindowsUpdates>(System.IO.File.ReadAllText(Path)));
				}
				else InstallationManager.ServicingStatus.windows_updates_available = null;
			}
			catch(Exception ex)
			{
				Log.Error(ex, "Error updating available win updates from file");
			}

			ServiceStatusDto result = new ServiceStatusDto()
			{
				status = RegistryAccess.GetServiceStatus().ToString(),
				modules = ModuleStatusManager.Modules,
				simulator_name = System.Net.Dns.GetHostName(),
				simulator_serial = ModuleStatusManager.SimulatorSerial,
				software_environment_version = pi == null ? null : WindowsPlatformManager.GetMainOSTypeStatic() + ", " + pi.Image,
				simulation_master = ModuleStatusManager.SimulationMaster,
				is_connected_to_power = ModuleStatusManager.IsConnectedToPower,
				last_win_update = WinUpdateResult,
				last_win_update_search = servicingStatus_LastWindowsUpdateAvailable,
				servicing_status = InstallationManager.ServicingStatus
			};

			return result;
		}

		[HttpGet]
		[SwaggerResponse(HttpStatusCode.OK, Type = typeof(ModuleStatusModel))]
		public ModuleStatusModel GetModuleStatus(string idmodule)
		{
			return ModuleStatusManager.GetStatus(idmodule);
		}

		[HttpGet]
		[SwaggerResponse(HttpStatusCode.OK, Type = typeof(InstallationScheduleModel))]
		public InstallationScheduleModel GetLastInstall()
		{
			string path = FolderManager.GetInstallationResultPath();

			// A missing result file yields a null body with 200, not a 404.
			if (System.IO.File.Exists(path))
			{
				return Newtonsoft.Json.JsonConvert.DeserializeObject<InstallationScheduleModel>
				  (System.IO.File.ReadAllText(path));
			}
			else return null;
		}
		[HttpGet]
		[SwaggerResponse(HttpStatusCode.OK, Type = typeof(InstallationScheduleModel))]
		public InstallationScheduleModel GetSchedule()
		{
			// Reads the file that ClearSchedule in InstallController deletes, so after a clear
			// this returns null.
			string path = FolderManager.GetInstallationSchedulePath();

			if (System.IO.File.Exists(path))
			{
				return Newtonsoft.Json.JsonConvert.DeserializeObject<InstallationScheduleModel>
				  (System.IO.File.ReadAllText(path));
			}
			else return null;
		}

		[HttpPost]
		[SwaggerResponse(HttpStatusCode.OK, Type = typeof(IEnumerable<string>))]
		public void PostCheckWinUpdates()
		{
			// The task is started and never awaited, so the POST returns at once and exceptions
			// inside CheckForUpdates never reach the caller.
			new System.Threading.Tasks.Task(() =>
			{
				WindowsUpdateManager updateManager = new WindowsUpdateManager();
				updateManager.CheckForUpdates(false);
			}).Start();
		}

		[HttpPost]
		[SwaggerResponse(HttpStatusCode.OK)]
		[SwaggerResponse(HttpStatusCode.Conflict)]
		public HttpResponseMessage PostRescanModules()
		{
			try
			{
				InstallationManager.TriggerRescanModules();
				return Request.CreateResponse(HttpStatusCode.OK);
			}
			catch (Exception e)
			{
				Log.Error(e, "Error rescanning modules");
				return Request.CreateResponse(HttpStatusCode.Conflict);
			}
		}

		[HttpGet]
		[SwaggerResponse(HttpStatusCode.OK, Type = typeof(IEnumerable<string>))]
		public IEnumerable<string> GetLog()
		{
			string path = Lleap.Simulator.Update.Common.Log.FilePath;

			if (System.IO.File.Exists(path))
			{
				// Split on Environment.NewLine and reversed so the newest line comes first. A file
				// ending in a newline gives an empty first entry: "a", newline, "b", newline
				// becomes "", "b", "a".
				return System.IO.File.ReadAllText(path).Split(new string[] { System.Environment.NewLine }, StringSplitOptions.None)
				  .Reverse();
			}
			else return null;
		}


		[HttpGet]
		[SwaggerResponse(HttpStatusCode.OK, Type = typeof(IEnumerable<bool>))]
		public bool GetInternetConnectivity()
		{
			try
			{
				// The probe is bounded twice, by the request Timeout of 3000 ms and by
				// task.Wait(3000), so the endpoint answers after about 3 seconds at most.
				Task<bool> task = new Task<bool>(() =>
				{
					try
					{
						// The InternetCheckUrl app setting overrides the built-in address.
						// GetResponse throws on 4xx and 5xx statuses, so only a successful
						// response counts as connected.
						System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(System.Configuration.ConfigurationManager.AppSettings.Get("InternetCheckUrl") ?? "https://www.simulator-vendor.example/");
						request.KeepAlive = false;
						request.Timeout = 3000;
						using (var response = (System.Net.HttpWebResponse)request.GetResponse())
						{
							Log.Info("Got internet connectivity");
							return true;
						}
					}
					catch
					{
						Log.Info("No internet connectivity");
						return false;
					}
				});
				task.Start();
				// On timeout the task keeps running and its later result is discarded.
				if (task.Wait(3000) == false)
				{
					Log.Info("Internet connectivity task timeout out");
					return false;
				}

				return task.Result;

			}
			catch  //do not allow this function to fail!
			{
				Log.Info("No internet connectivity (Exception)");
			}
			return false;
		}

		[HttpGet]
		[ActionName("getservertime")]
		[SkipTotpValidationFilter]
		public HttpResponseMessage GetServerTime()
		{
			// The value comes from DateTime.UtcNow, so clients get UTC rather than the server's
			// local time.
			return Request.CreateResponse(HttpStatusCode.OK, DateTime.UtcNow);
		}
	}
}
