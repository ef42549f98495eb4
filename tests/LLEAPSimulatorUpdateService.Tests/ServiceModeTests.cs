using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using OtpNet;
using Xunit;

namespace LLEAPSimulatorUpdateService.Tests
{
    public class ServiceModeTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own host folder and
        /// shares no state with the others.
        /// </summary>
        private readonly string host = Path.Combine(Path.GetTempPath(), "lleap-test-host-" + Guid.NewGuid().ToString("N"));

        private Process Host(string arguments)
        {
            var start = new ProcessStartInfo("bash", $"\"{Path.Combine(ServiceFixture.RepoRoot, "stubs", "host", "host.sh")}\" {arguments}") { UseShellExecute = false };
            start.EnvironmentVariables["LLEAP_HOST"] = host;
            return Process.Start(start);
        }

        [Fact]
        public void InstallRegistersTheServiceAndUninstallRemovesIt()
        {
            var registration = Path.Combine(host, "services", "LLEAPSimulatorUpdateService");
            Host("-install").WaitForExit();
            Assert.Contains("start= auto DisplayName= LLEAPSimulatorUpdateService depend= winmgmt/Tcpip", File.ReadAllText(registration));
            Host("-uninstall").WaitForExit();
            Assert.False(File.Exists(registration));
            Directory.Delete(host, true);
        }

        [Fact]
        public void MonoServiceStartsAndStopsTheService()
        {
            ServiceFixture.WaitForFreePort(ServiceFixture.Port);
            using (var process = Host("--service"))
            using (var http = new HttpClient { BaseAddress = new Uri(ServiceFixture.BaseAddress) })
            {
                var log = Path.Combine(host, "data", "Logs", "LLEAPSimulatorUpdateService.log");
                try
                {
                    // Polls once a second for up to 120 s until the log reports the start. If it
                    // never does, the loop just ends and the status call below fails.
                    for (var i = 0; i < 120 && !(File.Exists(log) && File.ReadAllText(log).Contains("started successfully")); i++)
                        Thread.Sleep(1000);
                    Assert.True(http.GetAsync("api/status").Result.IsSuccessStatusCode);

                    // The service runs on the host's C: drive, where the simulator records a proof of presence.
                    Host("--prove-presence").WaitForExit();
                    var verification = new HttpRequestMessage(HttpMethod.Get, "api/serverobject/checkphysicalverification");
                    verification.Headers.Add("X-TOTP-Code", new Totp(Base32Encoding.ToBytes(File.ReadAllText(Path.Combine(host, "totp_secret")).Trim())).ComputeTotp());
                    Assert.Equal("true", http.SendAsync(verification).Result.Content.ReadAsStringAsync().Result);

                    // service.lock holds the id of the service process. SIGTERM is the stop
                    // request the service must turn into a clean stop with exit code 0.
                    Process.Start("kill", "-TERM " + File.ReadAllText(Path.Combine(host, "service.lock")).Trim()).WaitForExit();
                    Assert.True(process.WaitForExit(60 * 1000));
                    Assert.Equal(0, process.ExitCode);
                    Assert.Contains("SetServiceStatus: Stopped", File.ReadAllText(log));
                }
                finally
                {
                    // A service that did not stop is ended, so that the next test finds the endpoint free.
                    if (!process.HasExited)
                        process.Kill();
                }
            }
            // Deleted only after the process has exited or been killed, so nothing still writes
            // into the folder.
            Directory.Delete(host, true);
        }
    }
}
