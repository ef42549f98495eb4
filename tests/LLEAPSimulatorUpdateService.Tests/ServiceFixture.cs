using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using OtpNet;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

// One service at a time: they all listen on the endpoint of App.config.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("LLEAPSimulatorUpdateService.Tests.ByName", "LLEAPSimulatorUpdateService.Tests")]
[assembly: TestCaseOrderer("LLEAPSimulatorUpdateService.Tests.ByName", "LLEAPSimulatorUpdateService.Tests")]

namespace LLEAPSimulatorUpdateService.Tests
{
    /// <summary>
    /// Runs the built exe as a user does: through the Windows host stand-in (stubs/host/host.sh -cl), in a host
    /// folder of its own, and stops it with Q at the end. A virtual simulator, unless a derived fixture asks for a
    /// physical one (LLEAP_PHYSICAL=1) and prepares the host folder before the start.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        /// <summary>
        /// The fixed endpoint the service listens on; the port parsed from it is 8080.
        /// </summary>
        public const string BaseAddress = "http://127.0.0.1:8080/";
        public static readonly int Port = new Uri(BaseAddress).Port;
        private readonly Process _process;
        private readonly StringBuilder _output = new StringBuilder();

        /// <summary>
        /// A host folder per fixture, deleted in Dispose.
        /// </summary>
        public string HostFolder { get; } = Path.Combine(Path.GetTempPath(), "lleap-test-host-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// 20 random bytes give a 32-character Base32 secret, 160 bits at 5 bits per character.
        /// </summary>
        public string Secret { get; } = Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(20));
        public HttpClient Http { get; } = new HttpClient { BaseAddress = new Uri(BaseAddress), Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>
        /// Walks up from the test output folder to the folder holding the project file.
        /// </summary>
        public static string RepoRoot
        {
            get
            {
                var dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(dir, "LLEAPSimulatorUpdateService.csproj")))
                    dir = Path.GetDirectoryName(dir.TrimEnd('/'));
                return dir;
            }
        }

        public ServiceFixture() : this(null)
        {
        }

        /// <summary>Starts the service after prepareHost and Prepare have put what a test needs into the host folder.</summary>
        internal ServiceFixture(Action<string> prepareHost, bool physical = false)
        {
            prepareHost?.Invoke(HostFolder);
            // A virtual call from the constructor: a derived override runs before the derived
            // constructor body.
            Prepare();
            WaitForFreePort(Port);
            var start = new ProcessStartInfo("bash", $"\"{Path.Combine(RepoRoot, "stubs", "host", "host.sh")}\" -cl")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            start.EnvironmentVariables["LLEAP_HOST"] = HostFolder;
            start.EnvironmentVariables["LLEAP_TOTP_SECRET"] = Secret;
            start.EnvironmentVariables["LLEAP_PHYSICAL"] = physical ? "1" : "0";
            // Set from the output handler by the first "started" line.
            var started = new ManualResetEvent(false);
            _process = Process.Start(start);
            _process.OutputDataReceived += (s, e) =>
            {
                lock (_output) _output.AppendLine(e.Data);
                if (e.Data != null && e.Data.Contains("started, enter Q to stop")) started.Set();
            };
            _process.ErrorDataReceived += (s, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            // Two minutes for the start; the exception carries the console output and the service
            // log.
            if (!started.WaitOne(TimeSpan.FromMinutes(2)))
            {
                var log = File.Exists(LogPath) ? File.ReadAllText(LogPath) : "";
                // Stop what was started, so that the next fixture finds the endpoint and the baseboard's ports free.
                Dispose();
                // The output is read under the lock the handlers append under.
                lock (_output) throw new TimeoutException("The service did not start:\n" + _output + log);
            }
        }

        protected virtual void Prepare()
        {
        }

        /// <summary>
        /// A code for the current time step of the shared secret.
        /// </summary>
        public string Code() => new Totp(Base32Encoding.ToBytes(Secret)).ComputeTotp();

        public HttpResponseMessage Send(HttpMethod method, string path, HttpContent content = null, string code = null)
        {
            var request = new HttpRequestMessage(method, path) { Content = content };
            // A given code lets a test send one of its own instead of a fresh one.
            request.Headers.Add("X-TOTP-Code", code ?? Code());
            return Http.SendAsync(request).Result;
        }

        private string LogPath => Path.Combine(HostFolder, "data", "Logs", "LLEAPSimulatorUpdateService.log");

        public string LogText => File.ReadAllText(LogPath);

        /// <summary>Waits until no process holds the port: the process of a test before may still be stopping.</summary>
        public static void WaitForFreePort(int port)
        {
            // At most 240 tries at 500 ms, 2 minutes.
            for (var i = 0; i < 240; i++)
            {
                var listener = new TcpListener(IPAddress.Any, port);
                // With ReuseAddress, sockets of a stopped process left in TIME_WAIT do not count
                // as in use; only a live listener does.
                listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                try
                {
                    listener.Start();
                    listener.Stop();
                    return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(500);
                }
            }
            throw new TimeoutException($"Port {port} stays in use");
        }

        public virtual void Dispose()
        {
            // Q first; the process is killed if it has not exited within 60 s.
            _process.StandardInput.WriteLine("q");
            if (!_process.WaitForExit(60 * 1000))
            {
                _process.Kill();
                _process.WaitForExit();
            }
            // Deleted only once the process has exited.
            Directory.Delete(HostFolder, true);
        }
    }

    /// <summary>The tests in the order of their names: the same in every clone, wherever it lies.</summary>
    public class ByName : ITestCollectionOrderer, ITestCaseOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections) =>
            collections.OrderBy(c => c.DisplayName, StringComparer.Ordinal);

        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase =>
            testCases.OrderBy(t => t.DisplayName, StringComparer.Ordinal);
    }

    /// <summary>
    /// Classes of the "service" collection share one ServiceFixture.
    /// </summary>
    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
