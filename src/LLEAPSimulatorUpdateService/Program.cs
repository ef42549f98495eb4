/*
 * Hosts the entry point of an update service that runs either as a Windows service or console
 * host, or as a one-shot command-line tool. Main first makes sure the shared config file exists,
 * logs the command line, version and build time, then handles help and the OS check. It then runs
 * the branch for the first matching flag, and each branch returns. Install-related branches build
 * a FirmwareManager, then a ModuleStatusManager and an InstallationManager on top of it, in that
 * order, and work through an InstallationSchedule saved to disk. One outer catch turns any
 * escaping exception into an Error status in the registry and exit code 1.
 */
using Lleap.Common.Configs;
using Lleap.Common.Configs.SharedConfigurations;
using Lleap.Simulator.Update.Common;
using Lleap.Simulator.Update.Library;
using LLEAPSimulatorUpdateService.Firmware;
using LLEAPSimulatorUpdateService.Framework;
using LLEAPSimulatorUpdateService.UpdateService;
using LLEAPSimulatorUpdateService.UpdateService.NetworkConfig;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using static LLEAPSimulatorUpdateService.FolderManager;

namespace LLEAPSimulatorUpdateService
{
    static class Program
    {
        /// <summary>
        /// Matched exactly and case-insensitively against whole arguments, unlike most other flags,
        /// which are found by case-sensitive substring search in Environment.CommandLine.
        /// </summary>
        public const string INSTALL_ARG = "-install";
        /// <summary>
        /// Process-wide flag behind UpdateRunning; starts false, and Main itself never reads or
        /// writes it.
        /// </summary>
        private static bool UpdateInProgress = false;
        /// <summary>
        /// Branch order matters: a flag is acted on only if no earlier branch matched, so "-install
        /// -firstinstall" runs just the install branch.
        /// </summary>
        static void Main(string[] args)
        {
            #region Load settings
            try
            {
                // Config bootstrap runs before logging so that the log folders written by
                // CreateCommonConfigs can be in place; if ConfigStore itself throws, the config is
                // recreated as well.
                try
                {
                    var configPath = new ConfigStore().FilePath;
                    if (!File.Exists(configPath))
                        CreateCommonConfigs();
                }
                catch
                {
                    CreateCommonConfigs();
                }
            #endregion
                Log.Info(Environment.CommandLine);
                // Build time is read from the PE header of the entry executable by GetLinkerTime
                // below.
                Log.Info("v " +
                            Assembly.GetEntryAssembly().GetName().Version.ToString() + " built " + Assembly.GetEntryAssembly().GetLinkerTime().ToString());
                Log.Info($"{typeof(Program).Assembly} started");
                string targetIp = null;
                #region Arguments

                // Only the text after the last "-ip:" argument is kept; targetIp stays null when
                // the flag is absent and is passed to FirmwareManager.Initialize as is.
                foreach (var arg in args)
                {
                    if (arg.StartsWith("-ip:"))
                    {
                        targetIp = arg.Substring("-ip:".Length);
                    }

                }
                // Substring test on the whole command line, so "/?" anywhere, even inside another
                // argument, prints help and exits before the OS check.
                if (Environment.CommandLine.Contains("/?") || Environment.CommandLine.Contains("-?") || Environment.CommandLine.Contains("/help") || Environment.CommandLine.Contains("-help"))
                {
                    Console.WriteLine($"LLEAPSimulatorUpdateService v {Assembly.GetExecutingAssembly().GetName().Version}");
                    Console.WriteLine("This service is only designed and supported to run on Windows 10");
                    Console.WriteLine("Use as service, or command line tool");
                    Console.WriteLine("Command line arguments:");
                    Console.WriteLine("-ip:<ip>          Use custom IP for baseboard access");
                    Console.WriteLine("-debugfwinstall:<location> Start a forced firmware install");
                    Console.WriteLine("-debugfwinstall:<location> -module:<module>");
                    Console.WriteLine("-debugconnect:<port> Connect baseboard on port");
                    Console.WriteLine("-debugsendraw:<string> Send raw data to baseboard");
                    Console.WriteLine("-debugsendcommand:<class>,<msg> Send command");
                    Console.WriteLine("-debugread        Read loop");
                    Console.WriteLine("-checkwinupdates  Check for win updates and store in standard location");
                    Console.WriteLine("-performwinupdates Check for win updates, download and install");
                    Console.WriteLine("-performwinupdates:<string> Win updates with specific title");
                    Console.WriteLine("-parsewinupdate:<location> Parse windows update log (debug)");
                    Console.WriteLine("-install          Install as windows service");
                    Console.WriteLine("-uninstall        Uninstall the windows service");
                    Console.WriteLine("-splitfwmanifest  Used by buildserver");
                    Console.WriteLine("-createmanifest   Used by buildserver");
                    Console.WriteLine($"-istrusted:<file> Check if file is trusted");
                    return;
                }
                #endregion

                #region OS Check
                var osType = WindowsPlatformManager.GetMainOSTypeStatic();
                // Any command line containing "manifest" skips this check, which lets
                // -splitfwmanifest and -createmanifest run on a machine whose OS type is Unknown.
                if (osType == OSTypeEnum.Unknown && !Environment.CommandLine.Contains("manifest"))
                {
                    string riAppVerPath = GetRiAppVerPath();
                    // GetRiAppVerPath may return null; the empty string keeps the interpolated log
                    // message well formed.
                    riAppVerPath = riAppVerPath ?? string.Empty;
                    Log.Error($"LLEAPSimulatorUpdateService {riAppVerPath} is only designed to run {OSTypeEnum.Windows10}");
                    return;
                }
                #endregion

                // Registers the service, then migrates old hardware settings; it never starts the
                // service itself and always returns.
                if (args.Contains(INSTALL_ARG, StringComparer.InvariantCultureIgnoreCase))
                {
                    Log.Info("On install");
                    DiskManager.EnsureNoAutoplay();
                    WindowsServiceInstaller.RuntimeInstall<ServiceImplementation>();

                    // Repeats the startup config check because the service install step runs in
                    // between.
                    if (!File.Exists(new ConfigStore().FilePath) && args.Contains(INSTALL_ARG, StringComparer.InvariantCultureIgnoreCase))
                    {
                        CreateCommonConfigs();
                    }


                    ConfigStore cs = new ConfigStore();
                    IBaseFolders folders = cs.Build<Lleap.Common.Configs.SharedConfigurations.IBaseFolders>();
                    // Settings under c:\LMSettings\Hardware are moved into the Hardware folder
                    // under the configured ConfigFolder.
                    string oldHardware = Path.Combine(@"c:\LMSettings", "Hardware");
                    string newHardware = Path.Combine(folders.ConfigFolder, "Hardware");
                    if (Directory.Exists(oldHardware))
                    {
                        Log.Info("Old hardware settings found ; move to new location");
                        if (!Directory.Exists(newHardware))
                            Directory.CreateDirectory(newHardware);

                        // Every subdirectory is created first so that each File.Move below has an
                        // existing target folder.
                        foreach (string dir in Directory.GetDirectories(oldHardware, "*", SearchOption.AllDirectories))
                        {
                            // Rebases a path by prefix replacement, e.g.
                            // c:\LMSettings\Hardware\A\b.cfg becomes
                            // <ConfigFolder>\Hardware\A\b.cfg.
                            string newDir = dir.Replace(oldHardware, newHardware);
                            Log.Info("Create " + newDir);
                            Directory.CreateDirectory(newDir);
                        }
                        foreach (string fil in Directory.GetFiles(oldHardware, "*.*", SearchOption.AllDirectories))
                        {
                            // A failed move, for example when the target file already exists, is
                            // swallowed so the remaining files are still moved.
                            try
                            {
                                string newFil = fil.Replace(oldHardware, newHardware);
                                Log.Info("Move " + fil + " to " + newFil);
                                File.Move(fil, newFil);
                            }
                            catch { };
                        }
                        // Directory.Delete without the recursive flag removes only an empty
                        // directory.
                        Directory.Delete(oldHardware);
                    }
                    return;
                }
                else if (args.Contains("-uninstall", StringComparer.InvariantCultureIgnoreCase))
                {
                    // Removes the service registration and returns without touching config or
                    // schedule files.
                    Log.Info("On uninstall");
                    WindowsServiceInstaller.RuntimeUnInstall<ServiceImplementation>();
                    return;
                }
                else if (args.Contains("-firstinstall"))
                {
                    // Prepares the installation schedule after a first install, then hands off to
                    // a separate -restartlisten process that waits for the update to finish.
                    Log.Info("Started in -firstinstall mode");
                    Log.Info("Create schedule for new baseboards etc");
                    // FirmwareManager is initialized with true here, while the debug branches pass
                    // false.
                    ModuleStatusManager moduleStatMgr = new ModuleStatusManager();
                    LLEAPSimulatorUpdateService.Firmware.FirmwareManager fwMgr = new LLEAPSimulatorUpdateService.Firmware.FirmwareManager();
                    fwMgr.Initialize(targetIp, true);
                    moduleStatMgr.Initialize(fwMgr);
                    InstallationManager instMgr = new InstallationManager();
                    instMgr.Initialize(fwMgr, moduleStatMgr);

                    // Reuses a schedule already on disk; a new empty one is created only when Load
                    // returns null.
                    var schedule = InstallationSchedule.Load();
                    if (schedule == null)
                    {
                        Log.Info("No schedule found, so create a new one");
                        schedule = new InstallationSchedule();
                    }

                    //Check if LLEAP is included and forced.
                    bool LLEAPIncluded = false;
                    // Only the first Module_LLEAP entry is examined because of the break; both
                    // flags stay false when none is scheduled.
                    bool LLEAPForced = false;
                    foreach (var mod in schedule.scheduled)
                    {
                        if (mod.idmodule == ModuleStatusManager.Module_LLEAP)
                        {
                            LLEAPIncluded = true;
                            if (mod.forced)
                                LLEAPForced = true;
                            break;
                        }
                    }

                    // Firmware is added to the schedule unless the Module_LLEAP step is forced.
                    if (!LLEAPForced)
                    {
                        Log.Info("LLEAP is not forced, so add firmware");
                        schedule.AddFirmware(fwMgr, moduleStatMgr, true);
                    }
                    else
                        Log.Info("LLEAP is forced, so skip included firmware");

                    // When Module_LLEAP is not scheduled, it is recorded under executed rather
                    // than scheduled, so the schedule treats that step as done.
                    if (!LLEAPIncluded)
                        schedule.executed.Add(new SimulatorInstallationStep() { idmodule = ModuleStatusManager.Module_LLEAP });
                    schedule.Save();

                    //Reset the result file, if it exists.
                    File.Delete(FolderManager.GetInstallationResultPath());

                    //Set the service status to InstallationScheduled if it has been set to 
                    //AllInstallationComplete by the temporary UpdateService.
                    if (RegistryAccess.GetServiceStatus() == ServiceStatusEnum.AllInstallationComplete)
                        RegistryAccess.SetServiceStatus(ServiceStatusEnum.InstallationScheduled);

                    // The first-install.done marker is created only when at least one step is
                    // scheduled; an empty schedule leaves no marker.
                    var downloadArea = GetDownloadArea();
                    //Create a file to tell the background updater that we've done this.
                    if (schedule.scheduled != null && schedule.scheduled.Count > 0)
                    {
                        Log.Info("Creating the first-install.done file to mark that we have performed a valid first install");
                        File.CreateText(Path.Combine(downloadArea, "first-install.done"));
                    }

                    Log.Info("Start a new instance with arg -restartlisten that handles restarting LLEAPSUS");
                    // Starts a second copy of the same executable, which runs the -restartlisten
                    // branch while this process exits.
                    Process.Start(Assembly.GetEntryAssembly().Location, "-restartlisten");
                    Log.Info("Finished -firstinstall procedure");
                    return;
                }
                else if (args.Contains("-restartlisten"))
                {
                    Log.Info("Started in -restartlisten mode");
                    Log.Info("Start polling for when update is complete, and then reboot SOM");
                    // seconds counts only sleep time, 2 per pass; the time spent in each registry
                    // read is not counted.
                    int seconds = 0;
                    while (true)
                    {
                        // Ends as soon as the status read from the registry is RebootRequired or
                        // AllInstallationComplete, and then reboots.
                        var serviceMode = RegistryAccess.GetServiceStatus();
                        if (serviceMode == ServiceStatusEnum.RebootRequired ||
                            serviceMode == ServiceStatusEnum.AllInstallationComplete)
                        {
                            Log.Info("Update complete, rebooting SOM");
                            SystemMonitor.RebootSOMStatic();
                            break;
                        }
                        else if (seconds > 1800)
                        {
                            // The limit trips at seconds = 1802, after 901 passes, so the message
                            // reads 1802 / 60 = 30 minutes in integer division.
                            Log.Error($"Update did not complete in {seconds / 60} minutes. Playing 3 dings and then exiting...");
                            SoundPlayer.PlayDings(3);
                            return;
                        }
                        Thread.Sleep(2000);
                        seconds += 2;
                        Log.Info("Still polling for update completion...");
                    }
                    return;
                }
                else if (args.Contains("-splitfwmanifest"))
                {
                    Log.Info("Splitting fw manifests");
                    // Paths default to empty strings, so a missing -base: makes every Path.Combine
                    // below relative to the working directory.
                    string basePath = "";
                    string manifest = "";
                    string files = "";
                    string target = "";
                    string imagefiles = "";
                    foreach (var arg in args)
                    {
                        if (arg.StartsWith("-base:"))
                        {
                            basePath = arg.Substring("-base:".Length);
                        }
                        if (arg.StartsWith("-manifest:"))
                        {
                            manifest = arg.Substring("-manifest:".Length);
                        }
                        if (arg.StartsWith("-files:"))
                        {
                            files = arg.Substring("-files:".Length);
                        }
                        if (arg.StartsWith("-target:"))
                        {
                            target = arg.Substring("-target:".Length);
                        }
                        if (arg.StartsWith("-imagefiles:"))
                        {
                            imagefiles = arg.Substring("-imagefiles:".Length);
                        }
                    }
                    // The collection manifest is read from base\manifest; with no firmware list,
                    // nothing is written and the branch returns.
                    var mfest = JsonConvert.DeserializeObject<FirmwareManifestCollection>(File.ReadAllText(Path.Combine(basePath, manifest)));
                    if (mfest.firmware != null)
                    {
                        foreach (var entry in mfest.firmware)
                        {
                            Log.Info("Splitting " + entry.identifier);
                            // Each firmware entry gets its own folder named after its identifier
                            // under base\target.
                            var newPath = Path.Combine(basePath, target, entry.identifier);
                            var imagePath = Path.Combine(basePath, imagefiles);
                            if (!Directory.Exists(newPath))
                                Directory.CreateDirectory(newPath);
                            var srcFile = Path.Combine(basePath, files, entry.filename);
                            // The firmware is renamed to identifier + ".firmware" + original
                            // extension, e.g. identifier BaseBoard with file bb.bin gives
                            // BaseBoard\BaseBoard.firmware.bin, and an existing copy is
                            // overwritten.
                            File.Copy(srcFile, Path.Combine(newPath, entry.identifier + ".firmware" + Path.GetExtension(srcFile)), true);
                            // A second copy keeps its original file name in the image folder; this
                            // folder is not created here and must exist.
                            File.Copy(srcFile, Path.Combine(imagePath, Path.GetFileName(entry.filename)), true);
                            // Writes the single entry as its own manifest; -createmanifest later
                            // collects these files by their .manifest.json suffix.
                            File.WriteAllText(Path.Combine(newPath, entry.identifier + ".firmware.manifest.json"), JsonConvert.SerializeObject(entry, Formatting.Indented));
                        }
                    }
                    return;
                }
                else if (args.Contains("-createmanifest"))
                {
                    Log.Info("Creating main manifest");
                    string basePath = "";
                    string file = "";
                    string firmware = "";
                    foreach (var arg in args)
                    {
                        if (arg.StartsWith("-base:"))
                        {
                            basePath = arg.Substring("-base:".Length);
                        }
                        if (arg.StartsWith("-file:"))
                        {
                            file = arg.Substring("-file:".Length);
                        }
                        if (arg.StartsWith("-firmware:"))
                        {
                            firmware = arg.Substring("-firmware:".Length);
                        }
                    }
                    // Builds the package manifest for the installer file at base\file and embeds
                    // every per-firmware manifest found under base\firmware.
                    InstallationPackageManifest pman = new InstallationPackageManifest();
                    pman.idpackage = ModuleStatusManager.Module_LLEAP;
                    pman.payload_format = "nsis";
                    var riService = Path.Combine(basePath, file);
                    var info = new FileInfo(riService);
                    pman.size_bytes = info.Length;
                    // The hash is written as lowercase hex, two characters per byte, so a 16-byte
                    // MD5 becomes 32 characters.
                    string md5 = "";
                    using (var md5_ = System.Security.Cryptography.MD5.Create())
                    {
                        using (var stream = File.OpenRead(riService))
                        {
                            var hash = md5_.ComputeHash(stream);
                            StringBuilder sb = new StringBuilder(hash.Length * 2);
                            foreach (byte b in hash)
                            {
                                sb.AppendFormat("{0:x2}", b);
                            }
                            md5 = sb.ToString();
                        }
                    }

                    // The version is taken from the file's version resource as
                    // major.minor.build.private, e.g. 2.1.0.57.
                    FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(riService);
                    pman.version = $"{fvi.FileMajorPart}.{fvi.FileMinorPart}.{fvi.FileBuildPart}.{fvi.FilePrivatePart}";

                    pman.md5 = md5;
                    pman.firmware = new List<FirmwareManifest>();
                    // Only the first *.manifest.json file in each firmware subfolder is read;
                    // subfolders without one are skipped.
                    foreach (var dir in Directory.GetDirectories(Path.Combine(basePath, firmware)))
                    {
                        var mfestfile = Directory.GetFiles(dir, "*.manifest.json");
                        if (mfestfile.Length > 0)
                        {
                            var parsed = JsonConvert.DeserializeObject<FirmwareManifest>(File.ReadAllText(mfestfile[0]));
                            pman.firmware.Add(parsed);
                        }
                    }
                    File.WriteAllText(Path.Combine(basePath, "LLEAP.manifest.json"), JsonConvert.SerializeObject(pman, Formatting.Indented));
                    return;
                }
                else if (Environment.CommandLine.Contains("-debugfwinstall:"))
                {
                    // All -module: values are collected first so that they are known no matter
                    // where they appear relative to -debugfwinstall:.
                    List<string> modules = new List<string>();
                    foreach (var arg in args)
                    {
                        if (arg.StartsWith("-module:"))
                        {
                            modules.Add(arg.Substring("-module:".Length));
                        }
                    }
                    foreach (var arg in args)
                    {
                        if (arg.StartsWith("-debugfwinstall:"))
                        {
                            var manifestFile = "manifest.json";
                            var path = arg.Substring("-debugfwinstall:".Length);
                            // Each firmware entry from path\manifest.json is copied into the
                            // download area using the same naming as -splitfwmanifest.
                            var mfest = JsonConvert.DeserializeObject<FirmwareManifestCollection>(File.ReadAllText(Path.Combine(path, manifestFile)));
                            if (mfest.firmware != null)
                            {
                                foreach (var entry in mfest.firmware)
                                {
                                    var newPath = Path.Combine(FolderManager.GetDownloadArea(), entry.identifier);
                                    if (!Directory.Exists(newPath))
                                        Directory.CreateDirectory(newPath);
                                    var srcFile = Path.Combine(path, entry.filename);
                                    File.Copy(srcFile, Path.Combine(newPath, entry.identifier + ".firmware" + Path.GetExtension(srcFile)), true);
                                    File.WriteAllText(Path.Combine(newPath, entry.identifier + ".firmware.manifest.json"), JsonConvert.SerializeObject(entry, Formatting.Indented));
                                }
                            }
                        }
                    }
                    Log.Info("Create schedule for new baseboards etc");
                    ModuleStatusManager moduleStatMgr = new ModuleStatusManager();
                    LLEAPSimulatorUpdateService.Firmware.FirmwareManager fwMgr = new LLEAPSimulatorUpdateService.Firmware.FirmwareManager();
                    fwMgr.Initialize(targetIp, false);
                    moduleStatMgr.Initialize(fwMgr);
                    InstallationManager instMgr = new InstallationManager();
                    instMgr.Initialize(fwMgr, moduleStatMgr);

                    // Starts from a new schedule, so anything already saved on disk is replaced by
                    // Save below.
                    var schedule = new InstallationSchedule();
                    // Without -module: arguments the schedule is filled from AddFirmware;
                    // otherwise only the named modules are scheduled, in argument order.
                    if (modules.Count == 0)
                        schedule.AddFirmware(fwMgr, moduleStatMgr, false);
                    else
                    {
                        foreach (var module in modules)
                        {
                            schedule.scheduled.Add(new SimulatorInstallationStep() { idmodule = module });
                        }

                    }
                    schedule.Save();

                    AutoResetEvent waiter = new AutoResetEvent(false);
                    // The callback signals the event, and the main thread blocks on it so the
                    // process does not exit before installation reports back.
                    instMgr.ContinueInstallation((res) =>
                    {
                        waiter.Set(); //we're ready to continue
                    }, true);

                    waiter.WaitOne();
                    // After the callback, the installation result file is logged if it exists.
                    var resultFile = GetInstallationResultPath();
                    if (File.Exists(resultFile))
                    {
                        Log.Info(File.ReadAllText(resultFile));
                    }
                    else
                        Log.Info("Missing result file");
                    return;
                }
                else if (Environment.CommandLine.Contains("-debugexception"))
                {
                    Log.Info("debugfwinstall");
                    // Calls Install directly with a file name that is never created here, with no
                    // schedule involved.
                    ModuleStatusManager moduleStatMgr = new ModuleStatusManager();
                    LLEAPSimulatorUpdateService.Firmware.FirmwareManager fwMgr = new LLEAPSimulatorUpdateService.Firmware.FirmwareManager();
                    fwMgr.Initialize(targetIp, false);
                    moduleStatMgr.Initialize(fwMgr);
                    fwMgr.Install(moduleStatMgr, "BaseBoard", "nothere.txt", new FirmwareManifest() { updater = "BaseBoard", identifier = "BaseBoard" }, null, true);
                    return;
                }
                else if (Environment.CommandLine.Contains("-debugconnect:"))
                {
                    // Arguments are handled in command-line order on one FirmwareManager, so
                    // -debugconnect: has to come before the send and read flags it enables.
                    LLEAPSimulatorUpdateService.Firmware.FirmwareManager fwMgr = new LLEAPSimulatorUpdateService.Firmware.FirmwareManager();
                    foreach (var arg in args)
                    {
                        if (arg.StartsWith("-debugconnect:"))
                        {
                            // A non-numeric port makes int.Parse throw, which ends in the outer
                            // catch with Error status.
                            var port = int.Parse(arg.Substring("-debugconnect:".Length));
                            if (fwMgr.DebugConnection(port))
                                Log.Info("Connection succeeded");
                            else
                                Log.Info("Connection failed");

                        }
                        if (arg.StartsWith("-debugsendraw:"))
                        {
                            var data = arg.Substring("-debugsendraw:".Length);
                            fwMgr.SendRaw(data);
                        }
                        if (arg.StartsWith("-debugsendcommand:"))
                        {
                            var parsed = arg.Substring("-debugsendcommand:".Length);
                            // Expects "class,msg" with each part from 0 to 255, e.g. "3,17" sends
                            // class 3 and message 17; a missing comma or larger value throws.
                            var cls = byte.Parse(parsed.Split(',')[0]);
                            var msg = byte.Parse(parsed.Split(',')[1]);
                            fwMgr.SendCommand(cls, msg);
                        }
                        if (arg.StartsWith("-debugread"))
                        {
                            fwMgr.DebugRead();
                        }
                    }
                    return;
                }
                else if (Environment.CommandLine.Contains("-istrusted:"))
                {
                    // Only the first -istrusted: argument is used; the result is both printed and
                    // returned as exit code 0 for true and 1 for false.
                    var checkFile = "";
                    foreach (var arg in args)
                    {
                        if (arg.StartsWith("-istrusted:"))
                        {
                            checkFile = arg.Substring("-istrusted:".Length);
                            break;
                        }
                    }
                    if (CertificateManager.IsTrusted(checkFile))
                    {
                        Console.WriteLine("true");
                        Environment.ExitCode = 0;
                    }
                    else
                    {
                        Console.WriteLine("false");
                        Environment.ExitCode = 1;
                    }
                    return;
                }
                else if (Environment.CommandLine.Contains("-checkwinupdates"))
                {
                    WindowsUpdateManager updateManager = new WindowsUpdateManager();
                    var updates = updateManager.CheckForUpdates(true);
                    // A null result from CheckForUpdates counts as a failed check and sets exit
                    // code 1.
                    if (updates != null)
                    {
                        Console.WriteLine(JsonConvert.SerializeObject(updates));
                    }
                    else
                    {
                        Console.WriteLine("Failed to check for updates");
                        Environment.ExitCode = 1;
                    }
                    return;
                }
                else if (Environment.CommandLine.Contains("-performwinupdates"))
                {
                    // searchTitle stays empty when the flag is given without a ":title" suffix.
                    string searchTitle = "";
                    foreach (var arg in args)
                    {
                        if (arg.StartsWith("-performwinupdates:"))
                        {
                            searchTitle = arg.Substring("-performwinupdates:".Length).Trim();
                        }
                    }
                    WindowsUpdateManager updateManager = new WindowsUpdateManager();
                    // Progress reports are ignored; only the boolean result sets the console
                    // message and exit code.
                    var updates = updateManager.PerformUpdates((state, title, progress) =>
                    {
                        return;
                    }, searchTitle, true);
                    if (updates)
                    {
                        Console.WriteLine("All ok");
                    }
                    else
                    {
                        Console.WriteLine("Failed to perform updates");
                        Environment.ExitCode = 1;
                    }
                    return;
                }
                else if (Environment.CommandLine.Contains("-parsewinupdate"))
                {
                    // path stays null when the flag is given without a ":location" suffix, and is
                    // passed to Parse as is.
                    string path = null;
                    foreach (var arg in args)
                    {
                        if (arg.StartsWith("-parsewinupdate:"))
                        {
                            path = arg.Substring("-parsewinupdate:".Length);
                            break;
                        }
                    }
                    WinUpdateLogParser parser = new WinUpdateLogParser();
                    // Parses the log 30 times, one second apart, passing fractions 0, 1/30, …
                    // 29/30 (about 0.967) as the second argument.
                    for (var i = 0; i < 30; i++)
                    {

                        parser.Parse(path, ((float)i) / 30f);

                        Console.WriteLine("------------------------------------------");
                        Console.WriteLine("Searches:\t " + parser.NumCurrentSearches);
                        Console.WriteLine("Downloads:\t " + parser.CountDownloads() + " / " + parser.CountDownloadsInProgress() + " / " + parser.CountDownloadsDone());
                        // The install index is shown one-based, so index 0 prints as 1.
                        Console.WriteLine("Installs:\t " + (parser.GetCurrentInstallIndex() + 1) + " / " + parser.CountInstalled());
                        Console.WriteLine("UpdatesFound:\t " + parser.UpdatesFound);
                        Console.WriteLine("Installing:\t " + parser.GetCurrentInstallName());
                        Thread.Sleep(1000);
                    }
                    return;
                }
                // Reached only when no one-shot flag matched; the status is set before the service
                // object is constructed.
                RegistryAccess.SetServiceStatus(ServiceStatusEnum.RunningNormalExecution);
                Log.Info("Create ServiceImplementation");

                var implementation = new ServiceImplementation();
                Log.Info("Get user interactive status");
                // An interactive session or -cl runs the implementation under the console harness;
                // otherwise ServiceBase.Run blocks until the service control manager stops the
                // service.
                if (Environment.UserInteractive || args.Contains("-cl"))
                {
                    Log.Info("Starting as command");
                    ConsoleHarness.Run(args, implementation);
                }
                else
                {
                    Log.Info("Starting as service");
                    ServiceBase.Run(new WindowsServiceHarness(implementation));
                }
            }
            catch (Exception ex)
            {
                // Catches failures from every branch above, including argument parsing and file
                // errors, not only service start-up.
                Log.Error(ex, "Failed to start LLEAPSUS");
                ConsoleHarness.WriteToConsole(ConsoleColor.Red, "An exception occurred in Main(): {0}", ex.ToString());
                RegistryAccess.SetServiceStatus(ServiceStatusEnum.Error);
                Environment.ExitCode = 1;
            }
            Log.Info("Exiting...");
        }


