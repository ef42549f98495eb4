/*
 * Runs the update server as an automatically started Windows service. OnStart waits until a
 * required network address is present, adjusts TLS settings and re-imports a certificate in the
 * background. It then handles first-install and .NET marker files and initialises the firmware,
 * module-status and installation managers in that order. Next it opens a self-hosted Web API with
 * fixed and automatic routes and announces its port over mDNS. It can then stop early (a pending
 * .NET install, or missing boards with a reachable adapter) or resume a pending installation and
 * go idle. The three managers are static and shared through static properties; OnStop and
 * OnShutdown tear down the server, firmware link and installation in the same order and record the
 * Stopped status.
 */
using LLEAPSimulatorUpdateService.Firmware;
using LLEAPSimulatorUpdateService.Framework;
using LLEAPSimulatorUpdateService.UpdateService;
using Lleap.Common.Abstractions;
using Lleap.Simulator.Update.Common;
using Lleap.Simulator.Update.Library;
using MDNSServices;
using Microsoft.Win32;
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.SelfHost;

namespace LLEAPSimulatorUpdateService
{
    /// <summary>
    /// Registers the service to start automatically after the WMI ("winmgmt") and TCP/IP services,
    /// which CheckMandatoryNetworkAsync relies on for its WMI adapter query.
    /// </summary>
    [WindowsService("LLEAPSimulatorUpdateService",
        DisplayName = "LLEAPSimulatorUpdateService",
        Description = "LLEAP Simulator Update Service",
        EventLogSource = "LLEAPSimulatorUpdateService",
        ServiceDependsOn = new string[] { "winmgmt", "Tcpip" },
        StartMode = System.ServiceProcess.ServiceStartMode.Automatic)]
    public class ServiceImplementation : IWindowsService
    {
        // Static accessors give code outside this instance the one shared manager of each kind;
        // the instances are created at type initialisation, not per service instance.
        public static InstallationManager InstallationManager
        {
            get { return _installationManager; }
        }
        public static ModuleStatusManager ModuleStatusManager
        {
            get { return _moduleStatusManager;  }
        }
        public static Firmware.FirmwareManager FirmwareManager
        {
            get { return _firmwareManager;  }
        }

        // Captured once in the constructor and used by OnStart's first-install and board checks,
        // while InitializeFirmwares and CheckMandatoryNetworkAsync ask PhysicalAccessManager again
        // themselves.
        private readonly bool            isVirtual = false;
        // Stays null until OnStart opens the server, and is reset to null after disposal so a
        // later stop or shutdown skips it.
        private HttpSelfHostServer       _server = null;
        private MDNSPublisher            _bonjour = null;
        // These are created eagerly but only become usable after OnStart calls Initialize on them,
        // firmware first, because the other two are handed the firmware manager.
        private static InstallationManager   _installationManager = new InstallationManager();
        private static ModuleStatusManager   _moduleStatusManager = new ModuleStatusManager();
        private static Firmware.FirmwareManager _firmwareManager = new Firmware.FirmwareManager();
        // Used only inside the installation-continuation callback to report startup times.
        private IoTDataCollector _iotCollector = new IoTDataCollector();

        public ServiceImplementation()
        {
            isVirtual = PhysicalAccessManager.IsVirtual();
        }

        // Releases only the mDNS publisher; the HTTP server, firmware link and installation work
        // are released in OnStop or OnShutdown.
        public void Dispose()
        {
            if (_bonjour != null)
            {
                _bonjour.Dispose();
                _bonjour = null;
            }
        }

