/*
 * Groups static helpers for a Windows host. It detects a run mode from a registry flag and
 * switches off autoplay for removable drives in both the current-user and machine hives. It builds
 * root paths for fixed drive letters and reports free space on a drive as a whole-number
 * percentage. Registry and drive errors are caught and logged, or turned into false or 0, instead
 * of being thrown.
 */
using System;
using System.IO;
using System.IO.Ports;
using Lleap.Simulator.Update.Common;
using Lleap.Common.Abstractions;

namespace LLEAPSimulatorUpdateService.UpdateService
{
    public class DiskManager
    {
        private const string SYSTEM_DRIVE_LETTER = "C";
        private const string CONFIG_DRIVE_LETTER = "D";
        private const string DATA_DRIVE_LETTER = "E";

        /// <summary>
        /// True only when the registry value's string form is exactly "1". A missing key, a missing
        /// value or any exception gives false.
        /// </summary>
        public static bool IsRunningOnSOM
        {
            get
            {
                try
                {
                    IRegistryKey subKey = RegistryAccessor.LocalMachine.OpenSubKey("Software\\Zalrevel Medical\\SimMan3G", false);
                    if (subKey != null)
                    {
                        object obj = subKey.GetValue("RunningOnSOM", null);
                        if (obj != null)
                            return obj.ToString() == "1";
                    }
                }
                catch
                {
                }
                return false;
            }
        }
        /// <summary>
        /// Both the current-user and local-machine keys are created when needed and set to DWORD 1.
        /// An exception in the first write skips the second, and it is logged.
        /// </summary>
        public static void EnsureNoAutoplay()
        {
            //Disable autoplay when USB drives are inserted
            try
            {
                IRegistryKey key = RegistryAccessor.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\AutoplayHandlers", true);
                if (key != null)
                {
                    key.SetValue("DisableAutoplay", 1, Microsoft.Win32.RegistryValueKind.DWord);
                    Log.Info("Setting DisableAutoplay to 1");
                }
                else
                {
                    Log.Error("Unable to create key for no autoplay");
                }

                key = RegistryAccessor.LocalMachine.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\AutoplayHandlers", true);
                if (key != null)
                {
                    key.SetValue("DisableAutoplay", 1, Microsoft.Win32.RegistryValueKind.DWord);
                    Log.Info("Setting DisableAutoplay to 1");
                }
                else
                {
                    Log.Error("Unable to create key for no autoplay");
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Error ensuring no autoplay");
            }
        }


        public static string GetSystemPath()
        {
            // Gives "C:\". The config and data paths below follow the same pattern with D and E.
            return SYSTEM_DRIVE_LETTER + ":" + @"\";
        }

        public static string GetConfigPath()
        {
            return CONFIG_DRIVE_LETTER + ":" + @"\";
        }

        public static string GetDataPath()
        {
            return DATA_DRIVE_LETTER + ":" + @"\";
        }

        /// <summary>
        /// Returns 0 for a drive that is not fixed, is not ready or raises an error, so 0 does not
        /// always mean the drive is full. The result is truncated: 30 GB free of 120 GB gives 25.
        /// </summary>
        public static int GetAvailableDiskSpacePercentage(string drivePath)
        {
            Log.Info("Trying to get disk space for {0}", drivePath);

            try
            {
                var drive = new System.IO.DriveInfo(drivePath);
                if (drive.DriveType != System.IO.DriveType.Fixed || !drive.IsReady)
                {
                    return 0;
                }

                // The free space is requested in bytes so that it shares its unit with TotalSize
                // before dividing.
                var available = GetAvailableDriveSpace(drive.Name, SizeUnit.B);
                var total = drive.TotalSize;

                return (int)(((float)available / total) * 100);
            }
            catch (Exception e)
            {
                Log.Error(e, "Error getting disk space");
                return 0;
            }

        }

        private static long GetAvailableDriveSpace(string drivePath, SizeUnit unit = SizeUnit.MB)
        {
            var drive = new System.IO.DriveInfo(drivePath);
            return ConvertTo(drive.AvailableFreeSpace, SizeUnit.B, unit);
        }

        /// <summary>
        /// Scales by 1024 once per step of difference between the two enum values. Converting to a
        /// unit with a higher enum value divides, and converting to a lower one multiplies. For
        /// example, with a two-step difference, 5,242,880 divided twice gives 5. Integer division
        /// truncates, and the multiply has no overflow check.
        /// </summary>
        public static long ConvertTo(long input, SizeUnit from, SizeUnit to)
        {
            if (from == to)
                return input;

            long result = input;

            var diff = (int)from - (int)to;
            for (int i = 0; i < Math.Abs(diff); ++i)
            {
                if (diff < 0)
                {
                    result /= 1024;
                }
                else
                {
                    result *= 1024;
                }
            }
            return result;
        }

    }
}
