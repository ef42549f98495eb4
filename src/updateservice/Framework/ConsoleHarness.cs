using System;
using System.Threading;

namespace LLEAPSimulatorUpdateService.Framework {
    /// <summary>
    /// Runs an IWindowsService as a console program: Q stops it, P pauses, C continues, S shuts it down.
    /// With no keyboard (input redirected), it runs until the input ends and Ctrl+C is pressed.
    /// </summary>
    public static class ConsoleHarness {
        public static void Run(string[] args, IWindowsService service) {
            string serviceName = service.GetType().Name;
            bool isRunning = true;

            service.OnStart(args);
            WriteToConsole(ConsoleColor.Green, "{0} started, enter Q to stop", serviceName);

            var cancel = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) => {
                e.Cancel = true;
                cancel.Set();
            };

            while (isRunning) {
                string command = Console.IsInputRedirected ? Console.ReadLine() : Console.ReadKey(true).KeyChar.ToString();
                if (command == null) {
                    cancel.WaitOne();
                    command = "q";
                }
                isRunning = HandleConsoleInput(service, command.Trim());
            }

            service.OnStop();
            service.Dispose();
            WriteToConsole(ConsoleColor.Green, "{0} stopped", serviceName);
        }

        private static bool HandleConsoleInput(IWindowsService service, string command) {
            switch (command.ToUpperInvariant()) {
                case "Q":
                    return false;
                case "P":
                    service.OnPause();
                    WriteToConsole(ConsoleColor.Yellow, "Paused");
                    break;
                case "C":
                    service.OnContinue();
                    WriteToConsole(ConsoleColor.Yellow, "Continued");
                    break;
                case "S":
                    service.OnShutdown();
                    return false;
            }
            return true;
        }

        public static void WriteToConsole(ConsoleColor foregroundColor, string format, params object[] formatArguments) {
            ConsoleColor originalColor = Console.ForegroundColor;
            Console.ForegroundColor = foregroundColor;
            Console.WriteLine(format, formatArguments);
            Console.Out.Flush();
            Console.ForegroundColor = originalColor;
        }
    }
}
