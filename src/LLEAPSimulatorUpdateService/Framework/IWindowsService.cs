using System;

namespace LLEAPSimulatorUpdateService.Framework {
    /// <summary>
    /// The service lifecycle contract. Dispose from IDisposable is part of it, alongside the
    /// control commands.
    /// </summary>
    public interface IWindowsService : IDisposable {
        /// <summary>
        /// When implemented, executes when the Start command is sent to the service by the
        /// Service Control product
        /// </summary>
        /// <param name="args">Arguments passed to the service when started</param>
        void OnStart(string[] args);

        /// <summary>
        /// When implemented, executes when the Stop command is sent to the service by the
        /// Service product
        /// </summary>
        /// <remarks>
        /// While the service should have implemented the OnShutdown, OnStop, or both,
        /// they may not always be available for use, or should not be used.
        /// </remarks>
        void OnStop();

        /// <summary>
        /// When implemented, executes when the Pause command is sent to the service by the
        /// Service Control product
        /// </summary>
        void OnPause();

        /// <summary>
        /// When implemented, executes when the Continue command is sent to the service by the
        /// Service Control product
        /// </summary>
        void OnContinue();

        /// <summary>
        /// This is kept separate from OnStop. As OnStop's remarks say, either one may be
        /// unavailable, so cleanup should not rely on one alone.
        /// </summary>
        void OnShutdown();

        /// <summary>
        /// Handles custom commands given in the service system application
        /// </summary>
        void OnCustomCommand(int command);
    }
}
