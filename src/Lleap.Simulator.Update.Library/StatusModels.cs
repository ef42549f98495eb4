using System;
using System.Collections.Generic;

namespace Lleap.Simulator.Update.Library
{
    /// <summary>
    /// Status of one module (LLEAP, a third-party package or a firmware board), as api/status shows it.
    /// </summary>
    public class ModuleStatusModel
    {
        public string idmodule { get; set; }

        /// <summary>Installed version; empty when unknown.</summary>
        public string version { get; set; }

        /// <summary>Extra facts, e.g. boot_version and hardware_version of a board; null when none.</summary>
        public Dictionary<string, string> notes { get; set; }

        /// <summary>Manifest of an uploaded package waiting to be installed; null when none.</summary>
        public InstallationPackageManifest package_manifest { get; set; }

        /// <summary>Manifest of an uploaded firmware waiting to be installed; null when none.</summary>
        public FirmwareManifest firmware_manifest { get; set; }

        public string action_error { get; set; }

        public int action_progress_percent { get; set; }

        /// <summary>"", "queued", "transferring", "installing"...</summary>
        public string action_in_progress { get; set; }

        public bool action_executed { get; set; }
    }

    /// <summary>
    /// One module in an installation schedule.
    /// </summary>
    public class SimulatorInstallationStep
    {
        public string idmodule { get; set; }

        public bool forced { get; set; }

        public string error { get; set; }
    }

    /// <summary>
    /// The Windows servicing part of an installation schedule.
    /// </summary>
    public class ServicingSetup
    {
        public bool winupdates { get; set; }

        public bool windowsLicenseActivation { get; set; }

        public string error { get; set; }
    }

    /// <summary>
    /// An installation schedule (installation.schedule.json) and, once done, its result (installation.result.json).
    /// A new schedule has empty lists and a servicing setup, so that callers can add to them at once.
    /// </summary>
    public class InstallationScheduleModel
    {
        public InstallationScheduleModel()
        {
            scheduled = new List<SimulatorInstallationStep>();
            executed = new List<SimulatorInstallationStep>();
            servicing = new ServicingSetup();
        }

        public DateTime? start { get; set; }

        public DateTime? end { get; set; }

        public List<SimulatorInstallationStep> scheduled { get; set; }

        public List<SimulatorInstallationStep> executed { get; set; }

        public ServicingSetup servicing { get; set; }

        public bool forceReboot { get; set; }
    }

    /// <summary>
    /// Windows servicing state (license activation and Windows Update), part of api/status.
    /// </summary>
    public class ServicingStatus
    {
        public ServicingStatus()
        {
            windows_updates_progress = new RunningWindowsUpdatesSummary();
        }

        public bool windows_license_activated { get; set; }

        public bool windows_license_activation_running { get; set; }

        public bool windows_update_running { get; set; }

        /// <summary>Result of the last check for updates; null when there is none.</summary>
        public AvailableWindowsUpdatesSummary windows_updates_available { get; set; }

        public RunningWindowsUpdatesSummary windows_updates_progress { get; set; }
    }

    /// <summary>
    /// The answer of GET api/status.
    /// </summary>
    public class ServiceStatusDto
    {
        /// <summary>A ServiceStatusEnum name.</summary>
        public string status { get; set; }

        public IEnumerable<ModuleStatusModel> modules { get; set; }

        public string simulator_name { get; set; }

        public string simulator_serial { get; set; }

        public string software_environment_version { get; set; }

        /// <summary>Id of the instructor application running a simulation; empty when none.</summary>
        public string simulation_master { get; set; }

        public PowerStatusEnum is_connected_to_power { get; set; }

        public string last_win_update { get; set; }

        public string last_win_update_search { get; set; }

        public ServicingStatus servicing_status { get; set; }
    }

    /// <summary>
    /// Operating system version of the SOM image (c:\SimMan3GImageVer.json); the service reads none of its fields.
    /// </summary>
    public class PlatformVersion
    {
    }

    /// <summary>
    /// The SOM image description (c:\SimMan3GImageVer.json, or the older .txt).
    /// </summary>
    public class PlatformInfo
    {
        public PlatformVersion OSVersion { get; set; }

        public string Image { get; set; }
    }
}
