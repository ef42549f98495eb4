/*
 * Runs simulator servicing and installs for the update service: a five-second timer polls for a
 * simulation master and for power status, and trigger methods start Windows servicing, licence
 * activation, module rescans, install runs and ri_app reservations. An install saves an
 * InstallationSchedule to disk and hands it to ContinueInstallation. That method runs one
 * background thread which does Windows update first, then walks the scheduled steps (packages in
 * nsis, msi or exe form, and firmware), moving each finished step from scheduled to executed. The
 * thread, the timer, its lock and ServicingStatus are static and shared by every instance, and the
 * registry service status tells all paths whether the service is Idle, Updating or Installing.
 * Initialize creates the timer, and the trigger and installation paths use it afterwards without
 * checking it for null.
 */
using LLEAPSimulatorUpdateService.Exceptions;
using LLEAPSimulatorUpdateService.Firmware;
using LLEAPSimulatorUpdateService.Helpers;
using MDNSServices;
using Lleap.Common.Abstractions;
using Lleap.Simulator.Update.Common;
using Lleap.Simulator.Update.Library;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.ServiceModel.Channels;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Xml.Serialization;
using UnifiedTools_CS;

namespace LLEAPSimulatorUpdateService
{
    /// <summary>
    /// Instance methods use _firmwareManager and _moduleStatusManager, which Initialize sets. The
    /// static members are shared with every other instance, including
    /// ServiceImplementation.InstallationManager, which InstallPackage calls.
    /// </summary>
    public class InstallationManager
    {
        /// <summary>
        /// Passed to the allDoneCallback of ContinueInstallation. Fail is reported only when no
        /// schedule could be loaded. Success is reported whenever the worker thread reaches its
        /// end, whatever errors individual steps recorded.
        /// </summary>
        public enum InstallationStatusResult
        {
            Fail,
            Success
        }

        /// <summary>
        /// The single installation worker. ContinueInstallation refuses to start another while it
        /// is alive, the poll skips its direct power query while it is alive, and Abort sets it
        /// back to null.
        /// </summary>
        private static Thread _thread = null;
        /// <summary>
        /// Created once per process by Initialize with a 5000 ms interval. Trigger and installation
        /// paths switch Enabled off under _infoPollTimerLock while modules may drop off the
        /// network, and switch it back on afterwards.
        /// </summary>
        public static System.Timers.Timer _infoPollTimer = null;
        /// <summary>
        /// Guards every change of _infoPollTimer.Enabled and the whole body of a poll, so a poll
        /// and an enable or disable from another thread never interleave.
        /// </summary>
        public static object _infoPollTimerLock = new object();

        private FirmwareManager _firmwareManager;
        private ModuleStatusManager _moduleStatusManager;
        /// <summary>
        /// DateTime.MinValue means no reservation. Prepare sets it, ReserveExtend only moves an
        /// existing end later, and CheckReserve resets it to MinValue once it has expired and
        /// ri_app has stopped.
        /// </summary>
        private DateTime _reservedUntil = DateTime.MinValue;
        /// <summary>
        /// Static flags and progress for Windows update and licence activation. They are written
        /// here by the background tasks and are readable by any code holding the class.
        /// </summary>
        public static ServicingStatus ServicingStatus = new ServicingStatus();
        /// <summary>
        /// Checks whether the lowercased assembly path contains "temp". If it does not, copies the
        /// entry assembly's folder to the temp service folder, starts the copied executable with
        /// "-cl" and ends this process. ContinueInstallation calls it before an LLEAP package is
        /// installed, so in that case nothing after the call runs in the current process.
        /// </summary>
        private void RestartFromTemp()
        {
            var exePath = Assembly.GetExecutingAssembly().Location.ToLower();
            var isExecutingFromTemp = exePath.Contains("temp");
            if (!isExecutingFromTemp)
            {
                Log.Info("We are running as a service, so copy to installer location; " + exePath);
                var tempServiceLocation = FolderManager.GetTempServiceFolder();
                var sourceDir = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);

                try
                {
                    // xcopy switches: /E copies all subfolders including empty ones, /H includes
                    // hidden and system files, /C continues after errors, /I treats the target as
                    // a folder, and /Y overwrites without prompting.
                    var xcopyArguments = "/C xcopy \"" + sourceDir + "\" \"" + tempServiceLocation + "\" /E /H /C /I /Y";
                    Log.Info(xcopyArguments);
                    var p = System.Diagnostics.Process.Start("cmd.exe", xcopyArguments);
                    // Waits for the copy to finish so the new instance is not started from a
                    // partial folder. A failure to copy is only logged, and the start below is
                    // still attempted.
                    p.WaitForExit();
                }
                catch (Exception e)
                {
                    Log.Error("Error copying files: " + e.ToString());
                }

                // The target executable keeps the entry assembly's file name, but now sits inside
                // the temp service folder.
                var tempFileLocation = Path.Combine(tempServiceLocation, Path.GetFileName(System.Reflection.Assembly.GetEntryAssembly().Location));
                Log.Info("Start process from installer location: " + tempFileLocation);
                System.Diagnostics.Process.Start("cmd.exe", "/C \"" + tempFileLocation + "\" -cl");
                Log.Info("And exit the service process");
                // Exit code 0 ends the whole process at once. The calling installation thread
                // therefore never returns from RestartFromTemp on this path.
                Environment.Exit(0);
            }
            else
            {
                Log.Info($"We already running from command line, no need to restart - Is user interactive:{Environment.UserInteractive}; is from temp: {isExecutingFromTemp}");
            }
        }

