/*
 * Handles a newly arrived disk as a config item by exporting log reports onto it. It creates a
 * logReports folder on the drive and runs a log viewer tool found beside the entry assembly. It
 * then copies the zipped reports from a folder under the common documents folder onto the disk.
 * The startup check always reports false.
 */
using LLEAPSimulatorUpdateService.UpdateService.NetworkConfig;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Lleap.Simulator.Update.Common;

namespace LLEAPSimulatorUpdateService.UpdateService
{
    public class LogCollectorManager : IConfigItem
    {

        public bool StartUpCheck()
        {
            return false;
        }

        /// <summary>
        /// Returns the update code only when the tool exists and every copy succeeds. Otherwise it
        /// returns none, and any exception is logged.
        /// </summary>
        public int DiskArrived(string DrivePath)
        {
            int retVal = (int)UpdateSourceEnum.none;
            try
            {
                Log.Info("DiskArrived: " + DrivePath);

                // DrivePath is concatenated directly, so it must end in a separator: "F:\" gives
                // "F:\logReports".
                var directory = DrivePath + "logReports";
                Directory.CreateDirectory(directory);
                var logViewPath = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "LogCollector", "LLEAPLogView.exe");
                if (File.Exists(logViewPath))
                {
                    using (var p = Process.Start(logViewPath, "/"))
                    {
                        // Waits at most three minutes (180000 ms) for the tool. The copy runs even
                        // if the tool is still running.
                        p.WaitForExit(180000);
                    }
                    var zippedLogs = Directory.GetFiles(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), "Zalrevel Report Zipped"));
                    foreach (var log in zippedLogs)
                    {
                        // Existing files are overwritten. Replace changes every ".zip" in the
                        // name, so "report.zip" becomes "report.3g.zip".
                        File.Copy(log, directory + "\\" + Path.GetFileName(log).Replace(".zip", ".3g.zip"), true);
                    }
                    retVal = (int)UpdateSourceEnum.update;
                }

            }
            catch (Exception e)
            {
                Log.Error(e.ToString());
            }
            return retVal;
        }
    }
}
