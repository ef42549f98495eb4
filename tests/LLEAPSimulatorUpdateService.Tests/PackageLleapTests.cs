using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using OtpNet;
using Xunit;
using static LLEAPSimulatorUpdateService.Tests.PackageFiles;

namespace LLEAPSimulatorUpdateService.Tests
{
    /// <summary>
    /// LLEAP's own package: the service installed in a folder of the host restarts from its temp copy to let the
    /// installer replace it, and the next start of the installed service shows the new version.
    /// </summary>
    public class PackageLleapTests : IDisposable
    {
        /// <summary>
        /// A host folder of its own: this test needs an installed copy of the service that the
        /// installer can replace.
        /// </summary>
        private readonly string _host = Path.Combine(Path.GetTempPath(), "lleap-test-host-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// 20 random bytes; the service gets the secret through LLEAP_TOTP_SECRET and every request
        /// carries a code from it.
        /// </summary>
        private readonly string _secret = Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(20));
        private readonly HttpClient _http = new HttpClient { BaseAddress = new Uri(ServiceFixture.BaseAddress), Timeout = TimeSpan.FromSeconds(30) };
        private readonly string _installed;
        private Process _process;
        /// <summary>
        /// Counts "started" lines from the installed service and from its temp copy alike, since
        /// both write to the same console.
        /// </summary>
        private int _starts;
        private readonly StringBuilder _output = new StringBuilder();

        public PackageLleapTests()
        {
            _installed = Path.Combine(_host, "Program Files", "Zalrevel Medical", "SimSW Server", "LLEAPSimulatorUpdateService");
            Directory.CreateDirectory(_installed);
            // The installer overwrites these copies, never the build output itself.
            foreach (var file in Directory.GetFiles(Path.Combine(ServiceFixture.RepoRoot, "bin", "Debug", "net48")))
                File.Copy(file, Path.Combine(_installed, Path.GetFileName(file)));
            Trust(_host);
        }

        public void Dispose()
        {
            Stop();
            // The installed service and its temp copy both run from the host folder.
            Process.Start("pkill", $"-KILL -f \"{_host}\"").WaitForExit();
            // Only after both processes are killed can the folder be deleted.
            Directory.Delete(_host, true);
        }

        private string Log => File.ReadAllText(Path.Combine(_host, "data", "Logs", "LLEAPSimulatorUpdateService.log"));