        /// <summary>
        /// Reads the linker timestamp from the PE header of the assembly file and returns it
        /// converted from UTC to the given zone, or the local zone when target is null.
        /// </summary>
        public static DateTime GetLinkerTime(this Assembly assembly, TimeZoneInfo target = null)
        {
            string filePath = assembly.Location;
            const int c_PeHeaderOffset = 60;
            const int c_LinkerTimestampOffset = 8;

            // Only the first 2048 bytes are read, so the PE header has to start within them or
            // BitConverter throws.
            byte[] b = new byte[2048];
            using (System.IO.FileStream s = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
            {
                s.Read(b, 0, 2048);
            }
            // Offset 60 in the DOS header holds the file offset of the PE header.
            int i = BitConverter.ToInt32(b, c_PeHeaderOffset);
            // The timestamp lies 8 bytes into the PE header, after the 4-byte signature, 2-byte
            // machine and 2-byte section count.
            int o = BitConverter.ToInt32(b, i + c_LinkerTimestampOffset);
            DateTime basedate = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // The value counts seconds since 1970-01-01 UTC, so 86400 gives exactly one day after
            // the epoch.
            DateTime linkTimeUtc = basedate.AddSeconds(o);

            TimeZoneInfo tz = target ?? TimeZoneInfo.Local;
            return TimeZoneInfo.ConvertTimeFromUtc(linkTimeUtc, tz);
        }
        /// <summary>
        /// Builds the shared base-folder config with config, data and log folders derived from
        /// DiskManager paths, swallowing any exception.
        /// </summary>
        static void CreateCommonConfigs()
        {
            try
            {
                ConfigStore cs = new ConfigStore();
                var folders = cs.Build<Lleap.Common.Configs.SharedConfigurations.IBaseFolders>();
                Console.WriteLine("No common config exists, create it");
                // Create the directory if it doesn't exist

                string directoryPath = Path.GetDirectoryName(cs.FilePath);

                if (!Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }
                // Any existing config file is removed before the folder values are set on the
                // built object.
                File.Delete(cs.FilePath);

                // DiskManager paths are joined by plain concatenation, so they need a trailing
                // separator for the folder name to be nested under them.
                folders.ConfigFolder = DiskManager.GetConfigPath() + "Northwind";
                folders.DataFolder = DiskManager.GetDataPath() + "Northwind";
                // Logs are placed in a Logs subfolder of the data folder just set.
                folders.LogFolder = Path.Combine(folders.DataFolder, "Logs");
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Exposes the process-wide UpdateInProgress flag to other classes; reads and writes need
        /// no locking.
        /// </summary>
        public static bool UpdateRunning {
            get {
                return UpdateInProgress;
            }
            set {
                UpdateInProgress = value;
            }
        }

    }
}