        public void OnStart(string[] args)
        {
            // Blocks startup synchronously until the required address is found, up to 50 tries 10
            // s apart (about 500 s); if it throws, the AggregateException leaves OnStart before
            // anything else runs.
            CheckMandatoryNetworkAsync().Wait();

            //Attempt to revert back to allowing all TLS versions
            bool tlsSystemDefaultEnabled = false;
            //Trying to match the keys:
            //Key: HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\SecurityProviders\SCHANNEL\Protocols\TLS 1.2\Server\Enabled
            //Value: 0xFFFFFFFF(4294967295)
            //Key: HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\SecurityProviders\SCHANNEL\ProtocolsTLS 1.2\Client\Enabled
            //Value: 0xFFFFFFFF(4294967295)
            // The following are set by default because we detect that Windows > 10 is being used
            //Key: HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\SecurityProviders\SCHANNEL\Protocols\TLS 1.1\Server\Enabled
            //Value: 0xFFFFFFFF(4294967295)
            //Key: HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\SecurityProviders\SCHANNEL\Protocols\TLS 1.1\Client\Enabled
            //Value: 0xFFFFFFFF(4294967295)
            //Key: HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\SecurityProviders\SCHANNEL\Protocols\TLS 1.0\Server\Enabled
            //Value: 0xFFFFFFFF(4294967295)
            //Key: HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\SecurityProviders\SCHANNEL\Protocols\TLS 1.0\Client\Enabled
            //Value: 0xffffffff(4294967295)

            IRegistryKey registry_SCHANNEL_Protocols_TLS12_Clients = RegistryAccessor.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SecurityProviders\SCHANNEL\Protocols\TLS 1.2\Client", false);
            //Boolean value indicating if Client side TLS 1.2 system default is enabled.
            if (registry_SCHANNEL_Protocols_TLS12_Clients != null)
            {
                // The value is compared as text, so only a value whose string form is exactly "1"
                // sets the flag; a missing value falls back to "0" and leaves it false.
                tlsSystemDefaultEnabled = registry_SCHANNEL_Protocols_TLS12_Clients.GetValue("Enabled", "0").ToString().Equals("1");
            }

            //if Windows10 or above or (lower than windows 10), but in advance mode where TLS 1.2 system default is enabled
            if ((Environment.OSVersion.Version.Major >= 10) || tlsSystemDefaultEnabled)
            {
                //Enable All TLS (SSL3 is disabled by default). (0xC0 | 0x300 | 0xC00) is the value of Tls (SSL3.1) | Tls11 (TSL 1.1) | Tls12 (TSL1.2) 
                Log.Info("Enabling TLS 1.2");
                // This setting is process-wide and applies to later outgoing connections made
                // through ServicePointManager; it is set only on major version 10 or higher, or
                // when the flag above is true.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            }

            //Reapply the self signed certificate (since the LLEAPSUS may have install a dotnet runtime newer than 8.0, overwriting the self-signed certificate)
            Task.Factory.StartNew(() => 
            {
                // Runs on a pool task that is not awaited, so OnStart carries on while certutil
                // works; any exception is logged here and never reaches the service start.
                try
                {
                    // A fixed path under the 32-bit Program Files folder; when the file is absent
                    // only a log line is written.
                    string pfxFilenamePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                                                    "Zalrevel Medical", "SimSW Server", "LLEAPSimulatorUpdateService", "https.pfx");
                    if (File.Exists(pfxFilenamePath))
                    {
                        Log.Info("Re-applying self signed cert: " + pfxFilenamePath);
                        using Process importPfx = new Process
                        {
                            StartInfo = new ProcessStartInfo
                            {
                                FileName = "cmd.exe",
                                Arguments = "/C certutil -f -p MYPASS -importpfx \"" + pfxFilenamePath + "\"",
                                UseShellExecute = false,
                                RedirectStandardOutput = true,
                                CreateNoWindow = true
                            }
                        };
                        // Standard output is drained line by line before WaitForExit, so the child
                        // cannot stall on a full output pipe; lines are joined without separators.
                        importPfx.Start();
                        string cmdOutput = "";
                        while(!importPfx.StandardOutput.EndOfStream)
                        {
                            cmdOutput += importPfx.StandardOutput.ReadLine();
                        }
                        importPfx.WaitForExit();
                        // A non-zero exit code only logs the captured output; the "done" line
                        // below is logged either way.
                        if (importPfx.ExitCode != 0)
                        {
                            Log.Info("Error:  " + cmdOutput);
                        }
                        Log.Info("Re-applying self signed cert done: " + pfxFilenamePath);
                    }
                    else
                    {
                        Log.Info("Unable to find installed self-signed certificate");
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Error setting certificate");
                }
            });

            try
            {
                // These are the process arguments, not the service start parameters in args that
                // are scanned later for "-ip:"; "-install" ends the whole process at once with
                // exit code 0.
                foreach(string arg in Environment.GetCommandLineArgs())
                {
                    if (arg == "-install")
                    {
                        //Restarted to apply reg keys (Windows 7 only)
                        Log.Info("Exiting after install has been performed");
                        Environment.Exit(0);
                    }
                }

                Log.Info("Starting LLEAPSimulatorUpdateService");
                Log.Info("Download folder is " + FolderManager.GetDownloadArea());

                Log.Info("Check if MDT has left .Net installer evidence");
                // The same marker file name is looked up in the machine-wide common data folder
                // and in the service account's own application data folder.
                string mdtEvidenceFile_dotNet48 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Zalrevel Medical", "ApplicationUpdates", "DotNet Setup 4.8.0.xml");
                string leapsusEvidenceFile_dotNet48 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Zalrevel Medical", "ApplicationUpdates", "DotNet Setup 4.8.0.xml");

                // Copying happens only when the common copy exists and the account copy does not,
                // which also keeps File.Copy from failing on an existing target; CreateDirectory
                // first makes sure the target folder exists.
                if (File.Exists(mdtEvidenceFile_dotNet48) && (!File.Exists(leapsusEvidenceFile_dotNet48)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(leapsusEvidenceFile_dotNet48));
                    Log.Info("Copying MDT .Net installer to user location");
                    File.Copy(mdtEvidenceFile_dotNet48, leapsusEvidenceFile_dotNet48);
                }
                try
                {
                    Log.Info("Remove .net 4.8 file if we are missing .net 4.8");
                    // Reads the Release registry value as text and parses it; a missing value
                    // gives "0", so it counts as below the requirement and the marker is removed.
                    // A parse or registry failure is only logged by the catch below.
                    int currentdotNetInstallToCheckAgainst = int.Parse(RegistryAccessor.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "Release", "0").ToString());
                    int requiredNetVersion = 528040;

                    Log.Info(String.Format("Installed version of .net is: {0} (required is {1}", currentdotNetInstallToCheckAgainst, requiredNetVersion));
                    if (currentdotNetInstallToCheckAgainst < requiredNetVersion)
                    {
                        Log.Info("Removing local .net 4.8 marker");
                        // File.Delete does not throw when the marker is already absent, so this is
                        // fine even when no copy was made above.
                        File.Delete(leapsusEvidenceFile_dotNet48);
                    }
                }
                catch(Exception e)
                {
                    Log.Info(String.Format("Error checking .net version: {0}", e));
                }


                // First-install runs only on physical hardware, when the "first-install.done"
                // marker is missing from the download area and DiskManager reports running on the
                // SOM.
                if (!isVirtual)
                {
                    // Perform first-install if file is missing
                    if (!File.Exists(Path.Combine(FolderManager.GetDownloadArea(), "first-install.done")) && DiskManager.IsRunningOnSOM)
                    {
                        Log.Info("Unable to find 'first-install.done' file");

                        Log.Info("Trying to connect to baseboard to check that it's available");
                        // A test connection on the main port decides whether first-install is
                        // attempted; on failure the status is set to Error and startup continues
                        // with manager initialisation, leaving first-install for a later start.
                        if (BaseboardClient.Instance.MakeConnection(IPAddress.Parse(ConfigurationManager.AppSettings.Get("BaseBoardIP")),
                                                                    int.Parse(ConfigurationManager.AppSettings.Get("BaseBoardMainPort"))))
                        {
                            BaseboardClient.Instance.Disconnect();

                            //Wait until we can connect on service port
                            Log.Info("Got connection to main port. Now wait until we get connection on service port");
                            // Up to 20 tries 5 s apart (at most about 100 s); a false result and
                            // an exception both lead to the sleep, and success breaks out without
                            // sleeping. First-install proceeds after the loop either way.
                            for (int i = 0; i < 20; i++)
                            {
                                try
                                {
                                    if (BaseboardClient.Instance.MakeConnection(IPAddress.Parse(ConfigurationManager.AppSettings.Get("BaseBoardIP")),
                                                                    int.Parse(ConfigurationManager.AppSettings.Get("BaseBoardServicePort"))))
                                    {
                                        Log.Info("Got connection on service port");
                                        break;
                                    }
                                }
                                catch
                                {
                                    Log.Info("Unable to connect baseboard on service port");
                                }
                                Thread.Sleep(5000);
                            }

                            //Reset Windows Update
                            InstallationManager.WriteWindowsUpdateFile();

                            Log.Info("Try to perform firstinstall");
                            // Starts the entry assembly's own executable again with
                            // "-firstinstall" and blocks until that child process exits.
                            Process.Start(Assembly.GetEntryAssembly().Location, "-firstinstall").WaitForExit();
                        }
                        else
                        {
                            Log.Info("Failed to connect to baseboard so don't call first-install");

                            RegistryAccess.SetServiceStatus(ServiceStatusEnum.Error);
                            Log.Info("Exit service and wait until next start to try again");
                        }
                    }
                }
                else
                {
                    Log.Info("We run in a virtual environment, skipping firstinstall related procedures");
                }
            }
            catch (Exception ex)
            {
                // Any failure in the first-install and marker steps is logged, and startup still
                // continues with manager initialisation.
                Log.Error(ex, "Error in first install related procedures");
            }

            Log.Info("Initializing managers");

            // Default firmware address to null. It will try to use IP taken from file if no override address is set.
            string overrideFW_IP = null;

            // Get overrideFW from startup-up parameters
            foreach (string s in args)
            {
                if (s.StartsWith("-ip:"))
                {
                    overrideFW_IP = s.Substring("-ip:".Length);
                }
            }

            // The same configuration value is read here for logging and again for the sleep;
            // without the key both use 3000 ms.
            Log.Info("Startup baseboard waiting: " + Firmware.FirmwareManager.GetConfigInt("pre_initialize_wait", 3000) + " ms");

            // TEMPORARY HACK: Wait before initializing firmwares. Sometimes we connect to the baseboard before it's ready.
            Thread.Sleep(Firmware.FirmwareManager.GetConfigInt("pre_initialize_wait", 3000));

            // Initialize firmware services and
            InitializeFirmwares(overrideFW_IP);
            // Order matters: the firmware manager is initialised first, the module status manager
            // takes it, and the installation manager takes both.
            _moduleStatusManager.Initialize(_firmwareManager);
            _installationManager.Initialize(_firmwareManager, _moduleStatusManager);

            // Returns at once; addresses are logged from a background task.
            LogIP();


            Log.Info("Initialize endpoints");

            // Setup routes.
            HttpSelfHostSecureConfiguration config = new HttpSelfHostSecureConfiguration(ConfigurationManager.AppSettings["endpoint"]);
            // 200 * 1024 * 1000 = 204,800,000 bytes is the largest request body the host accepts,
            // which bounds upload sizes.
            config.MaxReceivedMessageSize = 200 * 1024 * 1000;

            Log.Info("Add routes");
            Log.Info("Home");
            // The empty template maps the site root to the Home controller's Index action.
            config.Routes.MapHttpRoute("api/home", "", new { controller = "Home", action = "Index", id = RouteParameter.Optional });
            Log.Info("api/status");
            config.Routes.MapHttpRoute("StatusGet", "api/status", new { controller = "Status", action = "Get" });
            config.Routes.MapHttpRoute("StatusGetModuleCallback", "api/status/module/{idmodule}", new { controller = "Status", action = "GetModuleStatus" });
            config.Routes.MapHttpRoute("StatusGetLastInstall", "api/status/lastinstall", new { controller = "Status", action = "GetLastInstall" });
            config.Routes.MapHttpRoute("StatusGetSchedule", "api/status/schedule", new { controller = "Status", action = "GetSchedule" });
            config.Routes.MapHttpRoute("StatusGetLog", "api/status/log", new { controller = "Status", action = "GetLog" });
            config.Routes.MapHttpRoute("StatusGetInternetConnectivity", "api/status/internet", new { controller = "Status", action = "GetInternetConnectivity" });
            config.Routes.MapHttpRoute("StatusPostCheckWinUpdates", "api/status/checkwinupdates", new { controller = "Status", action = "PostCheckWinUpdates" });
            config.Routes.MapHttpRoute("StatusPostRescanModules", "api/status/rescan", new { controller = "Status", action = "PostRescanModules" });
            config.Routes.MapHttpRoute("StatusGetServerTime", "api/status/getservertime", new { controller = "Status", action = "GetServerTime" });
            Log.Info("api/install");
            config.Routes.MapHttpRoute("InstallStart", "api/install/start", new { controller = "Install", action = "StartInstall" });
            config.Routes.MapHttpRoute("InstallStartModule", "api/install/start/{idmodules}", new { controller = "Install", action = "StartInstallModule" });
            config.Routes.MapHttpRoute("InstallStartWindowsUpdate", "api/install/windowsupdate", new { controller = "Install", action = "StartWindowsUpdate" });
            config.Routes.MapHttpRoute("EnableServiceModeUpdates", "api/install/enableservicemodeupdates", new { controller = "Install", action = "EnableServiceModeUpdates" });
            config.Routes.MapHttpRoute("InstallClearSchedule", "api/install/clearschedule", new { controller = "Install", action = "ClearSchedule" });
            Log.Info("api/upload");
            config.Routes.MapHttpRoute("UploadDeleteCallback", "api/upload/{idpackage}/delete", new { controller = "Upload", action = "Delete" });
            config.Routes.MapHttpRoute("UploadManifestCallback", "api/upload/{idpackage}/manifest", new { controller = "Upload", action = "UploadManifest" });
            config.Routes.MapHttpRoute("UploadPayloadCallback", "api/upload/{idpackage}/payload", new { controller = "Upload", action = "UploadPayload" });
            Log.Info("api/windows-update");
            config.Routes.MapHttpRoute("GetAutomaticWindowsUpdateStatus", "api/windows-update/status", new { controller = "WindowsUpdate", action = "GetAutomaticWindowsUpdateStatus" });
            config.Routes.MapHttpRoute("SetAutomaticWindowsUpdate", "api/windows-update/update/{auOptions}", new { controller = "WindowsUpdate", action = "SetAutomaticWindowsUpdate" });
            Log.Info("api/service-user");
            config.Routes.MapHttpRoute("IsExists", "api/service-user/exists", new { controller = "ServiceUser", action = "IsExists" });
            config.Routes.MapHttpRoute("Create", "api/service-user/create", new { controller = "ServiceUser", action = "Create" });
            config.Routes.MapHttpRoute("ChangePassword", "api/service-user/change-password", new { controller = "ServiceUser", action = "ChangePassword" });
            config.Routes.MapHttpRoute("GetStatus", "api/service-user/status", new { controller = "ServiceUser", action = "GetStatus" });
            config.Routes.MapHttpRoute("SetStatus", "api/service-user/status/{status}", new { controller = "ServiceUser", action = "SetStatus" });
            config.Routes.MapHttpRoute("SetRemoteAccess", "api/service-user/setremoteaccess", new { controller = "ServiceUser", action = "SetRemoteAccess" });
            Log.Info("Automatic mapping: api/{controller}/{action}");
            // Registered last because Web API matches routes in registration order, so each fixed
            // template above takes precedence over this catch-all.
            config.Routes.MapHttpRoute("AutoMappingEndpoints", "api/{controller}/{action}");

            Log.Info("Setting formatter");
            // Adding text/html lets the JSON formatter answer requests that accept only text/html,
            // such as a browser, with JSON.
            config.Formatters.JsonFormatter.SupportedMediaTypes.Add(new MediaTypeHeaderValue("text/html"));
            if (_server == null)
            {
                Log.Info("Starting server...");

                // Start server 
                _server = new HttpSelfHostServer(config);
                // The loop has no end condition: it leaves by break on success or by an exception.
                // The filter allows two retries, so a failure on attempt 3, or any other error,
                // propagates out of OnStart.
                for (int attempt = 1; ; attempt++)
                {
                    try
                    {
                        _server.OpenAsync().Wait();
                        break;
                    }
                    catch (AggregateException e) when (attempt < 3 && e.InnerException is NullReferenceException)
                    {
                        // Mono's self-host can lose the result of its first accept while it opens: close it and open it anew
                        Log.Info(String.Format("Server did not start ({0}), try again", e.InnerException.Message));
                        // The failed server is closed before a fresh one is built from the same
                        // configuration.
                        _server.CloseAsync().Wait();
                        _server = new HttpSelfHostServer(config);
                    }
                }

                Log.Info(String.Format("Server started at {0}", config.BaseAddress));
            }

            Log.Info("Setting up bonjour");
            if (_bonjour == null)
            {
                // The publisher is created once; UpdateBonjourRecords then adds the service record
                // and the listening port.
                _bonjour = new MDNSPublisher(mZalrevelDNSTypes.LLEAP);
                UpdateBonjourRecords();
            }

            // If there is an intstallation of DOTNET in progress, don't change any state - just wait for restart
            string download_dotnet_work_folder = FolderManager.GetDotNetUpdateArea();

            // Any XML file in the .NET update area means an install is pending; returning here
            // skips the board checks, continuation and time sync, and leaves the stored status
            // unchanged.
            if (Directory.Exists(download_dotnet_work_folder) && Directory.GetFiles(download_dotnet_work_folder, "*.xml").Length > 0)
            {
                Log.Info("DotNet installation in progress, no change in state, just wait for reboot");
                // Exit and wait for reboot
                return;
            }
            else
            {
                Log.Info("No DotNet installation in progess");
            }


            // Board checks are done only on physical hardware and only when the firmware manager
            // did not skip its version check.
            if (!_firmwareManager.SkippedVersionCheck && !isVirtual)
            {
                bool isNoBaseBoardDetected = false;
                bool isNodeBoardDetected = false;
                bool isTransitionPackage = false;
                foreach (FirmwareBoard fw in _firmwareManager.FirmwareBoards)
                {
                    // Boards of type BaseBoardFFS take no part in either detection flag.
                    if (fw.id == FirmwareDefines.FirmwareBoardType.BaseBoardFFS)
                        continue;

                    if (fw.id == FirmwareDefines.FirmwareBoardType.BaseBoard)
                    {
                        // The baseboard counts as missing when both its boot and software versions
                        // are empty. A parsable software version with major 3 or more marks a
                        // transition package; for example "3.1.0" gives true, while "2.9" or an
                        // unparsable text gives false.
                        isNoBaseBoardDetected = string.IsNullOrEmpty(fw.boot_version) && string.IsNullOrEmpty(fw.software_version);

                        System.Version swVersion = null;
                        if (System.Version.TryParse(fw.software_version, out swVersion))
                            isTransitionPackage = swVersion.Major >= 3;
                    }
                    else
                    {
                        // Any other board reporting either version sets the flag, and |= keeps it
                        // true once set.
                        isNodeBoardDetected |= !string.IsNullOrEmpty(fw.boot_version) || !string.IsNullOrEmpty(fw.software_version);
                    }
                }

                // For example, a baseboard at "3.0.0" with every node board empty triggers this
                // branch, as does a baseboard with no versions at all.
                if( isNoBaseBoardDetected || (isTransitionPackage && !isNodeBoardDetected) )
                {
                    Log.Info("No baseboard detected, or no node board detected");
                    // Stays false if the outer enumeration throws, so that case takes the
                    // "communication problems" path below.
                    bool noBaseboardAdapter = false;

                    try
                    {
                        bool baseboardAdapterFound = false;

                        foreach(NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces() )
                        {

                            // An exception on one interface is logged and only that interface is
                            // skipped.
                            try
                            {
                                if (ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 || ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                                {
                                    foreach (UnicastIPAddressInformation ip in ni.GetIPProperties().UnicastAddresses)
                                    {
                                        // Only IPv4 addresses on Wi-Fi or Ethernet adapters are
                                        // compared with the firmware manager's m_IPAddress.
                                        if (ip.Address.AddressFamily == AddressFamily.InterNetwork && ip.Address.Equals(_firmwareManager.m_IPAddress))
                                        {
                                            baseboardAdapterFound = true;
                                            break;
                                        }
                                    }
                                }
                            }
                            catch ( Exception ex)
                            {
                                Log.Error(ex, "Error iterating network interfaces (inside)");
                            }

                        };

                        noBaseboardAdapter = !baseboardAdapterFound;
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "Error iterating network interfaces (outside)");
                    }

                    // When the adapter for the board address exists, the boards are reachable but
                    // silent: each module is marked as skipped, the service goes idle, and OnStart
                    // returns without continuing installs or syncing time. Without that adapter,
                    // startup falls through to the continuation below.
                    if ( !noBaseboardAdapter )
                    {
                        foreach (FirmwareBoard fw in _firmwareManager.FirmwareBoards)
                        {
                            // Status entries are keyed by the board type's enum name.
                            _moduleStatusManager.UpdateStatus(fw.id.ToString(), delegate (ModuleStatusModel o)
                            {
                                o.action_error = "Skipped: Communication problems";
                            });
                        }

                        SetIdle();

                        // exit - don't update baseboard
                        return;
                    }
                    else
                    {
                        Log.Info("Running on virtual machine (no baseboard network adapter available)");
                    }
                }
            }
            try
            {
                Log.Info("Check if we should continue any installation");
                // The callback re-reads the stored service status; unless it is Installing or
                // DotNetFrameWorkInstall, it collects startup times, goes idle and runs a Windows
                // update check, otherwise it only logs and waits for a restart.
                InstallationManager.ContinueInstallation(delegate (InstallationManager.InstallationStatusResult res)
                {
                    ServiceStatusEnum serviceStatus = RegistryAccess.GetServiceStatus();
                    if (serviceStatus != ServiceStatusEnum.Installing &&
                        serviceStatus != ServiceStatusEnum.DotNetFrameWorkInstall)
                    {
                        //Collect and send IoT data on startup times
                        try
                        {
                            // A failure in collecting startup times is logged so that the idle
                            // transition below still happens.
                            _iotCollector.CollectStartupTimes();
                        }
                        catch( Exception ex)
                        {
                            Log.Error(ex, "Error collecting startup times");
                        }

                        Log.Info("All done, now idle");
                        // SetIdle blocks for 30 s while it holds the poll timer lock.
                        SetIdle();

                        //After Startup and after check for, and install of, downloaded new LEAPAS/firmware (if any),
                        //Check for firwmare updates no more than once (if GetCheckForUpdade is enabled):
                        WindowsUpdateManager m_WindowsManager = new WindowsUpdateManager();
                        m_WindowsManager.CheckForUpdates(true);
                    }
                    else
                    {
                        Log.Info("All done, waiting for restart of LLEAPSUS or reboot");
                    }

                }, false);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Exception when checking for continued installation");
                // After a failure the service is still set idle, so the stored status does not
                // stay at its earlier value.
                SetIdle();
            }
            //after checing firmwares and setting idle, sync windows time if not in skip mode
            SystemServiceStatic.TrySyncTime();
            Log.Info("LLEAPSimulatorUpdateService started successfully");
        }

