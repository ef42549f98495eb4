using System;
using System.IO;
using Lleap.Common.Configs;
using Lleap.Common.Configs.SharedConfigurations;

namespace Lleap.Simulator.Update.Common
{
    /// <summary>
    /// The service's log: one line per entry, appended to a file in the common log folder (api/status/log reads it).
    /// </summary>
    public static class Log
    {
        private const string FileName = "LLEAPSimulatorUpdateService.log";
        private static readonly object _lock = new object();
        private static string _filePath;

        public static string FilePath
        {
            get
            {
                if (_filePath == null)
                {
                    string folder = null;
                    try
                    {
                        folder = new ConfigStore().Build<IBaseFolders>().LogFolder;
                        Directory.CreateDirectory(folder);
                    }
                    catch
                    {
                        folder = Path.Combine(Path.GetTempPath(), "Zalrevel Medical", "LLEAPSimulatorUpdateService");
                        Directory.CreateDirectory(folder);
                    }
                    _filePath = Path.Combine(folder, FileName);
                }
                return _filePath;
            }
        }

        public static void Info(string message, params object[] args)
        {
            Write("INFO", Format(message, args));
        }

        public static void Info(Exception ex, string message)
        {
            Write("INFO", message + ": " + ex);
        }

        public static void Warning(string message)
        {
            Write("WARN", message);
        }

        public static void Error(string message, params object[] args)
        {
            Write("ERROR", Format(message, args));
        }

        public static void Error(Exception ex, string message)
        {
            Write("ERROR", message + ": " + ex);
        }

        private static string Format(string message, object[] args)
        {
            if (args == null || args.Length == 0)
                return message;
            if (message != null && message.Contains("{0}"))
            {
                try
                {
                    return string.Format(message, args);
                }
                catch (FormatException)
                {
                }
            }
            return message + " " + string.Join(" ", args);
        }

        private static void Write(string level, string message)
        {
            try
            {
                lock (_lock)
                {
                    File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
                }
            }
            catch
            {
                //Logging must never stop the service
            }
        }
    }
}
