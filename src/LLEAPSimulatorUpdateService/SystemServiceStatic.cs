/*
 * Starts and stops background threads for a UDP alive responder, a shutdown-signal listener and a
 * heartbeat monitor. It keeps them in static fields so that a repeated start call can skip any
 * thread that is still alive. The shutdown listener and the heartbeat monitor both run methods of
 * one shared SystemMonitor instance. Stopping disposes the listeners and clears every reference,
 * and one variant also force-kills the server app and VCA.
 */
using Lleap.Simulator.Update.Common;
using System;
using System.Configuration;
using System.Diagnostics;
using System.Threading;

namespace LLEAPSimulatorUpdateService
{
    public static class SystemServiceStatic
    {
         private static UdpAliveServer udpAliveServer;
        private static Thread udpAliveThread;

        private static LLEAPSimulatorUpdateService.UpdateService.SystemMonitor m_SysMon;
        private static Thread m_SysMonThread;
        private static Thread m_ServerMonitorThread;

        /// <summary>
        /// The order matters: StartListenForShutdownIfNotRunning creates m_SysMon, and
        /// StartMonitorSapsServerIfNotRunning then uses that instance as its thread target.
        /// </summary>
        internal static void StartSystemServicesIfNotRunning()
        {
            StartUdpAliveThreadIfNotRunning();
            StartListenForShutdownIfNotRunning();
            StartMonitorSapsServerIfNotRunning();
        }

        internal static void StopSystemServicesAndKillRiAppAndVCA()
        {
            StopSystemServices();

            // These kills run through static SystemMonitor methods, so they don't need the
            // m_SysMon instance that StopSystemServices has just cleared.
            LLEAPSimulatorUpdateService.UpdateService.SystemMonitor.ForceKillServerApp();
            LLEAPSimulatorUpdateService.UpdateService.SystemMonitor.ForceKillVCAStatic();
        }

        internal static void StopSystemServices()
        {
            Log.Info("Stopping system services previously handled by UpdateService");
            try
            {
                if (udpAliveServer != null)
                {
                    udpAliveServer.DisposeAliveListener();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error aborting udp alive server");
            }

            // Each disposal has its own try block, so an exception from the UDP server still lets
            // the system monitor listeners be disposed.
            try
            {
                if (m_SysMon != null)
                {
                    m_SysMon.DisposeShutDownSignalListener();
                    m_SysMon.DisposeAliveMessageListener();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error aborting system monitor");
            }
            
            // The fields are cleared even when disposal threw, so the next start call builds fresh
            // instances. The threads are not joined here.
            udpAliveThread = null;
            udpAliveServer = null;

            m_SysMonThread = null;
            m_ServerMonitorThread = null;
            m_SysMon = null;

            Log.Info("System services stopped");
        }

        private static void StartUdpAliveThreadIfNotRunning()
        {
            // A new server is created if any of the three checks fails, for example after
            // StopSystemServices has set the fields to null or after the thread has ended.
            if(udpAliveServer != null && udpAliveThread != null && udpAliveThread.IsAlive)
            {
                // not clear how to handle multiple threads of this type given the current design
                Log.Info("UDP alive thread already running, skipping start.");
                return;
            }       

            udpAliveServer = new UdpAliveServer();
            udpAliveServer.PropertyChanged += ServiceEventHandlerStatic.HandleEvent;
            
            Log.Info("Start alive thread");
            udpAliveThread = new Thread(new ThreadStart ( udpAliveServer.RespondToAliveRequests ));
            udpAliveThread.Start();     
        }

        private static void StartListenForShutdownIfNotRunning()
        {
            if(m_SysMon != null && m_SysMonThread != null && m_SysMonThread.IsAlive)
            {
                // not clear how to handle multiple threads of this type given the current design
                Log.Info("System monitor thread already running, skipping start.");
                return;
            }       

            // m_SysMon is created whatever the setting. If listenForShutdown is not "true",
            // m_SysMonThread stays null, so each later start call replaces m_SysMon again.
            m_SysMon = new LLEAPSimulatorUpdateService.UpdateService.SystemMonitor();
            m_SysMon.PropertyChanged += ServiceEventHandlerStatic.HandleEvent;

            // The value must be exactly "true". Both "True" and a missing key take the else
            // branch.
            if (ConfigurationManager.AppSettings.Get("listenForShutdown") == "true")
            {
                Log.Info("Start listening for shutdown requests");
                m_SysMonThread = new Thread(new ThreadStart(m_SysMon.WaitForShutDownSignal));
                m_SysMonThread.Start();
            }
            else
            {
                Log.Info("Listening for Shutdown disabled in configuration.");
            }
        }

        private static void StartMonitorSapsServerIfNotRunning()
        {
            if (m_ServerMonitorThread != null && m_ServerMonitorThread.IsAlive)
            {
                // not clear how to handle multiple threads of this type given the current design
                Log.Info("Server monitor thread already running, skipping start.");
                return;
            }

            // If either setting is exactly "true", the single heartbeat thread runs
            // m_SysMon.AliveMessageReceiver.
            if (ConfigurationManager.AppSettings.Get("monitorSAPSServer") == ("true") || ConfigurationManager.AppSettings.Get("monitorVoiceConfApp")==("true"))
            {
                Log.Info("Start UDP heart beat monitor");
                m_ServerMonitorThread = new Thread(new ThreadStart(m_SysMon.AliveMessageReceiver));
                m_ServerMonitorThread.Start();
            }
            else
            {
                Log.Info("Monitoring of SAPS Server disabled in configuration");
            }
        }

        internal static void TrySyncTime()
        {
            try
            {
                Log.Info("Try to sync time");
                // This sets w32time to demand start, starts the service, and then forces a resync.
                // The waits are 2, 4 and 4 seconds. WaitForExit with a timeout returns when the
                // time runs out and leaves the process running.
                Process.Start("cmd.exe", "/C sc config w32time start= demand").WaitForExit(2 * 1000);
                Process.Start("cmd.exe", "/C net start w32time").WaitForExit(4 * 1000);
                Process.Start("cmd.exe", "/C w32tm /resync /force").WaitForExit(4 * 1000);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error trying to sync time");
            }
            // This line runs after the try block, so "Time synced" is logged even after an
            // exception or a wait that timed out.
            Log.Info("Time synced");
        }
    }
}