        void InitializeFirmwares(string overrideFWIP)
        {
            // If we are running on physical manikin
            if (!PhysicalAccessManager.IsVirtual())
            {
                // The second argument is true when the installation manager needs a process
                // restart to install or has scheduled content; the override IP may be null.
                _firmwareManager.Initialize(overrideFWIP, InstallationManager.NeedToRestartProcessToInstall() || InstallationManager.GotLLEAPAsScheduledContent() );
            }
            else
            {
                Log.Info("Running on virtual manikin so not initializing firmwares...");
            }
        }

        void SetIdle()
        {
            // Uses the lock that guards the installation manager's poll timer: the timer is
            // stopped, Idle is written, and the lock is held for 30 s before the timer is enabled
            // again. The caller is blocked for the whole time, and the timer ends up enabled even
            // if it was off before.
            lock( InstallationManager._infoPollTimerLock )
            {
                InstallationManager._infoPollTimer.Enabled = false;
                RegistryAccess.SetServiceStatus(ServiceStatusEnum.Idle);

                //  While the lock is held, sleep here to avoid the polling to start RI_APP and spoil the reboot after install by DPI
                Log.Info("Sleep a bit to hold the lock while ri_app to starts");
                System.Threading.Thread.Sleep(30 * 1000);

                InstallationManager._infoPollTimer.Enabled = true;
                Log.Info("Enable polling again");
            }
        }

