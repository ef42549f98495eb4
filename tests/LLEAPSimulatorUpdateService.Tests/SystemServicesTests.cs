using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using LLEAPSimulatorUpdateService.UpdateService;
using Xunit;

namespace LLEAPSimulatorUpdateService.Tests
{
    /// <summary>
    /// The system services that SystemServiceStatic runs in simulator mode, run here the way it runs them (each on
    /// its own thread, events to a PropertyChanged handler), with the settings of this test project's App.config.
    /// Nothing in the service sets the simulator mode, so they cannot be reached through the running service.
    /// </summary>
    public class SystemServicesTests
    {
        /// <summary>
        /// Events arrive on the service threads while the test reads them, hence a concurrent
        /// queue.
        /// </summary>
        private readonly ConcurrentQueue<string> _events = new ConcurrentQueue<string>();

        private void Record(object sender, PropertyChangedEventArgs e) => _events.Enqueue(e.PropertyName);

        private Thread Start(ThreadStart work)
        {
            // A background thread that never stops cannot keep the test process alive.
            var thread = new Thread(work) { IsBackground = true };
            thread.Start();
            return thread;
        }

        private void WaitFor(params string[] events)
        {
            var deadline = DateTime.Now.AddSeconds(10);
            // Polls every 50 ms for up to 10 s. The assert then names the events still missing.
            while (!events.All(_events.Contains) && DateTime.Now < deadline)
                Thread.Sleep(50);
            Assert.Equal(events.Where(e => !_events.Contains(e)), new string[0]);
        }

