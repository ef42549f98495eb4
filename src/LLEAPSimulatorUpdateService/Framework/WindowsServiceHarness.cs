using System.ServiceProcess;

namespace LLEAPSimulatorUpdateService.Framework {
    /// <summary>
    /// The ServiceBase that the Service Control Manager runs; it hands every command on to the IWindowsService.
    /// </summary>
    public class WindowsServiceHarness : ServiceBase {
        private readonly IWindowsService _service;
        private bool _running;

        /// <summary>
        /// Throws InvalidOperationException for a service type without the WindowsService
        /// attribute.
        /// </summary>
        public WindowsServiceHarness(IWindowsService service) {
            _service = service;
            var attribute = WindowsServiceAttribute.Of(service.GetType());
            ServiceName = attribute.Name;
            EventLog.Source = attribute.EventLogSource;
            CanPauseAndContinue = true;
            CanShutdown = true;
            CanStop = true;
            // AutoLog writes start and stop entries under the event log source set above.
            AutoLog = true;
        }

        protected override void OnStart(string[] args) {
            _running = true;
            // An Environment.Exit while the service runs ends the process at once on Unix. Once
            // OnStop has cleared the flag, the normal exit applies.
            ConsoleHarness.EndProcessOnExit(() => _running);
            _service.OnStart(args);
        }

        protected override void OnStop() {
            _service.OnStop();
            // Cleared only after the service has finished stopping.
            _running = false;
        }

        protected override void OnPause() {
            _service.OnPause();
        }

        protected override void OnContinue() {
            _service.OnContinue();
        }

        protected override void OnShutdown() {
            _service.OnShutdown();
        }

        protected override void OnCustomCommand(int command) {
            _service.OnCustomCommand(command);
        }

        protected override void Dispose(bool disposing) {
            if (disposing) {
                // The harness owns the wrapped service and disposes it together with itself.
                _service.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
