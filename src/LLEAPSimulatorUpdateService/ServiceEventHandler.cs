/*
 * Turns named status notifications from the update service into log entries, and powers the
 * machine off for the four shutdown notifications. HandleEvent has the PropertyChangedEventArgs
 * handler signature, so the property name carries the event kind. Names starting with "TryKill_"
 * or "Exception_" carry a detail suffix, while all other names are matched exactly. Names that
 * match nothing get only the first log line. Any exception inside the handler is logged rather
 * than passed back to whatever raised the event.
 */
using Lleap.Simulator.Update.Common;
using System;
using System.Diagnostics;

namespace LLEAPSimulatorUpdateService
{
    public static class ServiceEventHandlerStatic
    {
        internal static void HandleEvent(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            try
            {
                // Every event is logged here before dispatch, so names the switch ignores still
                // leave a trace.
                Log.Info("Event: " + e.PropertyName);

                
                // Prefix checks run before the switch because these names end in a variable
                // suffix, which Substring isolates: "TryKill_1234" logs "1234". A null
                // PropertyName throws here and is caught below.
                if (e.PropertyName.StartsWith("TryKill_"))
                {
                    Log.Info("Trying to kill process " + e.PropertyName.Substring("TryKill_".Length));
                }
                else if(e.PropertyName.StartsWith("Exception_"))
                {
                    Log.Info("Exception " + e.PropertyName.Substring("Exception_".Length));
                }
                else
                {
                    // Matching is exact and case-sensitive, and a name not listed falls through
                    // with nothing more done.
                    switch (e.PropertyName)
                    {
                        // The four Shutdown_ cases differ only in the reason they log, and each
                        // one calls doShutdown.
                        case "Shutdown_battery":
                            Log.Info("Accepted shutdown request due to empty battery");
                            doShutdown();
                            break;
                        case "Shutdown_temperature":
                            Log.Info("Accepted shutdown request due to high temperature");
                            doShutdown();
                            break;
                        case "Shutdown_button":
                            Log.Info("Accepted shutdown request due to pressed poser button");
                            doShutdown();
                            break;
                        case "Shutdown_unknown":
                            Log.Warning("Accepted shutdown request, reason unknown??");
                            doShutdown();
                            break;
                        case "AcceptedConnection":
                            Log.Info("Accepted connection");
                            break;
                        case "AbortedConnection":
                            Log.Info("Connection aborted");
                            break;
                        case "SAPSServerMonitorStarted":
                            Log.Info("Monitoring of SAPS UdpAliveServer started.");
                            break;
                        case "SAPSServerDownStart":
                            Log.Info("SAPS UdpAliveServer not running. Starting for first time.");
                            break;
                        case "SAPSServerDownRestart":
                            Log.Warning("SAPS UdpAliveServer has stopped running. Restarting...");
                            break;
                        case "ShutdownListenerStarted":
                            Log.Info("Listening for Shutdown connection.");
                            break;
                        case "ShutdownListenerStopped":
                            Log.Info("Stopped listening for Shutdown connection.");
                            break;
                        case "SAPSServerMonitorStopped":
                            Log.Info("Stopped Monitoring SAPS UdpAliveServer.");
                            break;
                        case "RemotingStarted":
                            Log.Info("Remoting configured.");
                            break;
                        case "AliveThreadStart":
                            Log.Info("Started sending out alive data.");
                            break;
                        case "VoiceConfAppDownStart":
                            Log.Info("VCA not running. Starting for first time.");
                            break;
                        case "VoiceConfAppDownRestart":
                            Log.Info("VCA has stopped running. Restarting...");
                            break;
                        case "RandomizedPass":
                            Log.Info("New randomized pass created");
                            break;
                        case "RandomizedPassFail":
                            Log.Info("Failed pass randomization");
                            break;
                    }
                }
            }
            catch (Exception exc)
            {
                // The exception is logged at Info level and swallowed, so a failure never
                // propagates into the code that raised the event.
                Log.Info(exc.ToString());
            }
        }

        /// <summary>
        /// Runs the Windows shutdown command with /s to shut down and /t 0 for no delay, without
        /// waiting for the process or checking its result.
        /// </summary>
        private static void doShutdown()
        {
            Log.Info("Initiate shutdown");
            // If Process.Start throws, the exception reaches HandleEvent's catch block, where it
            // is logged.
            Process.Start("Shutdown", "/s /t 0");
        }
    }
}
