/*
 * Static helpers for the update service. A registry check chooses between two operating system
 * types, and two methods return fixed folder paths on drive C. A recursive cleanup deletes files
 * and folders under a directory, except those whose path contains an excluded text.
 */
using System;
using System.IO;
using Microsoft.Win32;
using System.Management;
using Lleap.Simulator.Update.Common;

namespace LLEAPSimulatorUpdateService
{
    public static class WindowsPlatformManager
    {
        public static bool IsWindows10()
        {
            // Reads the product name under the local machine Windows NT version key, and any name
            // containing the text 10 counts, so "Windows 10 Pro" gives true.
            using (RegistryKey rk = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion"))
            {
                if (((string)rk.GetValue("ProductName")).Contains("10"))
                    return true;
                else
                    return false;
            }
        }
        /// <summary>
        /// Returnerar typen av operativsystem
        /// </summary>
        public static OSTypeEnum GetMainOSTypeStatic()
        {
            // Only two values come back, both the X32 entries, and any system whose product name
            // lacks 10 is reported as Windows 7.
            if (IsWindows10())
                return OSTypeEnum.WINDOWS_10_X32;
            else
                return OSTypeEnum.WINDOWS_7_X32;
        }

        /// <summary>
        /// Hämtar upp mappen där filer läggs vid uppdatering
        /// </summary>
        public static string GetUpdateFolder()
        {
            return @"C:\LMUpdate";
        }

        /// <summary>
        /// Hämtar upp mappen där applikations inställningar läggs
        /// </summary>
        public static string GetSettingsFolder()
        {
            return @"C:\LMSettings";
        }

        /// <summary>
        /// Används för att rensa bort i uppdateringsmappen
        /// </summary>
        public static void RecursiveDelete(string baseDir, string[] excludes, bool deleteTopFolder = false)
        {
            // A missing directory returns at once, so cleaning a folder that was never created
            // does nothing.
            if (!Directory.Exists(baseDir))
                return;

            //Rekursiv rensning
            foreach (string entry in Directory.GetDirectories(baseDir))
            {
                //Kontrollera exclusion
                bool deleteDirectory = true;
                // Matching is a case-insensitive substring test on the full path, so with excludes
                // {"settings"} a folder C:\LMUpdate\Settings is skipped with all its content. Any
                // file whose name contains settings is kept too.
                foreach(string exclude in excludes)
                {
                    if(entry.ToLowerInvariant().Contains(exclude.ToLowerInvariant()))
                    {
                        deleteDirectory = false;
                        break;
                    }
                }

                if (deleteDirectory)
                    RecursiveDelete(entry, excludes, true);
            }

            foreach (string file in Directory.GetFiles(baseDir))
            {
                // Each file is deleted inside its own try, so one locked file is left in place and
                // the loop moves on to the rest.
                try
                {
                    //Kontrollera exclusion
                    bool deleteFile = true;
                    foreach (string exclude in excludes)
                    {
                        if (file.ToLowerInvariant().Contains(exclude.ToLowerInvariant()))
                        {
                            deleteFile = false;
                            break;
                        }
                    }

                    if (deleteFile)
                        File.Delete(file);
                }
                catch { }
            }
            // Recursive calls pass true, so emptied subfolders are removed. Directory.Delete
            // without recursion fails silently on any folder that still holds excluded items.
            if (deleteTopFolder)
            {
                try
                {
                    Directory.Delete(baseDir);
                }
                catch { }
            }
        }
    }
}