        void LogIP()
        {
            // Runs without being awaited and logs every IPv4 address on Wi-Fi and Ethernet
            // adapters; errors are logged per interface and for the whole enumeration.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                    {

                        try
                        {
                            if (ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 || ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                            {
                                foreach (UnicastIPAddressInformation ip in ni.GetIPProperties().UnicastAddresses)
                                {
                                    if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                                    {
                                        Log.Info("IP: " + ip.Address.ToString());
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Error(ex, "Error iterating network interfaces (inside)");
                        }

                    };
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Error iterating network interfaces (outside)");
                }
            });                
        }

        // Disposes the server first, so request handling ends before the firmware link is dropped
        // and installation work is aborted. Each of these three steps has its own try so that one
        // failure does not skip the rest; the final two calls are not guarded.
        public void OnStop()
        {
            Log.Info("Service OnStop");

            try
            {
                if (_server != null)
                {
                    _server.Dispose();
                    _server = null;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error disposing http server");
            }
            try
            {
                if (_firmwareManager != null)
                    _firmwareManager.Disconnect(false);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error disconnecting from baseboard");
            }
            try
            {
                InstallationManager.Abort();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error aborting installation manager");
            }

            // The backup system that kills RI_APP 
            SystemServiceStatic.StopSystemServicesAndKillRiAppAndVCA();

            RegistryAccess.SetServiceStatus(ServiceStatusEnum.Stopped);
        }

        // Pause and continue only write a log line; the server and managers keep running.
        public void OnPause()
        {
            Log.Info("Service OnPause");
        }

        public void OnContinue()
        {
            Log.Info("Service OnContinue");
        }

        public void OnShutdown()
        {
            // The installation manager is told about the shutdown before the same teardown that
            // OnStop performs.
            if (_installationManager != null) {
                _installationManager.OnShutdown();
            }

            Log.Info("Service OnShutdown");
            try
            {
                if (_server != null)
                {
                    _server.Dispose();
                    _server = null;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error disposing http server");
            }
            try
            {
                if (_firmwareManager != null)
                    _firmwareManager.Disconnect(false);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error disconnecting from baseboard");
            }
            try
            {
                InstallationManager.Abort();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error aborting installation manager");
            }

            // The backup system that kills RI_APP 
            SystemServiceStatic.StopSystemServicesAndKillRiAppAndVCA();

            // The Stopped status is written before Environment.Exit ends the process.
            RegistryAccess.SetServiceStatus(ServiceStatusEnum.Stopped);

            // The less-backup system that should happen first thanks to systemshutdown policy
            Environment.Exit(0);
        }

        // Custom commands are only logged; no command number changes any behaviour.
        public void OnCustomCommand(int command)
        {
            Log.Info("Service OnCustomCommand: " + command.ToString());
        }

        void UpdateBonjourRecords()
        {
            if (_bonjour != null)
            {
                if (_bonjour.Records == null)
                {
                    _bonjour.Records = new System.Collections.Generic.Dictionary<string, string>();
                }

                // BEAISYS-152 - Indicate that we listen to Simulator Center Bonjour services.                
                _bonjour.Records["sec"] = "ss,ba"; // Tell us what services we provide

                string endpoint = ConfigurationManager.AppSettings["endpoint"];
                endpoint = endpoint.Substring(endpoint.LastIndexOf(":") + 1);

                try
                {
                    _bonjour.RefreshLocalService(int.Parse(endpoint));
                }
                catch (Exception ex)
                {
                    Log.Error(ex.ToString());
                }
            }
        }

        // Returns at once on a virtual device and throws ArgumentException when the configured
        // address does not parse. Each try lists the IP-enabled adapters through WMI and returns
        // as soon as one lists the exact configured text. A ManagementException is logged and
        // retried, while other exceptions propagate. With the defaults, 50 tries 10 s apart end in
        // a general Exception after about 500 s.
        private static async Task CheckMandatoryNetworkAsync(int retries=50, int delayMs=10000)
        {
            if (PhysicalAccessManager.IsVirtual())
            {
                Log.Info("Virtual manikin detected, skipping mandatory network check");
                return;
            }

            var atmelCommIpString = ConfigurationManager.AppSettings.Get("AtmelCommIp");

            if (!IPAddress.TryParse(atmelCommIpString, out var atmelCommIp))
            {
                throw new ArgumentException($"Atmel communication IP address could not be ");
            }

            Log.Info($"Checking mandatory IP ({atmelCommIpString}) availability for Atmel communication...");
            const string query = "SELECT * FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = 'TRUE'";

            for (var i = 0; i < retries; i++)
            {
                try
                {
                    using var mgmt = new ManagementObjectSearcher(query);
                    using var adapters = mgmt.Get();
                    foreach (var net in adapters)
                    {
                        // The WMI IPAddress property is a string array that may also hold IPv6
                        // entries, and the match is exact text, so an address written differently
                        // from the setting does not match.
                        if (((string[])net["IPAddress"]).Any(address => address == atmelCommIpString))
                        {
                            Log.Info($"Found {atmelCommIpString} on network adapter {net["Description"]}");
                            return;
                        }
                    }

                    Log.Info($"Could not find {atmelCommIpString}");
                }
                catch (ManagementException ex)
                {
                    Log.Error(ex, "Management exception occurred, most likely we cannot access WMI at the moment");
                }

                // The delay also follows the last failed try, just before the final exception.
                Log.Info($"Waiting {delayMs}ms. Attempt: {i+1} out of {retries}");
                await Task.Delay(delayMs);
            }

            throw new Exception("Mandatory IP address have not been found: " + atmelCommIpString);
        }
    }

}