        private void Start()
        {
            // The service of a test before may still hold the port.
            ServiceFixture.WaitForFreePort(ServiceFixture.Port);
            var start = new ProcessStartInfo("bash", $"\"{Path.Combine(ServiceFixture.RepoRoot, "stubs", "host", "host.sh")}\" -cl")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            start.EnvironmentVariables["LLEAP_HOST"] = _host;
            start.EnvironmentVariables["LLEAP_TOTP_SECRET"] = _secret;
            start.EnvironmentVariables["LLEAP_EXE"] = Path.Combine(_installed, "LLEAPSimulatorUpdateService.exe");
            _process = Process.Start(start);
            // The handlers run on pool threads: the count is incremented atomically and the output
            // is appended under its lock.
            _process.OutputDataReceived += (s, e) => { lock (_output) _output.AppendLine(e.Data); if (e.Data != null && e.Data.Contains("started, enter Q to stop")) Interlocked.Increment(ref _starts); };
            _process.ErrorDataReceived += (s, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            // Waits for one more start than counted so far.
            WaitForStarts(_starts + 1);
        }

        private void WaitForStarts(int starts)
        {
            // At most 240 × 500 ms = 2 minutes.
            for (var i = 0; i < 240 && _starts < starts; i++)
                Thread.Sleep(500);
            // Equality, not at least: an unexpected extra start fails too, with the console output
            // in the message.
            Assert.True(starts == _starts, $"{_starts} starts of {starts}:\n{_output}");
        }

        // Q stops whichever service process reads the console (the temp copy inherits it).
        private void Stop()
        {
            if (_process == null)
                return;
            try
            {
                _process.StandardInput.WriteLine("q");
            }
            catch (IOException)
            {
                // Nothing reads the console any more.
            }
            // The process that got Q may not be the one listening, so the API is polled for up to
            // 60 s until it stops answering.
            for (var i = 0; i < 60 && Listening(); i++)
                Thread.Sleep(1000);
            _process.WaitForExit(10000);
            _process = null;
        }

        private bool Listening()
        {
            try
            {
                // Any response counts as listening; a refused connection surfaces from Result as
                // an AggregateException.
                return _http.GetAsync("api/status").Result != null;
            }
            catch (AggregateException)
            {
                return false;
            }
        }

        private HttpResponseMessage Send(HttpMethod method, string path, HttpContent content)
        {
            var request = new HttpRequestMessage(method, path) { Content = content };
            request.Headers.Add("X-TOTP-Code", new Totp(Base32Encoding.ToBytes(_secret)).ComputeTotp());
            return _http.SendAsync(request).Result;
        }

        [Fact]
        public void LleapRestartsFromItsTempCopyToInstallAndTheInstalledServiceShowsTheNewVersion()
        {
            var build = Path.Combine(Folder, "lleap-build");
            Directory.CreateDirectory(build);
            var payload = Path.Combine(build, "SimSW.exe");
            // The installer writes its version into ServerVersion.txt of the installed folder,
            // which is how the test sees the install land.
            File.Copy(Sign(Installer("SimSW", "7.4.0.2", "SimSW", versionFile: Path.Combine(_installed, "ServerVersion.txt"))), payload, true);
            // Writes LLEAP.manifest.json into the build folder, with firmware taken from the same
            // folder.
            Run("bash", $"\"{Path.Combine(ServiceFixture.RepoRoot, "stubs", "host", "host.sh")}\" -createmanifest \"-base:{build}\" -file:SimSW.exe \"-firmware:{build}\"",
                environment: "LLEAP_HOST=" + _host);
            Start();

            Assert.Equal(HttpStatusCode.Created, Send(HttpMethod.Put, "api/upload/LLEAP/manifest",
                Files(Tuple.Create("LLEAP.manifest.json", File.ReadAllBytes(Path.Combine(build, "LLEAP.manifest.json"))))).StatusCode);
            Assert.Equal(HttpStatusCode.Created, Send(HttpMethod.Put, "api/upload/LLEAP/payload", Files(Tuple.Create("SimSW.exe", File.ReadAllBytes(payload)))).StatusCode);
            // The install is started only once the log shows the installation lock.
            WaitForInstallationLock(() => Log);
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Post, "api/install/start/LLEAP", new StringContent("")).StatusCode);

            // The second start is the service relaunched from its temp copy.
            WaitForStarts(2);
            // Polls up to 120 s for the installer to finish.
            for (var i = 0; i < 120 && !Log.Contains("Installation finished"); i++)
                Thread.Sleep(1000);
            var log = Log;
            Assert.Contains("Start process from installer location: " + Path.Combine(_host, "data", "LLEAPSimulatorUpdateService", "Temp", "LLEAPSimulatorUpdateService.exe"), log);
            Assert.Contains("We already running from command line", log);
            Assert.Contains("Installation finished", log);
            Assert.Equal("7.4.0.2", File.ReadAllText(Path.Combine(_installed, "ServerVersion.txt")));

            // The reboot that follows: the installed service starts again.
            Stop();
            // Start now waits for a third start, the installed service with the new version.
            Start();
            // Status is read without a TOTP code.
            var status = JObject.Parse(_http.GetStringAsync("api/status").Result);
            Assert.Contains(status["modules"], m => (string)m["idmodule"] == "LLEAP" && (string)m["version"] == "7.4.0.2");
        }
    }
}
