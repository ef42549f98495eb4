/*
 * Reads and writes the simulator's settings in the local-machine registry, reads the platform
 * image version from files on disk, and reads the installer's version from the registry. Every
 * setter opens the same product subkey for writing. Most methods catch and log their own
 * exceptions and then either do nothing or return a fallback value. SetServiceStatus is the only
 * place that reacts to a status change: it reboots, starts services, or clears the app-stop flag.
 */
using Lleap.Common.Abstractions;
using Lleap.Simulator.Update.Common;
using Lleap.Simulator.Update.Library;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace LLEAPSimulatorUpdateService
{
    public static class RegistryAccess
    {
        /// <summary>
        /// Stores the selected options as one comma-joined value: both true gives
        /// "winupdate,winlicense", and only the second gives "winlicense". Any failure is logged
        /// and not rethrown.
        /// </summary>
        public static void SetServiceModeUpdates(bool executeWinUpdate, bool executeWinLicenseActivation)
        {
            try
            {
                Log.Info($"ServiceModeUpdates: Execute windows updates: {executeWinUpdate}, Execute windows icense activation: {executeWinLicenseActivation}");

                using IRegistryKey localKey = RegistryAccessor.LocalMachine.OpenSubKey("Software\\Zalrevel Medical\\SimMan3G", true);

                if (executeWinUpdate | executeWinLicenseActivation)
                {
                    // An existing value is left as it is, even if it lists different options than
                    // the ones passed in now.
                    if (localKey.GetValue("ServiceModeUpdates") == null)
                    {
                        List<string> regVals = new List<string>();

                        if (executeWinUpdate)
                            regVals.Add("winupdate");

                        if (executeWinLicenseActivation)
                            regVals.Add("winlicense");

                        string concatVal = string.Join(",", regVals);
                        localKey.SetValue("ServiceModeUpdates", concatVal);
                    }
                }
                else
                {
                    if (localKey.GetValue("ServiceModeUpdates") != null)
                        localKey.DeleteValue("ServiceModeUpdates", false);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error setting ServiceModeUpdates");
            }
        }
        /// <summary>
        /// The StopRiApp value works as a presence flag: its content is just its own name, and
        /// disabling means deleting it.
        /// </summary>
        public static void SetDisableRiApp(bool disableRiApp)
        {
            try
            {
                Log.Info("SetDisableRiApp: " + disableRiApp.ToString());
                using IRegistryKey localKey = RegistryAccessor.LocalMachine.OpenSubKey("Software\\Zalrevel Medical\\SimMan3G", true);
                if (disableRiApp)
                {
                    if (localKey.GetValue("StopRiApp") == null)
                    {
                        localKey.SetValue("StopRiApp", "StopRiApp");
                    }
                }
                else
                {
                    if (localKey.GetValue("StopRiApp") != null)
                        localKey.DeleteValue("StopRiApp", false);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error setting riApp disable");
            }
        }
        public static void SetServiceStatus(ServiceStatusEnum status)
        {
            try
            {
                using IRegistryKey localKey = RegistryAccessor.LocalMachine.OpenSubKey("Software\\Zalrevel Medical\\SimMan3G", true);
                // don't write the status again if it's the same

                Enum.TryParse(localKey.GetValue("LLEAPSimulatorUpdateServiceStatus") as string, out ServiceStatusEnum currentStatus);

                // If the stored string cannot be parsed, TryParse leaves currentStatus at the
                // enum's default value, and that is what gets compared here.
                if (currentStatus == status)
                    return;

                Log.Info("SetServiceStatus: " + status.ToString());

                // The new status is stored before any reaction below runs, so it is already saved
                // when the reboot call is made.
                localKey.SetValue("LLEAPSimulatorUpdateServiceStatus", status.ToString(), RegistryValueKind.String);
                if (status == ServiceStatusEnum.UpdatingPlatform)
                {
                    // this extra bit of info in the log will make it much easier to find logs that matter when parsing logs from the field
                    Log.Info("Rebooting SOM");
                    UpdateService.SystemMonitor.RebootSOMStatic();
                }
                else if (status == ServiceStatusEnum.InSimulatorMode)
                {
                    // The service start runs in the background and is not awaited, so an exception
                    // inside it is not caught by this method's handler.
                    Task.Run(() =>
                    {
                        SystemServiceStatic.StartSystemServicesIfNotRunning();
                    });
                }
                else
                {
                    // Every status other than the two above clears the StopRiApp flag.
                    SetDisableRiApp(false);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error setting service status");
            }
        }

        /// <summary>
        /// Returns the stored status, or InSimulatorMode when the value is missing or is not a
        /// member name or number, because Enum.Parse throws in those cases.
        /// </summary>
        public static ServiceStatusEnum GetServiceStatus()
        {
            try
            {

                using IRegistryKey localKey = RegistryAccessor.LocalMachine.OpenSubKey("Software\\Zalrevel Medical\\SimMan3G", false);

                string statusString = localKey.GetValue("LLEAPSimulatorUpdateServiceStatus") as string;
                return (ServiceStatusEnum)Enum.Parse(typeof(ServiceStatusEnum), statusString);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error getting service status");
            }
            return ServiceStatusEnum.InSimulatorMode;
        }
        public static PowerStatusEnum GetIsConnectedToPower()
        {

            try
            {

                using IRegistryKey localKey = RegistryAccessor.LocalMachine.OpenSubKey("Software\\Zalrevel Medical\\SimMan3G", false);

                // A missing value, an empty string, or a number other than 0 or 1 gives Unknown.
                // For example, "2" falls through to the last branch. A non-numeric value makes
                // int.Parse throw, which is logged and also gives Unknown.
                if (localKey.GetValue("IsPowerConnected") != null)
                {
                    string status = localKey.GetValue("IsPowerConnected").ToString();
                    if (string.IsNullOrEmpty(status))
                    {
                        return PowerStatusEnum.Unknown;
                    }
                    else if (int.Parse(status) == 1)
                    {
                        return PowerStatusEnum.On;

                    }
                    else if (int.Parse(status) == 0)
                    {
                        return PowerStatusEnum.Off;
                    }
                    else
                    {
                        return PowerStatusEnum.Unknown;
                    }
                }


            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error getting power status");
            }

            return PowerStatusEnum.Unknown;
        }
        /// <summary>
        /// Reads the JSON version file if it exists and returns its contents. Otherwise it reads
        /// the first line of the text file into Image. If neither file exists, it returns the
        /// default object with Image "Default".
        /// </summary>
        public static PlatformInfo GetLLEAPSomVersion()
        {

            PlatformInfo info = new PlatformInfo() {  OSVersion = new PlatformVersion(), Image="Default" };
            try
            {
                // The inner catch swallows JSON read or parse errors, so the text file is still
                // tried.
                try
                {
                    if (File.Exists("c:\\SimMan3GImageVer.json"))
                    {
                        return JsonConvert.DeserializeObject<PlatformInfo>(File.ReadAllText("c:\\SimMan3GImageVer.json"));
                    }
                }catch
                {
                    Log.Error("SimMan3GImageVer.json contains malformed data");
                    // fall back on the txt file (for backwards compat)
                }
                    
                if (File.Exists("c:\\SimMan3GImageVer.txt"))
                {
                    StreamReader sr = new StreamReader("c:\\SimMan3GImageVer.txt");
                    // Only the first line is used. An empty file gives null, which makes
                    // Regex.Match throw; the outer catch logs this, and the default info is
                    // returned.
                    string readImageVersion = sr.ReadLine();
                    sr.Close();

                    var verWin7Match = Regex.Match(readImageVersion, @"^ver Win7 (.*)$", RegexOptions.IgnoreCase);
                    var verMatch = Regex.Match(readImageVersion, @"^ver (.*)$", RegexOptions.IgnoreCase);

                    // The Win7 pattern is checked first because "ver (.*)" would also match it and
                    // keep the "Win7" prefix. For example, "ver Win7 2.1" gives "2.1", "VER 3.0"
                    // gives "3.0" (the match ignores case), and any other line is used as it is.
                    if (verWin7Match.Success)
                    {
                        info.Image = verWin7Match.Groups[1].ToString();
                    }
                    else if (verMatch.Success)
                    {
                        info.Image = verMatch.Groups[1].ToString();
                    }
                    else
                    {
                        info.Image = readImageVersion;
                    }

                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error parsing SOM image version file");
            }

            return info;
        }
        /// <summary>
        /// Returns only the Image part of the platform info. If that lookup throws, this logs the
        /// error and returns an empty string.
        /// </summary>
        public static string GetSOMImageVersion()
        {
            try
            {
                return GetLLEAPSomVersion().Image;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error getting SOM image version");
            }

            return string.Empty;
        }
        // Get the SoM status from SoM Status.json made by the WinServices
        public static string GetWin10SOMStatus()
        {
            // Returns the file's raw text without parsing it, or an empty string when the file
            // does not exist. This method has no exception handler, so read errors reach the
            // caller.
            var path = Path.Combine(WindowsPlatformManager.GetSettingsFolder(), "SoMStatus.json");

            if (File.Exists(path))
            {
                    return File.ReadAllText(path);
            }
            return string.Empty;
        }
        // Get the SOM install version from the registry
        public static string GetSimSWInstallationVersion()
        {
            string imageVersion = "0.0.0.0";

            // Gets the files installed version from the registry key that is set by the SimSW SimMan3G Win10 install script
            // "Version" is only a 32bit number, DisplayVersion is 4 times 32bit
            // Is may not always exist for FVTs or machines that were machines that were upgraded beyond 2.x versions of SimSW
            try {
                // Any failure, such as a missing key or missing DisplayVersion value, returns the
                // message text below as the result. Callers therefore get either the version
                // string or that message, not an exception.
                IRegistryKey key = RegistryAccessor.LocalMachine.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\SimSW SAPS SOM install", false);
                using (key)
                {
                    imageVersion = key.GetValue("DisplayVersion").ToString();
                }
            }
            catch {
                return "Could not read registry key";
            }

            return imageVersion;
        }
    }
}