        [Fact]
        public void TheAliveServerAnswersWhoAsksForTheUpdateService()
        {
            var server = new UdpAliveServer();
            server.PropertyChanged += Record;
            var thread = Start(server.RespondToAliveRequests);
            using (var client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 15001)))
            {
                client.Client.ReceiveTimeout = 500;
                var question = Encoding.ASCII.GetBytes("ANY_SAPS_UPDATESERVICE?");
                string answer = null;
                // Sent up to 20 times with a 500 ms wait each, since the server thread may not
                // listen yet when the first question goes out.
                for (var i = 0; i < 20 && answer == null; i++)
                {
                    client.Send(question, question.Length, new IPEndPoint(IPAddress.Loopback, 15000));
                    try
                    {
                        var from = new IPEndPoint(IPAddress.Any, 0);
                        answer = Encoding.ASCII.GetString(client.Receive(ref from));
                    }
                    catch (SocketException)
                    {
                    }
                }
                // The answer is the host name of the machine running the update service.
                Assert.Equal(Dns.GetHostEntry("localhost").HostName, answer);

                // On stop, each client that asked is told that the update service is gone
                server.DisposeAliveListener();
                Assert.True(thread.Join(5000));
                WaitFor("AliveServerStopped");
                var sender = new IPEndPoint(IPAddress.Any, 0);
                string last;
                // Replies to earlier questions may still be queued. They are skipped until the
                // remove message arrives.
                do last = Encoding.ASCII.GetString(client.Receive(ref sender)); while (last == answer);
                Assert.Equal(answer + ":REMOVE", last);
            }
        }

        [Fact]
        public void EachShutdownSourceOfTheBaseboardBecomesItsShutdownEvent()
        {
            var monitor = new SystemMonitor();
            monitor.PropertyChanged += Record;
            var thread = Start(monitor.WaitForShutDownSignal);
            WaitFor("ShutdownListenerStarted");

            using (var baseboard = new TcpClient())
            {
                baseboard.Connect(IPAddress.Loopback, 5003);
                var stream = baseboard.GetStream();
                // Five packets give four shutdown events. The battery-status message (24) gives
                // none. SoM shutdown source 0 is the button and 1 the battery, while 2 and 3 give
                // the temperature and unknown events.
                byte power = 0x12, somShutdown = 36, batteryStatus = 24;
                foreach (var (message, source) in new[] { (somShutdown, 0), (batteryStatus, 1), (somShutdown, 1), (somShutdown, 3), (somShutdown, 2) })
                {
                    var packet = new DataPacket(1, 0, power, message, new[] { (byte)source }).SerializePacket();
                    stream.Write(packet, 0, packet.Length);
                }
                WaitFor("AcceptedConnection", "Shutdown_button", "Shutdown_battery", "Shutdown_temperature", "Shutdown_unknown");
            }
            WaitFor("AbortedConnection");
            Assert.Equal(4, _events.Count(e => e.StartsWith("Shutdown_")));

            // A baseboard that resets its connection, then connects again and asks for a shutdown
            using (var baseboard = new TcpClient())
            {
                baseboard.Connect(IPAddress.Loopback, 5003);
                // Waits until the second connection has been accepted, so that the reset hits a
                // connection the monitor holds.
                for (var i = 0; i < 100 && _events.Count(e => e == "AcceptedConnection") < 2; i++)
                    Thread.Sleep(50);
                // A linger time of 0 makes Close send a reset instead of an orderly close.
                baseboard.LingerState = new LingerOption(true, 0);
                baseboard.Client.Close();
            }
            using (var baseboard = new TcpClient())
            {
                baseboard.Connect(IPAddress.Loopback, 5003);
                var packet = new DataPacket(1, 0, 0x12, 36, new byte[] { 0 }).SerializePacket();
                baseboard.GetStream().Write(packet, 0, packet.Length);
                for (var i = 0; i < 100 && _events.Count(e => e == "Shutdown_button") < 2; i++)
                    Thread.Sleep(50);
            }
            // The listener has survived the reset and serves the next connection: one more button
            // shutdown, two in all.
            Assert.Equal(2, _events.Count(e => e == "Shutdown_button"));

            monitor.DisposeShutDownSignalListener();
            Assert.True(thread.Join(5000));
            WaitFor("ShutdownListenerStopped");
        }

        [Fact]
        public void TheSapsServerIsStartedAndRestartedWhenItsAliveMessagesStop()
        {
            // The SAPS server stand-in beside the service: it keeps its process id in a file and sends alive messages.
            var serverApp = Path.Combine(FolderManager.AssemblyDirectory, "ri_app.exe");
            var pidFile = Path.Combine(Path.GetTempPath(), "ri_app-" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(serverApp, "#!/usr/bin/env bash\necho $$ > \"" + pidFile + "\"\n" +
                                         "while :; do printf ri_app > /dev/udp/127.0.0.1/15002; sleep 0.2; done\n");
            Process.Start("chmod", "+x \"" + serverApp + "\"").WaitForExit();
            Func<string> pid = () => File.Exists(pidFile) ? File.ReadAllText(pidFile).Trim() : null;
            var monitor = new SystemMonitor();
            monitor.PropertyChanged += Record;
            var thread = Start(monitor.AliveMessageReceiver);
            try
            {
                WaitFor("SAPSServerMonitorStarted", "SAPSServerDownStart");
                for (var i = 0; i < 50 && pid() == null; i++)
                    Thread.Sleep(100);
                var first = pid();
                Assert.NotNull(first);
                // 2.5 s of steady alive messages must not cause a restart.
                Thread.Sleep(2500);
                Assert.DoesNotContain("SAPSServerDownRestart", _events);

                Process.Start("kill", first).WaitForExit();
                WaitFor("SAPSServerDownRestart", "TryKill_ri_app");
                for (var i = 0; i < 50 && pid() == first; i++)
                    Thread.Sleep(100);
                Assert.NotEqual(first, pid());
            }
            finally
            {
                monitor.DisposeAliveMessageListener();
                Assert.True(thread.Join(5000));
                if (pid() != null)
                    Process.Start("kill", pid()).WaitForExit();
                File.Delete(serverApp);
                File.Delete(pidFile);
            }
            WaitFor("SAPSServerMonitorStopped");
        }
    }
}
