using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace LLEAPSimulatorUpdateService.Framework {
    /// <summary>
    /// Runs an IWindowsService as a console program: Q (or Ctrl+C) stops it, P pauses, C continues, S shuts it down.
    /// With the input redirected, the same commands are read a line each.
    /// </summary>
    public static class ConsoleHarness {
        /// <summary>
        /// Bound only when called, and called only on Unix, so the libc lookup never happens on
        /// Windows.
        /// </summary>
        [DllImport("libc")]
        private static extern void _exit(int status);

        /// <summary>
        /// Environment.Exit while the service runs (e.g. InstallationManager.RestartFromTemp) ends the process at once,
        /// as on Windows: Mono's exit can otherwise hang on the self-host's waiting worker threads and keep the port.
        /// </summary>
        public static void EndProcessOnExit(Func<bool> running) {
            // The hook is added only on Unix. On Windows, Environment.Exit already ends the
            // process at once.
            if (Environment.OSVersion.Platform == PlatformID.Unix) {
                AppDomain.CurrentDomain.ProcessExit += (sender, e) => {
                    if (running()) {
                        // Passes on the exit code given to Environment.Exit.
                        _exit(Environment.ExitCode);
                    }
                };
            }
        }

        public static void Run(string[] args, IWindowsService service) {
            string serviceName = service.GetType().Name;
            var stopped = new ManualResetEvent(false);
            bool shutdown = false;
            bool running = true;

            // The flag is read when the process exits. Exits after the service has stopped take
            // the normal exit path.
            EndProcessOnExit(() => running);
            service.OnStart(args);
            WriteToConsole(ConsoleColor.Green, "{0} started, enter Q to stop", serviceName);

            Console.CancelKeyPress += (sender, e) => {
                // Cancelling the default termination lets Run go on to OnStop and Dispose.
                e.Cancel = true;
                stopped.Set();
            };
            var input = new Thread(() => {
                string command;
                // Redirected input is read a line at a time, and a null line at end of input ends
                // the loop. A console reads single keys without echo.
                while ((command = Console.IsInputRedirected ? Console.ReadLine() : Console.ReadKey(true).KeyChar.ToString()) != null) {
                    command = command.Trim().ToUpperInvariant();
                    // The assignment runs only when the command is not Q, so shutdown becomes true
                    // only for S.
                    if (command == "Q" || (shutdown = command == "S")) {
                        stopped.Set();
                        return;
                    }
                    HandleConsoleInput(service, command);
                }
            }) { IsBackground = true };
            input.Start();
            stopped.WaitOne();

            if (shutdown) {
                service.OnShutdown();
            } else {
                service.OnStop();
            }
            service.Dispose();
            // Cleared only after Dispose, so an Environment.Exit during stop still ends the
            // process at once on Unix.
            running = false;
            WriteToConsole(ConsoleColor.Green, "{0} stopped", serviceName);
        }

        /// <summary>
        /// Any command other than P or C is ignored.
        /// </summary>
        private static void HandleConsoleInput(IWindowsService service, string command) {
            switch (command) {
                case "P":
                    service.OnPause();
                    WriteToConsole(ConsoleColor.Yellow, "Paused");
                    break;
                case "C":
                    service.OnContinue();
                    WriteToConsole(ConsoleColor.Yellow, "Continued");
                    break;
            }
        }

        public static void WriteToConsole(ConsoleColor foregroundColor, string format, params object[] formatArguments) {
            // The previous colour is restored once the line has been flushed.
            ConsoleColor originalColor = Console.ForegroundColor;
            Console.ForegroundColor = foregroundColor;
            Console.WriteLine(format, formatArguments);
            Console.Out.Flush();
            Console.ForegroundColor = originalColor;
        }
    }
}
