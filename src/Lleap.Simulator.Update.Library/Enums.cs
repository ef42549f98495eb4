namespace Lleap.Simulator.Update.Library
{
    /// <summary>
    /// State of the update service, kept by name in the registry value
    /// Software\Zalrevel Medical\SimMan3G\LLEAPSimulatorUpdateServiceStatus (RegistryAccess).
    /// InSimulatorMode is 0 on purpose: it is what RegistryAccess.GetServiceStatus returns when no
    /// status is recorded, and also what Enum.TryParse yields for a missing value in SetServiceStatus.
    /// </summary>
    public enum ServiceStatusEnum
    {
        InSimulatorMode = 0,
        RunningNormalExecution = 1,
        Idle = 2,
        InstallationScheduled = 3,
        Installing = 4,
        Updating = 5,
        UpdatingPlatform = 6,
        DotNetFrameWorkInstall = 7,
        WindowsUpdateReboot = 8,
        RebootRequired = 9,
        Rebooting = 10,
        AllInstallationComplete = 11,
        Stopped = 12,
        Error = 13
    }

    /// <summary>
    /// Whether the simulator runs on mains power (api/status is_connected_to_power, written as its number).
    /// The names are aliases of three states, as the sources use them:
    /// the baseboard reports Connected (power cord) / Disconnected (battery) (FirmwareManager),
    /// the registry value IsPowerConnected gives On (1) / Off (0) (RegistryAccess),
    /// and InstallationManager asks for PluggedIn. NA is separate: "no reading", which keeps the last status.
    /// </summary>
    public enum PowerStatusEnum
    {
        Unknown = 0,
        UNKNOWN = Unknown,
        PluggedIn = 1,
        Connected = PluggedIn,
        On = PluggedIn,
        Off = 2,
        Disconnected = Off,
        NA = 3
    }

    /// <summary>
    /// Why an uploaded payload was rejected (ModuleStatusManager.VerifyPayload).
    /// </summary>
    public enum PayloadVerificationFailure
    {
        Signature,
        Size,
        MD5
    }

    /// <summary>
    /// Why an upload was refused (FileHandler, UploadController).
    /// </summary>
    public enum FileUploadFailure
    {
        NoFilesAttached,
        TooManyFiles,
        NotEnoughSpace,
        Exception,
        AnotherActionInProgress,
        ManifestFileMissing,
        InvalidVersion
    }
}

namespace Lleap.Simulator.Update.Library.Enums
{
    /// <summary>
    /// The Windows Update policy value HKLM\SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU\AUOptions
    /// (a DWORD, unboxed straight into this enum by WindowsUpdateController, so the underlying type stays int).
    /// </summary>
    public enum AUOptions
    {
        /// <summary>No policy value (Windows' own default applies).</summary>
        NotConfigured = 0,
        /// <summary>1: automatic updates disabled, never check.</summary>
        Disabled = 1,
        /// <summary>2: notify before download and before install.</summary>
        NotifyBeforeDownload = 2,
        /// <summary>3: download automatically, notify before install.</summary>
        AutoDownloadNotifyInstall = 3,
        /// <summary>4: download automatically and install on the schedule.</summary>
        AutoDownloadScheduleInstall = 4,
        /// <summary>5: allow the local administrator to choose the setting.</summary>
        AllowLocalAdminToChoose = 5
    }
}
