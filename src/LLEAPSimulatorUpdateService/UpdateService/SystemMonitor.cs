using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Lleap.Simulator.Update.Common;
using UnifiedTools_CS;

namespace LLEAPSimulatorUpdateService.UpdateService
{
    /// <summary>
    /// Watches the simulator's system: shutdown requests, the alive messages of the SAPS server and VCA, and reboots.
    /// </summary>
    public class SystemMonitor : INotifyPropertyChanged
    {
        private const string ServerAppName = "ri_app";
        private const string VoiceConferenceAppName = "VoiceConferenceApp";

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Set by the Dispose methods from another thread while the loops run.
        /// </summary>
        private volatile bool _stopShutdownListener;
        private TcpListener _shutdownListener;
        private TcpClient _shutdownConnection;

        private volatile bool _stopAliveListener;
        private UdpClient _aliveListener;

        private void NotifyPropertyChanged(string info)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(info));
        }

        /// <summary>
        /// Listens at the SOM's address towards the baseboard (AtmelCommIp, port ShutdownListenPort) for the
        /// baseboard's connection, and raises Shutdown_button, Shutdown_battery, Shutdown_temperature or
        /// Shutdown_unknown for each shutdown request it sends (DataPacket C_POWER / M_SOM_SHUTDOWN, the first
        /// data byte a T_SHUTDOWN_SOURCE). One connection at a time, until DisposeShutDownSignalListener.
        /// </summary>
        public void WaitForShutDownSignal()
        {
            try
            {
                _shutdownListener = new TcpListener(IPAddress.Parse(ConfigurationManager.AppSettings.Get("AtmelCommIp")),
                                                    Convert.ToInt32(ConfigurationManager.AppSettings.Get("ShutdownListenPort")));
                _shutdownListener.Start();
                NotifyPropertyChanged("ShutdownListenerStarted");

                while (!_stopShutdownListener)
                {
                    // Kept in a field so DisposeShutDownSignalListener can close it and unblock a
                    // pending read.
                    using (_shutdownConnection = _shutdownListener.AcceptTcpClient())
                    {
                        NotifyPropertyChanged("AcceptedConnection");
                        try
                        {
                            ReadShutdownRequests(_shutdownConnection.GetStream());
                        }
                        catch (IOException)
                        {
                            // The baseboard reset or dropped the connection: wait for its next one
                        }
                    }
                    NotifyPropertyChanged("AbortedConnection");
                }
            }
            catch (Exception ex)
            {
                // After a stop request, the exception from the stopped listener or closed
                // connection is expected and not reported.
                if (!_stopShutdownListener)
                {
                    NotifyPropertyChanged("Exception_" + ex.Message);
                }
            }
            finally
            {
                NotifyPropertyChanged("ShutdownListenerStopped");
            }
        }

        private void ReadShutdownRequests(Stream stream)
        {
            var header = new byte[7];
            while (ReadFully(stream, header))
            {
                // Header bytes 0 and 1 hold the data length, high byte first. For example, 0x01
                // 0x02 means 258 data bytes, giving a 265-byte packet, and the largest possible
                // packet is 7 + 65535.
                var packet = new byte[7 + ((header[0] << 8) | header[1])];
                header.CopyTo(packet, 0);
                var data = new byte[packet.Length - 7];
                // The stream ended mid-packet, so the partial packet is dropped and the caller
                // waits for the next connection.
                if (!ReadFully(stream, data))
                {
                    return;
                }
                data.CopyTo(packet, 7);

                var dataPacket = new DataPacket(packet);
                if (dataPacket.getClassId == (byte)T_SIGNAL.C_POWER && dataPacket.getMsgId == (byte)T_POWER.M_SOM_SHUTDOWN)
                {
                    // A request without data is treated as SHUTDOWN_SOURCE_NONE and reported as
                    // Shutdown_unknown.
                    var source = dataPacket.getData.Length > 0 ? (T_SHUTDOWN_SOURCE)dataPacket.getData[0] : T_SHUTDOWN_SOURCE.SHUTDOWN_SOURCE_NONE;
                    switch (source)
                    {
                        case T_SHUTDOWN_SOURCE.SHUTDOWN_SOURCE_POWER_BTN:
                            NotifyPropertyChanged("Shutdown_button");
                            break;
                        case T_SHUTDOWN_SOURCE.SHUTDOWN_SOURCE_BATT_EMPTY:
                            NotifyPropertyChanged("Shutdown_battery");
                            break;
                        case T_SHUTDOWN_SOURCE.SHUTDOWN_SOURCE_TEMPHIGH:
                            NotifyPropertyChanged("Shutdown_temperature");
                            break;
                        default:
                            NotifyPropertyChanged("Shutdown_unknown");
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Returns false if the stream ends before the buffer is full. An empty buffer returns true
        /// at once, which covers packets with no data.
        /// </summary>
        private static bool ReadFully(Stream stream, byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int count = stream.Read(buffer, read, buffer.Length - read);
                if (count == 0)
                {
                    return false;
                }
                read += count;
            }
            return true;
        }

        /// <summary>
        /// Keeps the SAPS server (ri_app, when monitorSAPSServer is true) and the VCA (VoiceConferenceApp, when
        /// monitorVoiceConfApp is true) running. Each sends alive messages, UDP datagrams with its process name,
        /// to 127.0.0.1 at AliveMessagePort. One not running when monitoring starts is started; one silent for
        /// alive_message_timeout ms (default 15000) is killed and started again. Both are started from the
        /// folder of this service (the SimSW Server installation). Runs until DisposeAliveMessageListener.
        /// </summary>
        public void AliveMessageReceiver()
        {
            var monitored = new List<string>();
            if (ConfigurationManager.AppSettings.Get("monitorSAPSServer") == "true")
            {
                monitored.Add(ServerAppName);
            }
            if (ConfigurationManager.AppSettings.Get("monitorVoiceConfApp") == "true")
            {
                monitored.Add(VoiceConferenceAppName);
            }
            int timeout = Firmware.FirmwareManager.GetConfigInt("alive_message_timeout", 15000);
            var lastAlive = new Dictionary<string, DateTime>();

            try
            {
                _aliveListener = new UdpClient(new IPEndPoint(IPAddress.Loopback, Convert.ToInt32(ConfigurationManager.AppSettings.Get("AliveMessagePort"))));
                // The one-second timeout lets the loop check the stop flag and the monitored apps
                // even when no messages arrive.
                _aliveListener.Client.ReceiveTimeout = 1000;
                NotifyPropertyChanged("SAPSServerMonitorStarted");

                while (!_stopAliveListener)
                {
                    try
                    {
                        IPEndPoint sender = null;
                        // Any datagram text becomes a key, but only the monitored names are ever
                        // checked.
                        lastAlive[Encoding.ASCII.GetString(_aliveListener.Receive(ref sender))] = DateTime.Now;
                    }
                    catch (SocketException ex)
                    {
                        // A timeout only means no message arrived. Any other socket error ends
                        // monitoring.
                        if (ex.SocketErrorCode != SocketError.TimedOut && ex.SocketErrorCode != SocketError.WouldBlock)
                        {
                            throw;
                        }
                    }

                    foreach (var appName in monitored)
                    {
                        KeepRunning(appName, lastAlive, timeout);
                    }
                }
            }
            catch (Exception ex)
            {
                if (!_stopAliveListener)
                {
                    NotifyPropertyChanged("Exception_" + ex.Message);
                }
            }
            finally
            {
                NotifyPropertyChanged("SAPSServerMonitorStopped");
            }
        }

        private void KeepRunning(string appName, Dictionary<string, DateTime> lastAlive, int timeout)
        {
            string downEvent = appName == ServerAppName ? "SAPSServerDown" : "VoiceConfAppDown";
            DateTime last;
            // Until the first alive message, an app is started only if no process of that name is
            // running. Setting its time to now gives it a full timeout to send that message.
            if (!lastAlive.TryGetValue(appName, out last))
            {
                if (Process.GetProcessesByName(appName).Length == 0)
                {
                    NotifyPropertyChanged(downEvent + "Start");
                    Start(appName);
                }
                lastAlive[appName] = DateTime.Now;
            }
            else if ((DateTime.Now - last).TotalMilliseconds > timeout)
            {
                NotifyPropertyChanged(downEvent + "Restart");
                NotifyPropertyChanged("TryKill_" + appName);
                Kill(appName);
                Start(appName);
                // Resetting the time gives the new process a full timeout, and also paces retries
                // when Start fails.
                lastAlive[appName] = DateTime.Now;
            }
        }

        private void Start(string appName)
        {
            try
            {
                // A failed start is reported, not thrown, so monitoring continues.
                Process.Start(Path.Combine(FolderManager.AssemblyDirectory, appName + ".exe"));
            }
            catch (Exception ex)
            {
                NotifyPropertyChanged("Exception_" + ex.Message);
            }
        }

        public void DisposeShutDownSignalListener()
        {
            // Stop unblocks AcceptTcpClient, and closing the connection unblocks a read in
            // progress.
            _stopShutdownListener = true;
            if (_shutdownListener != null)
            {
                _shutdownListener.Stop();
            }
            if (_shutdownConnection != null)
            {
                _shutdownConnection.Close();
            }
        }

        public void DisposeAliveMessageListener()
        {
            _stopAliveListener = true;
            if (_aliveListener != null)
            {
                _aliveListener.Close();
            }
        }

        public static void RebootSOMStatic()
        {
            Log.Info("Rebooting SOM");
            // Restarts at once, forcing running applications to close.
            Process.Start("shutdown", "/r /f /t 0");
        }

        public static void ForceKillServerApp()
        {
            Kill(ServerAppName);
        }

        public static void ForceKillVCAStatic()
        {
            Kill(VoiceConferenceAppName);
        }

        public static void KillServerAppGently()
        {
            foreach (var process in Process.GetProcessesByName(ServerAppName))
            {
                Log.Info("Asking " + ServerAppName + " to close");
                process.CloseMainWindow();
                // Waits up to 10 s after asking the app to close, including when it has no main
                // window to receive the request, then kills it.
                if (!process.WaitForExit(10 * 1000))
                {
                    process.Kill();
                }
            }
        }

        public static string GetPermanentSettingsFolder()
        {
            // The update service's own settings in the common config folder, which updates leave in place.
            var folder = System.IO.Path.Combine(FolderManager.GetConfigFolder(), "UpdateService");
            System.IO.Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Kills every process of that name. Exceptions from Kill reach the caller, and in
        /// KeepRunning they end AliveMessageReceiver.
        /// </summary>
        private static void Kill(string processName)
        {
            foreach (var process in Process.GetProcessesByName(processName))
            {
                Log.Info("Killing " + processName);
                process.Kill();
            }
        }
    }
}