        /// <summary>
        /// This is called on the service side of home when the service starts
        /// Start polling timer to monitor connections to backplane, and ask them for new firmwares.
        /// </summary>
        /// <param name="firmwareManager"></param>
        /// <param name="moduleStatusManager"></param>
        public void Initialize(FirmwareManager firmwareManager, ModuleStatusManager moduleStatusManager)
        {
            // Both managers must be set before the first poll below, because the Elapsed handler
            // and every trigger method dereference them.
            _firmwareManager = firmwareManager;
            _moduleStatusManager = moduleStatusManager;

            // Reports true until the background check finishes, so startup is not held up by the
            // activation query. If that check throws, the flag stays true.
            ServicingStatus.windows_license_activated = true;
            Task.Factory.StartNew(() =>
            {
                try
                {
                    ServicingStatus.windows_license_activated = WindowsLicenseActivation.IsActivated(false);
                }
                catch (Exception e)
                {
                    Log.Error(e, "Error getting license activation status");
                }
            });

            Log.Info("Check disk space on data disk");
            try
            {
                var root = FolderManager.GetDownloadArea();
                System.IO.DriveInfo drive = new System.IO.DriveInfo(System.IO.Path.GetPathRoot(root));
                // Divides free bytes by 1024000. For example, 307,200,000 free bytes give 300,
                // which is not below the threshold, while 300,000,000 bytes give 292 and start the
                // cleanup.
                var mb = drive.AvailableFreeSpace / 1024000;
                Log.Info($"{mb} MB left on data disk");

                if (mb < 300) // 300 MB left
                {
                    Log.Info("Not enough space, cleaning modules folders");
                    // Hands the download-area root to RecursiveDelete when space is short. Any
                    // exception from the drive query or the cleanup is only logged, so Initialize
                    // carries on and sets up polling.
                    WindowsPlatformManager.RecursiveDelete(root, new string[0], false);
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Error checking disk space");
            }


            // Because the timer is static, a second call to Initialize neither creates a second
            // timer nor changes whether the existing one is enabled.
            if (_infoPollTimer == null)
            {
                _infoPollTimer = new System.Timers.Timer(5000);
                _infoPollTimer.Elapsed += _infoPollTimer_Elapsed;

                if (!AllowPolling())
                {
                    Log.Info("Polling not allowed in current starting mode");
                    Log.Info("Disable polling timer");
                    _infoPollTimer.Enabled = false;
                }
                else
                {
                    Log.Info("Enable polling timer");
                    _infoPollTimer.Enabled = true;
                    // Runs the first poll synchronously on the calling thread with null event
                    // args, so SimulationMaster and power status are set now rather than after
                    // five seconds.
                    _infoPollTimer_Elapsed(this, null);
                }
            }
        }

        /// <summary>
        /// Returns true if polling for ME is allowed
        /// polling for me happens primiarily to trigger an update of the module representing me, and then other modules, if attached
        /// THis can be blocked if updating LLEAP, for below reasons:
        /// 1) When installing LLEAP, this program dies, so on restart polling begins too early, and might not pick up me from ME via service.
        /// </summary>
        /// <returns></returns>
        private bool AllowPolling()
        {
            // Reads the stored schedule and blocks polling while it still lists any scheduled
            // step. Steps that carry an error count here too, unlike in the checks in
            // TriggerInstall and TriggerWindowsUpdate.
            var blockpolling = false;
            var installation_schedule = InstallationSchedule.Load();
            if(installation_schedule != null)
            {
                if(installation_schedule.scheduled != null)
                {
                    if(installation_schedule.scheduled.Count>0)
                    {
                        blockpolling = true;
                    }
                }
            }

            // Polling is also refused when the command line contains any of the four install flags
            // (plain substring match), or when the registry service status is Updating or
            // Installing.
            return !blockpolling
                && !(Environment.CommandLine.Contains("-firstinstall"))
                && !(Environment.CommandLine.Contains("-ensureservice"))
                && !(Environment.CommandLine.Contains("-oninstall"))
                && !(Environment.CommandLine.Contains("-onuninstall"))
                && RegistryAccess.GetServiceStatus() != ServiceStatusEnum.Updating
                && !(RegistryAccess.GetServiceStatus() == ServiceStatusEnum.Installing);
        }

        public void OnShutdown()
        {
            // Stopping only disables the timer. The timer is not disposed, and a poll already
            // running finishes normally.
            if (_infoPollTimer != null)
            {
                _infoPollTimer.Stop();               
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread every five seconds, and once directly from Initialize.
        /// Before polling it calls CheckReserve, so an expired reservation is released on the poll
        /// cadence.
        /// </summary>
        private void _infoPollTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // log reservation state
            CheckReserve();

            // A refused poll is only delayed by five seconds. The mDNS scan and power update below
            // still run after the sleep.
            if (!AllowPolling())
            {
                Log.Info("Polling not allowed");
                Thread.Sleep(5000);
            }

            lock (_infoPollTimerLock)
            {
                // Disabling the timer while holding the lock stops further Elapsed events from
                // queueing during the slow body, which sleeps at least one second. The finally
                // block re-enables the timer even if the body throws.
                _infoPollTimer.Enabled = false;
                try
                {
                    // Browses "_simse._tcp" services for one second. The result list is read after
                    // Disconnect, so it holds whatever was collected during that window.
                    BonjourResolver resolver = new BonjourResolver(new List<string>() { "_simse._tcp" });
                    resolver.Connect();
                    Thread.Sleep(1000);
                    resolver.Disconnect();

                    var master = "";
                    foreach (var item in resolver.GetServiceList())
                    {
                        // Only a service whose host name matches this machine (case-insensitive)
                        // and which has a "cid" TXT entry counts. If several match, the last one
                        // wins, and if none match, master stays empty.
                        if ((item.Value.HostNameWithoutDomain.Equals(Dns.GetHostName(), StringComparison.InvariantCultureIgnoreCase)) &&
                            (item.Value.TxtDictionary.ContainsKey("cid")))
                        {
                            master = item.Value.TxtDictionary["cid"];
                        }
                    }

                    var riappiscurrentlyrunning = System.Diagnostics.Process.GetProcessesByName("ri_app").Length > 0;

                    var powerPolled = false;
                    // Power is queried from the firmware manager only when the first-install
                    // marker exists, ri_app is not running, no installation thread is alive and
                    // the service is Idle. In every other case the registry value below is used.
                    if (File.Exists(Path.Combine(FolderManager.GetDownloadArea(), "first-install.done")) && !riappiscurrentlyrunning)
                    {
                        // only poll if not updating electronic partner
                        if (_thread == null || !_thread.IsAlive)
                        {
                            if (RegistryAccess.GetServiceStatus() == ServiceStatusEnum.Idle)
                            {
                                var powerstatus = _firmwareManager.PollIsConnectedToPower();
                                // A result of NA keeps the previous IsConnectedToPower value, but
                                // powerPolled is still set, so the registry fallback is skipped on
                                // this poll.
                                if (powerstatus != PowerStatusEnum.NA)
                                {
                                    if (_moduleStatusManager.IsConnectedToPower != powerstatus)
                                    {
                                        _moduleStatusManager.IsConnectedToPower = powerstatus;
                                    }
                                }
                                powerPolled = true;
                            }
                        }
                    }

                    // Fallback source used whenever the direct query was not attempted, for
                    // example during installation or while ri_app runs.
                    if (!powerPolled)
                    {
                        var powerstatus = RegistryAccess.GetIsConnectedToPower();
                        if (powerstatus != _moduleStatusManager.IsConnectedToPower)
                        {
                            _moduleStatusManager.IsConnectedToPower = powerstatus;
                        }                    
                    }

                    // Set on every poll, including to an empty string. TriggerWindowsUpdate,
                    // TriggerInstall and Prepare refuse to run while it is non-empty.
                    _moduleStatusManager.SimulationMaster = master;
                }
                finally
                {
                    _infoPollTimer.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Checks that nothing blocks servicing, writes a servicing-only schedule, stops services
        /// and polling, then runs Windows update and optional activation on a background task. When
        /// the task ends, the status is set back to Idle and polling is re-enabled.
        /// </summary>
        public void TriggerWindowsUpdate(bool includeWindowsActivation = false, bool includeWindowsUpdate = true)
        {
            var installation_schedule = InstallationSchedule.Load();
            if (installation_schedule != null)
            {
                if (installation_schedule.scheduled != null)
                {
                    // Only a step with an empty error counts as pending. A schedule whose
                    // remaining steps all failed does not block servicing.
                    if (installation_schedule.scheduled.Any(item => string.IsNullOrEmpty(item.error)))
                    {
                        throw new InstallationInProgressException();
                    }
                }
            }

            // Don't continue if something is marked as master
            if (!string.IsNullOrEmpty(_moduleStatusManager.SimulationMaster))
            {
                Log.Info("Not allowed to start windows update when a simulation is ongoing");
                throw new SimulationOngoingException();
            }

            // The new schedule is saved, and the old result file is deleted, before the internet
            // check. A NoInternetConnectionException therefore leaves both changes in place.
            installation_schedule = new InstallationSchedule();
            installation_schedule.start = DateTime.Now;
            installation_schedule.servicing = new ServicingSetup() { winupdates = includeWindowsUpdate, windowsLicenseActivation = includeWindowsActivation };
            installation_schedule.Save();
            File.Delete(FolderManager.GetInstallationResultPath());

            if (!IsConnectedToInternet())
            {
                Log.Info("We are NOT connected to internet, so don't start servicing.");
                throw new NoInternetConnectionException();
            }

            RegistryAccess.SetServiceStatus( ServiceStatusEnum.Updating);
            RegistryAccess.SetServiceModeUpdates(installation_schedule.servicing.winupdates, installation_schedule.servicing.windowsLicenseActivation);

            // Runs only after every refusal check has passed. From here on the firmware link is
            // dropped and the status is Updating until the background task resets it.
            _firmwareManager.Disconnect(false);

            // Ensure no polling for modules happens during updates, since some modules turn off their network
            // during updates, and that makes communication impossible
            lock (InstallationManager._infoPollTimerLock)
            {
                Log.Info("Disable polling timer");
                _infoPollTimer.Enabled = false;
            }

            SystemServiceStatic.StopSystemServicesAndKillRiAppAndVCA();

            Task.Run(() =>
            {
                    // Because of the short circuit, when includeWindowsUpdate is false,
                    // PerformUpdates is never called and the success branch runs, so activation
                    // alone can be requested.
                    if (!includeWindowsUpdate || new WindowsUpdateManager().PerformUpdates())
                    {
                        Log.Info("Windows update was successful");
                        ServicingStatus.windows_update_running = false;
                        ServicingStatus.windows_updates_progress = new RunningWindowsUpdatesSummary();
                        if (includeWindowsActivation)
                        {
                            TriggerWindowsActivation(false).Wait();
                        }
                        RegistryAccess.SetServiceStatus(ServiceStatusEnum.Idle);
                    }
                    else
                    {
                        Log.Error("Windows update failed");
                        ServicingStatus.windows_update_running = false;
                        ServicingStatus.windows_updates_progress = new RunningWindowsUpdatesSummary();
                        RegistryAccess.SetServiceStatus(ServiceStatusEnum.Idle);
                    }
                    // Runs after either branch, so polling resumes whether the update succeeded or
                    // failed.
                    lock (_infoPollTimerLock)
                    {
                        _infoPollTimer.Enabled = true;
                    }
            });
        }

        /// <summary>
        /// Returns a completed task without doing anything while an activation is already flagged
        /// as running. The running flag is set before the task starts and cleared at its very end.
        /// </summary>
        public Task TriggerWindowsActivation(bool manuallySetWindowsUpdateStatus = false)
        {
            if(ServicingStatus.windows_license_activation_running)
            {
                Log.Warning("Windows activation already running");
                return Task.CompletedTask;
            }

            if(manuallySetWindowsUpdateStatus)
            {
                RegistryAccess.SetServiceStatus( ServiceStatusEnum.Updating);
            }

            ServicingStatus.windows_license_activation_running = true;
            return Task.Run(async () => {

                // At most five attempts, ten seconds apart, stopping as soon as IsActivated(true)
                // reports success. Example: if the check first succeeds at i = 2, two Activate
                // calls have run and about 20 seconds have passed.
                for (int i = 0; i < 5 && !WindowsLicenseActivation.IsActivated(true); i++)
                {
                    Log.Info($"Run windows license activation, {i+1}. attempt");
                    WindowsLicenseActivation.Activate();
                    await Task.Delay(10000);
                }

                if (!WindowsLicenseActivation.IsActivated(false))
                {
                    Log.Info("Were not able to activate Windows license");
                }
                else
                {
                    Log.Info("Windows successfully activated");
                }

                // Only when the caller asked for it is the status returned to Idle, matching the
                // Updating that was set above under the same flag.
                if (manuallySetWindowsUpdateStatus)
                {
                    RegistryAccess.SetServiceStatus(ServiceStatusEnum.Idle);
                }

                ServicingStatus.windows_license_activation_running = false;
            });
        }

        /// <summary>
        /// Forgets known module versions, deletes the last result file and reinitialises the
        /// firmware and module status managers. It checks for a master through
        /// ServiceImplementation.ModuleStatusManager rather than through the field.
        /// </summary>
        public void TriggerRescanModules()
        {
            try
            {
                Log.Info("TriggerRescanModules");

                // Don't continue if something is marked as master
                if (!string.IsNullOrEmpty(ServiceImplementation.ModuleStatusManager.SimulationMaster))
                {
                    throw new SimulationOngoingException();
                }

                // Only allow rescan when service is idle
                if (RegistryAccess.GetServiceStatus() != ServiceStatusEnum.Idle)
                {
                    throw new AccessViolationException("Only allowed to trigger rescan when service is idle");
                }

                // Clearing version on every module means the reinitialisation below reports
                // versions freshly, not values left from before.
                foreach (var item in _moduleStatusManager.Modules)
                {
                    item.version = null;
                }
                File.Delete(FolderManager.GetInstallationResultPath());

                Log.Info("Final initialization of boards after cleanup without reboot");
                _firmwareManager.Initialize(null, false);
                _moduleStatusManager.Initialize(_firmwareManager);
            }
            catch (Exception e)
            {
                Log.Error(e, "Error in TriggerRescanModules");
                // Every failure sets the registry status to Idle before rethrowing, including the
                // two refusals above.
                RegistryAccess.SetServiceStatus( ServiceStatusEnum.Idle);
                throw e;
            }
            Log.Info("TriggerRescanModules done");
        }

        /// <summary>
        /// Validates the request, builds and saves a new schedule, resets module status from it,
        /// sets Installing and starts ContinueInstallation. With null IDs it schedules every
        /// available LLEAP, non-LLEAP and firmware update; with IDs it schedules each one as
        /// forced.
        /// </summary>
        public void TriggerInstall(string[] specificModuleIDs = null, bool enableServiceModeUpdates = false)
        {

            // Running on battery is logged but does not stop the install.
            if (_moduleStatusManager.IsConnectedToPower != PowerStatusEnum.PluggedIn)
            {
                Log.Error("Not connected to power... continuing anyway");
            }

            // Don't continue if something is marked as master
            if (!string.IsNullOrEmpty(_moduleStatusManager.SimulationMaster))
            {
                throw new SimulationOngoingException();
            }

            // A running SOM_install or LLEAP.payload process counts as an installation in
            // progress, as does any stored step that has no error.
            if (Process.GetProcessesByName("SOM_install").Length > 0 ||
                Process.GetProcessesByName("LLEAP.payload").Length > 0)
            {
                throw new InstallationInProgressException();
            }

            var installation_schedule = InstallationSchedule.Load();
            if(installation_schedule!=null)
            {
                if(installation_schedule.scheduled != null)
                {
                    foreach(var item in installation_schedule.scheduled)
                    {
                        if(string.IsNullOrEmpty(item.error))
                        {
                            throw new InstallationInProgressException();
                        }
                    }
                }
            }
            // The service-mode flags are written to the registry before the schedule is filled, so
            // they are already set when a later refusal below throws.
            installation_schedule = new InstallationSchedule();
            installation_schedule.start = DateTime.Now;
            installation_schedule.servicing.winupdates = enableServiceModeUpdates;
            RegistryAccess.SetServiceModeUpdates(installation_schedule.servicing.winupdates, installation_schedule.servicing.windowsLicenseActivation);

            if (specificModuleIDs == null)
            {
                // Schedule LLEAP modules
                installation_schedule.AddLLEAP(_firmwareManager, _moduleStatusManager);

                // Schedule JetWare (same as LLEAP but with a JetWare tag on)
                installation_schedule.AddNonLLEAP(_firmwareManager, _moduleStatusManager);

                // Schedule firmwares
                installation_schedule.AddFirmware(_firmwareManager, _moduleStatusManager, false);
            }
            else
            {
                // Schedule specific modules (whatever they are)
                foreach (var item in specificModuleIDs)
                {
                    // A module already performing an action rejects the whole request. An ID with
                    // no known status is still scheduled as a forced step.
                    var mod = _moduleStatusManager.GetStatus(item);
                    if (mod!=null)
                    {
                        if (!string.IsNullOrEmpty(mod.action_in_progress))
                        {
                            throw new ModuleAlreadyPerfomingActionException(item, mod.action_in_progress);
                        }
                    }

                    installation_schedule.scheduled.Add(new SimulatorInstallationStep()
                    {
                        idmodule = item,
                        forced = true
                    });
                }
            }

            // Don't save and continue this schedule if we don't find anything to install
            if (installation_schedule.scheduled.Count == 0)
            {
                // Nothing has been saved yet at this point, so an empty request leaves the
                // previous schedule and result file untouched.
                throw new NoUpdatesAvailableToInstallException();
            }

            // The version is read from the package manifest of the scheduled LLEAP module. When
            // LLEAP is not scheduled, the empty string fails TryParse and no check is made. A
            // version such as "1.0" that parses and is below CommonConstants.Q7Version is
            // rejected.
            var lleapStep = installation_schedule.scheduled.Find(item => item.idmodule == ModuleStatusManager.Module_LLEAP);
            var moduleStatus = lleapStep != null ? _moduleStatusManager.GetStatus(lleapStep.idmodule) : null;
            var installedLLEAP = moduleStatus?.package_manifest?.version;
            if (installedLLEAP == null)
            {
                installedLLEAP = string.Empty;
            }
            if (Version.TryParse(installedLLEAP, out Version v))
            {
                if (v < CommonConstants.Q7Version)
                {
                    Log.Error($"Not allowed to downgrade below {CommonConstants.Q7Version} ({v})");
                    throw new DowngradeNotAllowedException();
                }
            }

            // Once saved, this schedule makes AllowPolling refuse polling until its steps have
            // been moved to executed.
            installation_schedule.Save();
            File.Delete(FolderManager.GetInstallationResultPath());

            // Clear status of all those modules, and initialize them again from the schedule
            _moduleStatusManager.ClearStatus();
            // Module status is cleared and then rebuilt from the schedule, so only the scheduled
            // modules show pending install state.
            _moduleStatusManager.InitializeSchedule(installation_schedule);

            // All validated and good to go    
            RegistryAccess.SetServiceStatus( ServiceStatusEnum.Installing);

            // Stop SOM services and kill ri_app
            SystemServiceStatic.StopSystemServicesAndKillRiAppAndVCA();

            // -----------------------------------------------
            // CONTINUE INSTALLATION
            // -----------------------------------------------
            ContinueInstallation((InstallationStatusResult res) =>
            {
                // Runs on the installation thread after it finishes. It holds the lock for 30
                // seconds with the timer disabled, so no poll can start while ri_app comes back
                // up. Only then does it set Enabled again.
                lock (_infoPollTimerLock)
                {
                    // Dependant on complete being flagged = allow polling again
                    _infoPollTimer.Enabled = false;
                    RegistryAccess.SetServiceStatus(ServiceStatusEnum.Idle);
                    Log.Info("Sleep a bit to hold the lock while ri_app to starts");
                    Thread.Sleep(30000);
                    _infoPollTimer.Enabled = true;
                    Log.Info("Enable polling again");
                }
            }, false);
        }

        /// <summary>
        /// Returns true when the stored schedule contains a step for the LLEAP module, and false
        /// when no schedule exists or it is empty.
        /// </summary>
        public static bool GotLLEAPAsScheduledContent()
        {
            var schedule = InstallationSchedule.Load();
            if (schedule == null || schedule.scheduled.Count == 0) return false;
            foreach (var step in schedule.scheduled)
            {
                if (step.idmodule == ModuleStatusManager.Module_LLEAP) return true;
            }
            return false;
        }

        /// <summary>
        /// True only when the entry assembly path contains "Program" (case-sensitive), does not
        /// contain "lleap-som-updater", and an LLEAP step is scheduled.
        /// </summary>
        public static bool NeedToRestartProcessToInstall()
        {
            Log.Info("Check if we need to restart Process to install");
            if (Assembly.GetEntryAssembly().Location.Contains("Program"))
            {
                if (!Assembly.GetEntryAssembly().Location.Contains("lleap-som-updater"))
                {
                    if (InstallationManager.GotLLEAPAsScheduledContent())
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Does nothing without an active reservation, and never shortens one. If the reservation
        /// ends in 30 s, ReserveExtend(20) leaves it unchanged, while ReserveExtend(60) moves the
        /// end to now plus 60 s.
        /// </summary>
        public void ReserveExtend(int seconds)
        {
            if(_reservedUntil!= DateTime.MinValue)
            {
                var extend = DateTime.Now + new TimeSpan(0, 0, seconds);
                if (extend > _reservedUntil)
                {
                    _reservedUntil = extend;
                }
            }
        }

        /// <summary>
        /// Reserves the simulator for the given seconds by disabling ri_app in the registry. A
        /// value of 0 releases the reservation. Both require no master and an Idle service.
        /// </summary>
        public void Prepare(int seconds)
        {
            // Don't continue if something is marked as master
            if (!string.IsNullOrEmpty(_moduleStatusManager.SimulationMaster))
            {
                throw new SimulationOngoingException();
            }

            // Only allow rescan when service is idle
            if (RegistryAccess.GetServiceStatus() != ServiceStatusEnum.Idle)
            {
                throw new AccessViolationException("Only allowed to reserve when service is idle");
            }

            // With a positive value, ri_app is flagged as disabled and given up to ten one-second
            // checks to exit. It is not killed, and a process that is still running is only logged
            // below.
            if(seconds>0)
            {
                RegistryAccess.SetDisableRiApp(true);
                // If reservation, wait max 10 seconds for it to be closed
                if (Process.GetProcessesByName("ri_app").Length > 0)
                {
                    Log.Info("Wait for ri_app to close down");
                    for (int i = 0; i < 10; i++)
                    {
                        if (Process.GetProcessesByName("ri_app").Length == 0)
                        {
                            break;
                        }
                        Thread.Sleep(1000);
                    }
                }
            }
            if (Process.GetProcessesByName("ri_app").Length > 0)
            {
                Log.Info("ri_app still running...");
            }

            // A value of 0 ends the reservation at once. CheckReserve then releases it if ri_app
            // has stopped. A negative value gives an end time already in the past and never sets
            // the disable flag.
            _reservedUntil = DateTime.Now + new TimeSpan(0, 0, seconds);
            if(seconds==0)
            {
                RegistryAccess.SetDisableRiApp(false);
            }
            CheckReserve();
        }

        /// <summary>
        /// Only acts while the service is Idle. A missing or expired reservation is released only
        /// once no ri_app process exists; otherwise the next poll checks again.
        /// </summary>
        private void CheckReserve()
        {
            if(RegistryAccess.GetServiceStatus() != ServiceStatusEnum.Idle)
            {
                return;
            }

            if(_reservedUntil == DateTime.MinValue || DateTime.Now > _reservedUntil)
            {
                if (Process.GetProcessesByName("ri_app").Length == 0)
                {
                    Log.Info("Reservation has expired");
                    RegistryAccess.SetDisableRiApp(false);
                    _reservedUntil = DateTime.MinValue;
                }
            }
        }

        /// <summary>
        /// Blocks the calling thread for the configured pre_firmware_install_wait (default 6000 ms)
        /// when any scheduled step's module has a firmware manifest. Errors, including a failed
        /// schedule load, are logged and not rethrown.
        /// </summary>
        private void PauseThreadIfFirmwareScheduled()
        {
            try
            {
                var schedule = InstallationSchedule.Load();

                if (schedule == null)
                {
                    Log.Info("No schedule found");
                    return;
                }

                if (schedule.scheduled == null)
                {
                    Log.Info("Nothing scheduled in the schedule");
                    return;
                }

                // Steps are mapped to their module status, and any step whose module is unknown or
                // has no firmware manifest is ignored.
                var containsFirmware = schedule.scheduled
               .Where(item => item != null)
               .Select(item => _moduleStatusManager.GetStatus(item.idmodule)) // Get module info
               .Where(manifest => manifest != null)
               .Where(manifest => manifest.firmware_manifest != null)
               .Any();

                if (!containsFirmware)
                {
                    return;
                }

                Log.Info("Firmware install baseboard waiting: " + FirmwareManager.GetConfigInt("pre_firmware_install_wait", 1000 * 6).ToString() + " ms");
                Thread.Sleep(FirmwareManager.GetConfigInt("pre_firmware_install_wait", 1000 * 6));

            }

            catch (Exception e)
            {
                Log.Error(e, "Error");
            }
        }

        /// <summary>
        /// Starts the single installation worker thread that runs the stored schedule. The pause
        /// and the polling shutdown happen on the caller's thread, so TriggerInstall blocks for the
        /// firmware wait before it returns.
        /// </summary>
        public void ContinueInstallation(Action<InstallationStatusResult> allDoneCallback, bool forcedCommandlineInstallWithoutReboot = false)
        {

            // Only a live thread is refused. A finished or aborted thread is simply replaced.
            if (_thread != null)
            {
                if (_thread.IsAlive)
                {
                    // Service process already installing
                    throw new InvalidOperationException("Installation thread already running");
                }
            }

            // Ensure no polling for modules happens during updates, since some modules turn off their network
            // during updates, and that makes communication impossible
            lock (_infoPollTimerLock)
            {
                Log.Info("Disable polling timer");
                _infoPollTimer.Enabled = false;
            }

            if (!forcedCommandlineInstallWithoutReboot)
            {
                // Skipped for command-line installs without reboot, so they start at once.
                PauseThreadIfFirmwareScheduled();
            }

            // Captured by the thread. It stays true only if every executed step went through the
            // firmware branch, and it decides between the reboot path and board reinitialisation
            // at the end.
            bool onlyFirmwareInstalled = true;
            _thread =
            new Thread(new ThreadStart(() =>
            {
                Log.Info("Loading schedule");
                var installation_schedule = InstallationSchedule.Load();

                try
                {
                    // With no stored schedule, Fail is reported and the thread returns here. The
                    // cleanup and polling re-enable at its end do not run.
                    if (installation_schedule == null)
                    {
                        Log.Info("Nothing stored in schedule");
                        allDoneCallback(InstallationStatusResult.Fail);
                        return;
                    }

                    Log.Info(installation_schedule.scheduled == null ? "" : installation_schedule.scheduled.Count + " modules scheduled for installation");

                    // Delay installation of firmware payloads until after core parts are installed
                    var lleapPackageUpdate = installation_schedule.scheduled.Any(id => id.idmodule == "LLEAP");
                    if (lleapPackageUpdate)
                    {
                        RestartFromTemp();
                    }
                    Log.Info("Module update is blocked");

                    Log.Info("Starting windows update");

                    // Records the start time before Windows update runs.
                    WriteWindowsUpdateFile();

                    RegistryAccess.SetServiceStatus( ServiceStatusEnum.Updating);
                    ServicingStatus.windows_update_running = true;

                    try
                    {
                        var manager = new WindowsUpdateManager();

                        var success = true;
                        if (installation_schedule.servicing.winupdates)
                        {
                            Exception ex = null;
                            // Up to three attempts, but only exceptions trigger a retry. A false
                            // result from PerformUpdates is final. If all three throw, the last
                            // exception is rethrown and stored in servicing.error by the catch
                            // below.
                            for (int i = 0; i < 3; ++i)
                            {
                                try
                                {
                                    success = manager.PerformUpdates();
                                    ex = null;
                                    break;
                                }catch(Exception e)
                                {
                                    ex = e;
                                    Log.Error(e, "Exception when updating windows");
                                    Thread.Sleep(1000 * 3);
                                }
                            }
                            if(ex != null)
                            {
                                throw ex;
                            }
                        }
                        else
                        {
                            Log.Info("Windows update skipped (not requested)");
                        }
                        // success stays true when Windows update was not requested, so licence
                        // activation can still run.
                        if (success == false)
                        {
                            Log.Error("Windows update timed out or failed");
                            ServicingStatus.windows_update_running = false;
                            installation_schedule.servicing.error = Properties.Resources.Servicing_Error_Timeout_Or_Fail;
                        }
                        else
                        {
                            Log.Info("Windows Update Success");
                            ServicingStatus.windows_update_running = false;
                            if (installation_schedule.servicing.windowsLicenseActivation)
                            {
                                TriggerWindowsActivation(false).Wait();
                            }
                            else
                            {
                                Log.Info("Skipped win license activation (not requested)");
                            }
                        }

                        // Since we just paused the rest of the installation for doing windows update, we want to continue out of safe mode as well
                        Log.Info("Skip through to any remaining installation");
                        RegistryAccess.SetServiceModeUpdates(false, false);
                    }
                    catch (Exception e)
                    {
                        Log.Error(e, "Error updating windows");
                        if (installation_schedule != null)
                        {
                            installation_schedule.servicing.error = e.ToString();
                        }
                    }

                    Log.Info("Step through schedule");
                    if (installation_schedule.scheduled != null)
                    {
                        if (installation_schedule.scheduled.Count > 0)
                        {
                            // Each module install can overwrite the status through its progress
                            // callbacks, which is why Installing is written again at the top of
                            // every iteration.
                            RegistryAccess.SetServiceStatus( ServiceStatusEnum.Installing);
                            if (Process.GetProcessesByName("ri_app").Length > 0)
                            {
                                // If user has installed ri_app in this same instance of installation, we kill it here
                                Log.Info("ri_app running, so need to stop System Services and ri_app");
                                SystemServiceStatic.StopSystemServicesAndKillRiAppAndVCA();
                            }

                            // Called once before the first step, only when the schedule has steps.
                            _firmwareManager.ExitPowersave();

                            // step through schedule and record each step as it executes so we can restart
                            for (int i = 0; i < installation_schedule.scheduled.Count; i++)
                            {
                                RegistryAccess.SetServiceStatus(ServiceStatusEnum.Installing);

                                var item = installation_schedule.scheduled[i];

                                try
                                {
                                    var module = _moduleStatusManager.GetStatus(item.idmodule);

                                    if(lleapPackageUpdate)
                                    {
                                        // A postponed firmware step skips the move to executed, so
                                        // it stays in scheduled on disk and the schedule is not
                                        // treated as finished.
                                        if(module.firmware_manifest != null)
                                        {
                                            // Firmware waits for the reboot that follows the LLEAP installation
                                            Log.Info("Postpone firmware module " + item.idmodule + " since LLEAP was installed (wait for reboot)");
                                            continue;
                                        }
                                    }

                                    Log.Info("Installing module " + item.idmodule);
                                    // Status is read again after the update, so the branch below
                                    // sees the current manifests.
                                    _moduleStatusManager.UpdateStatus(item.idmodule, (ModuleStatusModel alterStatus) => { alterStatus.action_in_progress = "installing"; });
                                    module = _moduleStatusManager.GetStatus(item.idmodule);
                                    if (module.firmware_manifest != null)
                                    {
                                        try
                                        {
                                            InstallFirmware(module.firmware_manifest, item.forced);
                                        }
                                        catch (Exception e)
                                        {
                                            Log.Error(e, "Error installing firmware " + module.firmware_manifest.identifier);
                                            _moduleStatusManager.UpdateStatus(item.idmodule, (ModuleStatusModel alterStatus) =>
                                            {
                                                alterStatus.action_error = e.ToString();
                                                item.error = e.ToString();
                                            });
                                        }
                                    }
                                    else if (module.package_manifest != null)
                                    {
                                        try
                                        {
                                            onlyFirmwareInstalled = false;
                                            // The schedule is saved before the installer runs and
                                            // loaded again after it, because the package install
                                            // can change the file, for example by setting
                                            // forceReboot.
                                            installation_schedule.Save();
                                            InstallPackage(module.package_manifest, item.forced);
                                            if (!string.IsNullOrEmpty(module.action_error))
                                            {
                                                throw new Exception(module.action_error);
                                            }

                                            // Reload since it could be updated during install
                                            installation_schedule = InstallationSchedule.Load();
                                        }
                                        catch (Exception e)
                                        {
                                            Log.Error(e, "Error installing package " + module.package_manifest.idpackage);
                                            _moduleStatusManager.UpdateStatus(item.idmodule, (ModuleStatusModel alterStatus) =>
                                            {
                                                // Error text priority: an error already written by
                                                // InstallPackage, otherwise the exception message,
                                                // otherwise "Update failed" when the message is
                                                // empty. The same text goes into the step's error.
                                                string niceerror = alterStatus.action_error;
                                                if (string.IsNullOrEmpty(niceerror))
                                                {
                                                    niceerror = e.Message;
                                                }
                                                if (string.IsNullOrEmpty(e.Message))
                                                {
                                                    niceerror = "Update failed";
                                                }

                                                alterStatus.action_error = niceerror;
                                                item.error = niceerror;
                                            });
                                        }
                                    }
                                    else
                                    {
                                        // A module with neither manifest is marked failed and
                                        // counts as a non-firmware step, so it leads to the reboot
                                        // path.
                                        Log.Info("No manifest found");
                                        onlyFirmwareInstalled = false;
                                        _moduleStatusManager.UpdateStatus(item.idmodule, (ModuleStatusModel alterStatus) => { alterStatus.action_error = "No manifest found"; item.error = alterStatus.action_error; });
                                    }

                                    _moduleStatusManager.UpdateStatus(item.idmodule, (ModuleStatusModel alterStatus) => { alterStatus.action_executed = true; });

                                    // record schedule now for this modules as being executed
                                    try
                                    {
                                        Log.Info("Moving " + item.idmodule + " to executed");
                                        // reload since it might have changed during this module install i.e "forceReboot"
                                        installation_schedule = InstallationSchedule.Load();
                                        installation_schedule.scheduled[i].error = item.error;
                                        item = installation_schedule.scheduled[i];
                                        installation_schedule.scheduled.RemoveAt(i);
                                        i--;
                                        installation_schedule.executed.Add(item);

                                        // A successful, unforced baseboard install appends further
                                        // firmware steps. Because the loop reads Count again on
                                        // each pass, those steps run in this same loop.
                                        if (string.IsNullOrEmpty(item.error) && item.idmodule == FirmwareDefines.FirmwareBoardType.BaseBoard.ToString())
                                        { 
                                            Log.Info("Baseboard successfully installed");
                                            if (item.forced)
                                            {
                                                Log.Info("Install was forced, so not scheduling anything new");
                                            }
                                            else
                                            {
                                                Log.Info("Adding firmware to schedule (non-forced) due to successful install of baseboard");
                                                installation_schedule.AddFirmware(_firmwareManager, _moduleStatusManager, false);
                                            }
                                        }

                                        installation_schedule.Save();
                                    }
                                    catch (Exception e)
                                    {
                                        Log.Info("Problem moving to executed", e);
                                    }

                                    // Once an LLEAP package has been installed, later firmware
                                    // steps in this run are postponed as well.
                                    if ((module.package_manifest != null) && (module.idmodule == ModuleStatusManager.Module_LLEAP))
                                    {
                                        Log.Info("Initialize after LLEAP installation");
                                        lleapPackageUpdate = true;
                                    }

                                    _moduleStatusManager.UpdateStatus(item.idmodule, (ModuleStatusModel alterStatus) => { alterStatus.action_in_progress = ""; alterStatus.action_progress_percent = 100; alterStatus.action_executed = true; });
                                }
                                catch (Exception ex2)
                                {
                                    // An exception before the move to executed leaves the step in
                                    // scheduled, so the schedule is not finalised and the step
                                    // remains for a later run.
                                    Log.Error("Error while installing scheduled items: " + ex2.ToString());
                                    _moduleStatusManager.UpdateStatus(item.idmodule, (ModuleStatusModel alterStatus) =>
                                    {
                                        alterStatus.action_in_progress = "";
                                        alterStatus.action_error = ex2.ToString();
                                        alterStatus.action_progress_percent = 100;
                                    });
                                }
                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    // Any error outside the per-step handling marks every step still scheduled
                    // with the same error and 100 percent.
                    Log.Error("Error in installation thread : " + ex.ToString());

                    foreach (var item in installation_schedule?.scheduled ?? new List<SimulatorInstallationStep>())
                    {
                        _moduleStatusManager.UpdateStatus(item.idmodule, (ModuleStatusModel alterStatus) =>
                        {
                            alterStatus.action_in_progress = "";
                            alterStatus.action_error = ex.ToString();
                            alterStatus.action_progress_percent = 100;
                        });
                    }
                }

                
                // Is everything installed
                if(installation_schedule != null)
                {
                    if (installation_schedule.scheduled != null)
                    {
                        // The schedule is finalised only when nothing is left in scheduled.
                        // Postponed firmware steps prevent this until a later run.
                        if (installation_schedule.scheduled.Count == 0)
                        {
                            Log.Info("Installation all done, clean up schedule");

                            // Clean up last schedule
                            installation_schedule.end = DateTime.Now;
                            installation_schedule.Save();
                            if (File.Exists(FolderManager.GetInstallationSchedulePath()))
                            {
                                // The old result file is deleted first because File.Move fails
                                // when the target already exists. The finished schedule then
                                // becomes the new result file.
                                File.Delete(FolderManager.GetInstallationResultPath());
                                File.Move(FolderManager.GetInstallationSchedulePath(), FolderManager.GetInstallationResultPath());

                                _moduleStatusManager.InitializeLastResult();
                            }
                        }
                    }
                }

                if(!forcedCommandlineInstallWithoutReboot)
                {
                    // A reboot is requested when any non-firmware step ran or forceReboot was set.
                    // forceReboot is cleared in the file so the next run does not request a reboot
                    // again, and the status becomes Rebooting.
                    if (!onlyFirmwareInstalled || installation_schedule.forceReboot)
                    {
                        // Reboot and prepare windows update at next boot
                        installation_schedule = InstallationSchedule.Load();
                        if (installation_schedule != null)
                        {
                            if(installation_schedule.forceReboot)
                            {
                                Log.Info("Removing forcereboot from schedule");
                                installation_schedule.forceReboot = false;
                                installation_schedule.Save();
                                lock (_infoPollTimerLock)
                                {
                                    Log.Info("Disable polling timer");
                                    _infoPollTimer.Enabled = false;
                                }
                            }
                        }

                        Log.Info("Installation finished. Restart LLEAPSimulatorUpdateService");
                        RegistryAccess.SetServiceStatus(ServiceStatusEnum.Rebooting);
                    }
                    else
                    {
                        // Firmware-only runs without reboot reinitialise the boards right away,
                        // except on virtual machines.
                        if (!PhysicalAccessManager.IsVirtual())
                        {
                            Log.Info("Final initialization of boards after full installation without reboot");
                            _firmwareManager.Initialize(null, false);
                            _moduleStatusManager.Initialize(_firmwareManager);
                        }
                    }
                }

                // Reenable polling
                lock (_infoPollTimerLock)
                {
                    Log.Info("Re-enable polling timer");
                    // Runs after both the reboot and the no-reboot paths, before the caller is
                    // notified.
                    _infoPollTimer.Enabled = true;
                }

                allDoneCallback(InstallationStatusResult.Success);
            }));
            _thread.Start();

        }

        /// <summary>
        /// Aborts the worker thread if one exists and clears the reference, which allows
        /// ContinueInstallation to start a new one.
        /// </summary>
        public void Abort()
        {
            
            if (_thread != null)
            {
                _thread.Abort();
            }
            _thread = null;
        }

        /// <summary>
        /// Installs one package and reports through module status, not through exceptions: every
        /// failure inside is caught and recorded as "Update failed". The caller learns of failure
        /// only from action_error. Afterwards module status is rebuilt from the firmware manager,
        /// except on the early returns.
        /// </summary>
        private void InstallPackage(InstallationPackageManifest manifest, bool forceInstall)
        {
            try
            {
                Log.Info("Install package for " + manifest.idpackage + " to v" + (!string.IsNullOrEmpty(manifest.version) ? manifest.version : ""));

                RegistryAccess.SetServiceStatus(ServiceStatusEnum.Installing);

                if (manifest.firmware != null)
                {
                    // Bundled firmware manifests are written before the payload runs, so the
                    // firmware steps that follow pick them up.
                    ServiceImplementation.InstallationManager.PayloadWithFirmwareAboutToBeInstalled(manifest.idpackage, manifest);
                }

                try
                {
                    // Unforced installs of a version equal to the current one are skipped and
                    // marked. Any exception from this check, such as an unknown package, is
                    // swallowed and the install proceeds.
                    if (!forceInstall && ModuleStatusManager.IsVersionSame(_moduleStatusManager.GetStatus(manifest.idpackage).version, manifest.version))
                    {
                        Log.Info("Skipped due to already being the same version");
                        _moduleStatusManager.UpdateStatus(manifest.idpackage, (ModuleStatusModel alterStatus) => {
                            alterStatus.action_error = "Skipped: Same version";
                            alterStatus.action_progress_percent = 100;
                        });
                        return;
                    }

                }
                catch
                {
                }
                // Stop SOM services and kill ri_app
                if (manifest != null)
                { 
                    // Only the LLEAP package stops services here. A failure to stop them is logged
                    // and the install continues.
                    if (manifest.idpackage == "LLEAP")
                    {
                        try
                        {
                            SystemServiceStatic.StopSystemServicesAndKillRiAppAndVCA();
                        }
                        catch (Exception exa)
                        {
                            Log.Error(exa, "Error stopping System Services");
                        }
                    }
                }

                if (manifest.payload_format == "nsis")
                {
                    var filePath = FolderManager.GetPayloadFilePath(manifest.idpackage, manifest);

                    var title = manifest.payload_installer_title;
                    if (string.IsNullOrEmpty(title))
                    {
                        // With no title in the manifest, the LLEAP module uses "SimSW" and other
                        // packages use their id.
                        title = manifest.idpackage == ModuleStatusManager.Module_LLEAP ?  "SimSW" : manifest.idpackage;
                    }

                    // A result that is null or has no ';' counts as failure. Fields 0 and 2 of the
                    // ';'-separated result are the upper limit and the current progress.
                    var initString = ControlNSIS.Instance.startInstall(filePath, title, null);
                    if (initString == null || !initString.Contains(";"))
                    {
                        throw new Exception("Installation failed (1)");
                    }
                    var init = initString.Split(';');

                    int highLimit = int.Parse(init[0]);
                    int newValue, value = int.Parse(init[2]);
                     var lastProgressTime = DateTime.Now;

                    while (value < highLimit)
                    {
                        try
                        {
                            Thread.Sleep(100);
                            
                            var s = ControlNSIS.Instance.GetProgressStatus();
                            if (!int.TryParse(s, out newValue))
                            {
                                Log.Info("Unable to parse progress: " + s);
                            }
                            
                            // Progress is polled every 100 ms, and module status is only updated
                            // when the value changes. The five-minute stall timer restarts at each
                            // change.
                            if (newValue != value)
                            {
                                lastProgressTime = DateTime.Now;
                                Log.Info("Progress: " + newValue.ToString());
                                _moduleStatusManager.UpdateStatus(manifest.idpackage, (ModuleStatusModel alterStatus) =>
                                {
                                    // Integer percent. For example, highLimit 200 and newValue 50
                                    // give 100 * 50 / 200 = 25.
                                    alterStatus.action_progress_percent = 100 * newValue / highLimit;
                                    RegistryAccess.SetServiceStatus(ServiceStatusEnum.Installing);
                                });
                            }
                            else if(DateTime.Now - lastProgressTime > new TimeSpan(0,0,5,0))
                            {
                                // No progress in 5 minutes, consider the installer to be stuck and terminate it
                                
                                Log.Info("Stuck in progress for five minutes, aborting");
                                // A stalled installer is killed by process name: the payload file
                                // name with ".exe" removed. The module is marked failed, and the
                                // return skips the close, patch and status refresh steps below.
                                foreach (var process in Process.GetProcessesByName(Path.GetFileName(FolderManager.GetPayloadFilePath(manifest.idpackage, manifest)).Replace(".exe","")))
                                {
                                    process.Kill();
                                }
                                _moduleStatusManager.UpdateStatus(manifest.idpackage, (ModuleStatusModel alterStatus) =>
                                {
                                    alterStatus.action_error = "Update failed";
                                    alterStatus.action_progress_percent = 100;
                                });
                                return;
                            }
                            value = newValue;
                        }
                        catch(Exception e)
                        {
                            Log.Error(e, "Error reading progress");
                        }
                        // The loop also ends as soon as no process named after the payload file
                        // (without extension) is running, even if progress never reached the
                        // limit.
                        if (Process.GetProcessesByName(Path.GetFileNameWithoutExtension(FolderManager.GetPayloadFilePath(manifest.idpackage, manifest))).Length <=0)
                        {
                            Log.Info("No longer running");
                            break;
                        }
                    }

                    // Up to 30 attempts, one second apart, to close the NSIS window. After the
                    // last attempt the install continues either way.
                    for (int i = 0; i < 30; ++i)
                    {
                        Log.Info("Trying to close NSIS");
                        if (!ControlNSIS.Instance.CloseNSIS())
                        {
                            Thread.Sleep(1000);
                        }
                        else
                        {
                            Log.Info("NSIS closed");
                            break;
                        }
                    }
                }
                else if (manifest.payload_format == "msi")
                {
                    var filePath = FolderManager.GetPayloadFilePath(manifest.idpackage, manifest);

                    if (!File.Exists(filePath))
                        throw new FileNotFoundException("Unable to find payload file: " + filePath);

                    // /q runs quietly, /norestart suppresses reboots, /i installs the package and
                    // /L writes a log named after the package id into the log folder.
                    var msiArguments = $"/q /norestart /i \"{filePath}\" /L \"{Path.Combine(FolderManager.GetLogFolder(), manifest.idpackage + ".log")}\"";
                    Log.Info("Triggering msi installer using: msiexec.exe " + msiArguments);

                    var processStartInfo = new ProcessStartInfo("msiexec.exe", msiArguments)
                    {
                        UseShellExecute = false,
                    };

                    try
                    {
                        using (var msiexecProcess = System.Diagnostics.Process.Start(processStartInfo))
                        {
                            if (msiexecProcess == null)
                            {
                                throw new InvalidOperationException("Failed to start process.");
                            }

                            // Define the cancellation time (e.g., 300 seconds)
                            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(300)))
                            {
                                // The token is cancelled after 300 seconds. WaitOne wakes on
                                // cancellation as well as after each one-second wait, so a timeout
                                // is noticed promptly.
                                var token = cts.Token;

                                // Wait for the background process to exit or for the cancellation token to be triggered
                                while (!token.IsCancellationRequested)
                                {
                                    // Check if the process has exited
                                    if (msiexecProcess.HasExited) break;

                                    Log.Info("Still Installing");
                                    token.WaitHandle.WaitOne(1000);
                                }

                                // On timeout msiexec is killed and a TimeoutException is thrown.
                                // It is rethrown after logging and recorded as "Update failed" by
                                // the outer catch.
                                if (token.IsCancellationRequested)
                                {
                                    Log.Info("Timeout for installer. Killing the process.");
                                    msiexecProcess.Kill();
                                    throw new TimeoutException("Timeout for installer");
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Installation failed: " + ex.Message);
                        throw;
                    }

                    Log.Info("No Longer running");
                 
                }
                else if (manifest.payload_format == "exe")
                {
                    var filePath = FolderManager.GetPayloadFilePath(manifest.idpackage, manifest);

                    if (!File.Exists(filePath))
                        throw new FileNotFoundException("Unable to find payload file: " + filePath);

                    // Same progress scheme as NSIS but without a stall timeout. A non-numeric
                    // progress string makes int.Parse throw, which ends the install in the outer
                    // catch.
                    var installstring = ControlDotNetInstaller.Instance.startInstall(FolderManager.GetPayloadFilePath(manifest.idpackage, manifest));
                    if (installstring == null)
                    {
                        throw new Exception("Installation failed (2)");
                    }
                    var init = installstring.Split(';');

                    int highLimit = int.Parse(init[0]);
                    int value = int.Parse(init[2]);

                    while (value < highLimit)
                    {
                        Thread.Sleep(100);

                        int newValue = int.Parse(ControlDotNetInstaller.Instance.GetProgressStatus());
                        if (newValue != value)
                        {
                                _moduleStatusManager.UpdateStatus(manifest.idpackage, (ModuleStatusModel alterStatus) =>
                                {
                                    alterStatus.action_progress_percent = 100 * newValue / highLimit;
                                    RegistryAccess.SetServiceStatus(ServiceStatusEnum.Installing);
                                });
                        }
                        value = newValue;
                        if (Process.GetProcessesByName(Path.GetFileNameWithoutExtension(FolderManager.GetPayloadFilePath(manifest.idpackage, manifest))).Length <= 0)
                        {
                            Log.Info("No longer running");
                            break;
                        }
                    }
                }
                else
                {
                    // Any other payload_format fails the package through the outer catch.
                    throw new NotSupportedException("Format " + manifest.payload_format + " not implemented");
                }

                if (manifest.patchinfo != null)
                {
                      // Delete existing copies of this patch
                      var thirdpartyfolder = FolderManager.GetThirdPartyApplicationManifestFolder();
                      XmlSerializer serializerPatch = new XmlSerializer(typeof(PatchProductInfo));

                      // Existing patch XML files with the same PatchName are deleted. Files that
                      // cannot be read or parsed are left in place without logging.
                      foreach (var filename in Directory.GetFiles(thirdpartyfolder, "*.xml"))
                      {
                          try
                          {
                              var existingxmlcontent = File.ReadAllText(filename);
                              var parsedxml = (PatchProductInfo)serializerPatch.Deserialize(new MemoryStream(Encoding.UTF8.GetBytes(existingxmlcontent)));
                              if (parsedxml.PatchName.Equals(manifest.patchinfo.PatchName))
                              {
                                  File.Delete(filename);
                              }
                          }
                          catch
                          {

                          }
                      }

                      // Write new patch
                      Log.Info("Copying third party XML into place");
                      var target = Path.Combine(thirdpartyfolder, manifest.patchinfo.PatchName + ".xml");

                      var stream = new MemoryStream();
                      serializerPatch.Serialize(stream, manifest.patchinfo);
                      // Only the written part of the MemoryStream buffer is used, since GetBuffer
                      // can return unused bytes beyond Length.
                      File.WriteAllText(target, System.Text.Encoding.UTF8.GetString(stream.GetBuffer(), 0, (int)stream.Length));
                }
                
                // Any package id containing "lleap" (case-insensitive) removes the LLEAP module
                // manifest file.
                if(manifest.idpackage.ToLower().Contains("lleap"))
                {
                    RemoveLleapManifest();
                }
                
                Log.Info("Installation complete");

            }
            catch (Exception e)
            {
                // Failures are recorded but not rethrown. Module status is then rebuilt below,
                // just as after a successful install.
                Log.Error(e, "Error installing package (3)");
                _moduleStatusManager.UpdateStatus(manifest.idpackage, (ModuleStatusModel alterStatus) => { alterStatus.action_error = "Update failed"; alterStatus.action_progress_percent = 100; });
            }

            // NOw, update status so we can see result of just the installation
            _moduleStatusManager.Initialize(_firmwareManager);
        }

        /// <summary>
        /// Deletes the manifest file stored for the LLEAP module.
        /// </summary>
        private void RemoveLleapManifest()
        {
            Log.Info("Removing LLEAP manifest");
            File.Delete(FolderManager.GetManifestFilePath(ModuleStatusManager.Module_LLEAP));
        }

        private void InstallFirmware(FirmwareManifest manifest, bool forcedInstall)
        {
            Log.Info("Install firmware for " + manifest.identifier + " to v" + (!string.IsNullOrEmpty(manifest.version) ? manifest.version : ""));

            var firmwarePayloadPath = FolderManager.GetFirmwarePayloadPath(manifest.identifier, manifest);
            // Captured by the progress callback so that module status and service status are
            // written only when the reported value changes.
            var lastValue = -1;

            RegistryAccess.SetServiceStatus(ServiceStatusEnum.Installing);

            // Send the "install firmware" to backplane, with this path, etc.
            _firmwareManager.Install(_moduleStatusManager, manifest.identifier, firmwarePayloadPath, manifest, (int newValue) =>
            {
                if (newValue != lastValue)
                {
                    _moduleStatusManager.UpdateStatus(manifest.identifier, (ModuleStatusModel alterStatus) => {
                        alterStatus.action_progress_percent = newValue;
                        RegistryAccess.SetServiceStatus(ServiceStatusEnum.Installing);
                    });
                    lastValue = newValue;
                }
            }, forcedInstall);

            // Exceptions from Install are not caught here. They reach the firmware branch in
            // ContinueInstallation, which records them on the step.
            _moduleStatusManager.Initialize(_firmwareManager);
        }

        public void PayloadWithFirmwareAboutToBeInstalled(string idpackage, InstallationPackageManifest manifest)
        {
            // If the payload has a firmware manifest, then this payload is possibly a bundle of payload + firmwares (likely from vca backplane)
            // Such a bundle, will include firmwares, and those firmwares will be given another manifest and foldername other than manifest file.
            // This folder name is predefined, and is just the name of the firmware (like:hostsupervisor)
            // So, here we clear and write teh corect manifest file
            // By doing so, as a result of this install, when firmware installation steps through, it will
            // pick up the newly created manifest, and execute the firmware upgrade
            if (manifest.firmware != null)
            {
                foreach (var firmware in manifest.firmware)
                {
                    // Only firmware that the module status manager allows to be altered gets a new
                    // manifest. If a manifest already exists, its download area is cleared first.
                    if (_moduleStatusManager.MayAlterModule(firmware.identifier))
                    {
                        var manifestPath = FolderManager.GetFirmwareManifestFilePath(firmware.identifier);
                        if (File.Exists(manifestPath))
                        {
                            FolderManager.ClearModuleDownloadArea(firmware.identifier);
                        }

                        firmware.Save(manifestPath);
                    }
                }
            }
        }

        public static void WriteWindowsUpdateFile()
        {
            // Overwrites winupdate.txt in the download area with the current local time in a
            // sortable format.
            File.WriteAllText(System.IO.Path.Combine(FolderManager.GetDownloadArea(), "winupdate.txt"), DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"));
        }

        /// <summary>
        /// Refreshes the default web proxy from the current user's Internet Settings, then counts
        /// as connected if a stream to the check URL can be opened. Any failure returns false.
        /// </summary>
        private bool IsConnectedToInternet()
        {
            try
            {
                // Sometimes, the proxy gets reset after a reboot. Instead of working on fixing the essence of the proxy issue
                // We manually set proxy every time this is called. This only happens before update is manually triggered, and
                // should not skew results badly. The proxy can also be explicitly set per service via DefaultWebProxy.
                try
                {
                    Log.Info("Manually updating web proxy");
                    var reg = RegistryAccessor.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings", false);
                    if (reg != null)
                    {
                        var proxyEnable = reg.GetValue("ProxyEnable", null);
                        // The proxy is set only when ProxyEnable is "1" and a server value exists.
                        // With ProxyEnable missing or any other value, the default proxy is
                        // removed.
                        if (proxyEnable != null && proxyEnable.ToString() == "1")
                        {
                            // Proxy is enabled, lets collect server
                            var server = reg.GetValue("ProxyServer", null);
                            if (server != null)
                            {
                                Log.Info("Setting proxy to " + server.ToString());
                                WebRequest.DefaultWebProxy = new WebProxy(server.ToString());
                            }
                        }
                        else
                        {
                            Log.Info("Removing proxy");
                            WebRequest.DefaultWebProxy = null;
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Error("Error refreshing proxy", e);
                }

                // The InternetCheckUrl app setting overrides the fallback URL. Opening the
                // response is enough, and no content is read.
                using (var client = new WebClient())
                using (client.OpenRead(System.Configuration.ConfigurationManager.AppSettings.Get("InternetCheckUrl") ?? "https://download.microsoft.com"))
                {
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
