using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LLEAPSimulatorUpdateService.Tests
{
    /// <summary>The Windows host's side of Windows Update: the agent's catalog and the internet check's address.</summary>
    internal static class WinUpdateHost
    {
        public static string Modules(string host) => Path.Combine(host, "data", "LLEAPSimulatorUpdateService", "Modules");

        public static void WriteCatalog(string host, string json)
        {
            Directory.CreateDirectory(host);
            File.WriteAllText(Path.Combine(host, "wua_catalog.json"), json);
        }

        /// <summary>
        /// Reads the file again on each call, so it sees what the tools wrote back into the
        /// catalog.
        /// </summary>
        public static JArray Catalog(string host) => JArray.Parse(File.ReadAllText(Path.Combine(host, "wua_catalog.json")));

        /// <summary>
        /// The nullable casts make an entry without "installed" count as not installed instead of
        /// throwing. Only top-level entries are searched, not their "bundled" ones.
        /// </summary>
        public static bool Installed(string host, string id) => Catalog(host).Any(u => (string)u["id"] == id && (bool?)u["installed"] == true);

        /// <summary>Answers at the InternetCheckUrl of App.config until disposed.</summary>
        public static IDisposable Internet()
        {
            var internet = new HttpListener();
            // Only one listener can hold this prefix at a time. Start throws while another
            // listener in the process still holds it.
            internet.Prefixes.Add("http://127.0.0.1:8090/");
            internet.Start();
            // GetContext blocks until a request comes. Disposing the listener makes it throw one
            // of the two exceptions caught below, and that is the only way this loop ends.
            new Thread(() =>
            {
                try
                {
                    // Each request gets an empty answer with the default status 200. Only reaching
                    // the address matters to the check.
                    while (internet.IsListening)
                        internet.GetContext().Response.Close();
                }
                catch (HttpListenerException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
            }) { IsBackground = true }.Start();
            return internet;
        }
    }

    /// <summary>The exe's Windows Update tools, run through the Windows host stand-in.</summary>
    public class WinUpdateToolTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own empty host folder.
        /// </summary>
        private readonly string _host = Path.Combine(Path.GetTempPath(), "lleap-test-host-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            Directory.Delete(_host, true);
        }

        private (int exitCode, string output) Tool(string argument)
        {
            // The script path is quoted because the temporary folder may contain spaces.
            var start = new ProcessStartInfo("bash", $"\"{Path.Combine(ServiceFixture.RepoRoot, "stubs", "host", "host.sh")}\" {argument}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            start.EnvironmentVariables["LLEAP_HOST"] = _host;
            using (var process = Process.Start(start))
            {
                // Read all the output before waiting. A child blocked on a full output pipe would
                // never exit, and WaitForExit would hang.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        private string LogText => File.ReadAllText(Path.Combine(_host, "data", "Logs", "LLEAPSimulatorUpdateService.log"));

        [Fact]
        public void CheckWinUpdatesPrintsAndStoresTheUpdatesNotInstalled()
        {
            WinUpdateHost.WriteCatalog(_host, @"[
                { ""id"": ""a1"", ""title"": ""Cumulative Update (KB5000001)"", ""size"": 1000 },
                { ""id"": ""b2"", ""title"": ""Driver Set"", ""size"": 50, ""categories"": [ { ""id"": ""E140075D-8433-45C3-AD87-E72345B36078"", ""name"": ""Drivers"" } ] },
                { ""id"": ""c3"", ""title"": ""Old update (KB4000003)"", ""size"": 5, ""installed"": true } ]");

            using (WinUpdateHost.Internet())
            {
                var (exitCode, output) = Tool("-checkwinupdates");

                Assert.Equal(0, exitCode);
                var available = (JArray)JObject.Parse(output)["available"];
                // Only a1 is left: c3 is already installed, and b2 is in the Drivers category.
                Assert.Equal(new[] { "Cumulative Update (KB5000001)" }, available.Select(u => (string)u["title"]));
                Assert.Equal(1000, (long)available[0]["size"]);
                // The stored file holds exactly what was printed.
                Assert.Equal(output.Trim(), File.ReadAllText(Path.Combine(WinUpdateHost.Modules(_host), "winupdates_available.json")));
            }
        }

        [Fact]
        public void CheckWinUpdatesFailsWhenTheAgentFails()
        {
            WinUpdateHost.WriteCatalog(_host, "this is no catalog");

            using (WinUpdateHost.Internet())
            {
                var (exitCode, output) = Tool("-checkwinupdates");

                Assert.Equal(1, exitCode);
                Assert.Equal("Failed to check for updates", output.Trim());
                // A failed check stores nothing.
                Assert.False(File.Exists(Path.Combine(WinUpdateHost.Modules(_host), "winupdates_available.json")));
            }
        }

        [Fact]
        public void PerformWinUpdatesDownloadsAndInstallsThemWithTheirBundles()
        {
            WinUpdateHost.WriteCatalog(_host, @"[
                { ""id"": ""a1"", ""title"": ""Cumulative Update (KB5000001)"", ""size"": 1000 },
                { ""id"": ""b2"", ""title"": ""Defender platform (KB4052623)"", ""size"": 200,
                  ""bundled"": [ { ""id"": ""b2-1"", ""title"": ""Defender engine"", ""size"": 150 } ] } ]");

            // No internet listener is started here, and the tool still succeeds.
            var (exitCode, output) = Tool("-performwinupdates");

            Assert.Equal(0, exitCode);
            Assert.Equal("All ok", output.Trim());
            var catalog = WinUpdateHost.Catalog(_host);
            Assert.All(new[] { catalog[0], catalog[1], catalog[1]["bundled"][0] }, u => Assert.True((bool)u["installed"]));
            // Updates bundled in another one are downloaded and installed with it.
            Assert.True((bool)catalog[1]["bundled"][0]["downloaded"]);
        }

        [Fact]
        public void PerformWinUpdatesWithATitleInstallsOnlyTheMatchingUpdates()
        {
            WinUpdateHost.WriteCatalog(_host, @"[
                { ""id"": ""a1"", ""title"": ""Cumulative Update (KB5000001)"", ""size"": 1000 },
                { ""id"": ""d4"", ""title"": ""Security Intelligence Update for Microsoft Defender (KB2267602)"", ""size"": 300 } ]");

            // The lower-case filter matches "Defender" in the title, so titles are matched without
            // regard to case.
            var (exitCode, output) = Tool("-performwinupdates:defender");

            Assert.Equal(0, exitCode);
            Assert.Equal("All ok", output.Trim());
            Assert.True(WinUpdateHost.Installed(_host, "d4"));
            Assert.False(WinUpdateHost.Installed(_host, "a1"));
        }

        [Fact]
        public void AnUpdateThatNeedsARebootIsInstalledWithoutRebooting()
        {
            WinUpdateHost.WriteCatalog(_host, @"[
                { ""id"": ""a1"", ""title"": ""Cumulative Update (KB5000001)"", ""size"": 1000, ""reboot_required"": true } ]");

            var (exitCode, output) = Tool("-performwinupdates");

            Assert.Equal(0, exitCode);
            Assert.Equal("All ok", output.Trim());
            Assert.True(WinUpdateHost.Installed(_host, "a1"));
            Assert.Contains("NoReboot requested, so skipping reboot", LogText);
            Assert.DoesNotContain("Requesting reboot", LogText);
            // A reboot-required update must leave no shutdown request behind.
            Assert.False(File.Exists(Path.Combine(_host, "shutdown_requests")));
        }

        [Fact]
        public void AFailedInstallFailsTheTool()
        {
            WinUpdateHost.WriteCatalog(_host, @"[
                { ""id"": ""a1"", ""title"": ""Cumulative Update (KB5000001)"", ""size"": 1000, ""result_code"": ""orcFailed"", ""hresult"": ""0x80070643"" } ]");

            var (exitCode, output) = Tool("-performwinupdates");

            Assert.Equal(1, exitCode);
            Assert.Equal("Failed to perform updates", output.Trim());
            Assert.False(WinUpdateHost.Installed(_host, "a1"));
            // The HRESULT is logged as a signed int: 0x80070643 is 2147944003, minus 2^32 gives
            // -2147023293.
            Assert.Contains("Installation failed: " + unchecked((int)0x80070643), LogText);
        }

        [Fact]
        public void APassEndingLikeTheLastOneDoesNotRebootAgain()
        {
            // A Defender update that keeps failing with WU_E_ALL_UPDATES_FAILED: each pass asks for a system file scan and a reboot.
            WinUpdateHost.WriteCatalog(_host, @"[
                { ""id"": ""d4"", ""title"": ""Defender (KB2267602)"", ""size"": 300, ""result_code"": ""orcFailed"", ""hresult"": ""0x80240022"" } ]");
            const string same = "Content is same as last time, so we need to abort and not reboot again";

            Assert.Equal(1, Tool("-performwinupdates").exitCode);
            // The first pass has nothing to compare with, so it stores its result and goes on.
            Assert.Contains("No stored result from last update, so no risk of loop", LogText);
            Assert.DoesNotContain(same, LogText);
            var lastPass = JObject.Parse(File.ReadAllText(Path.Combine(WinUpdateHost.Modules(_host), "winupdates_last_pass.json")));
            Assert.Equal("d4", (string)lastPass["items"].Single()["id"]);
            // The stored result keeps each update's id and whether it succeeded.
            Assert.False((bool)lastPass["items"].Single()["success"]);

            Assert.Equal(1, Tool("-performwinupdates").exitCode);
            // The second pass ends like the first, so it aborts instead of rebooting again.
            Assert.Contains(same, LogText);
            // One line per pass: the second pass still ran its scan before aborting.
            Assert.Equal(2, File.ReadAllLines(Path.Combine(_host, "sfc_scans")).Length);
        }

        [Fact]
        public void ParseWinUpdateFollowsTheLogAsItGrows()
        {
            Directory.CreateDirectory(_host);
            var log = Path.Combine(_host, "WindowsUpdate.log");
            File.WriteAllText(log, string.Join("\r\n", WinUpdateLogParserTests.Lines));

            var (exitCode, output) = Tool("-parsewinupdate:" + log);

            Assert.Equal(0, exitCode);
            var blocks = output.Split(new[] { "------------------------------------------" }, StringSplitOptions.RemoveEmptyEntries)
                .Select(b => b.Replace("\t", "").Trim()).ToList();
            // The tool prints one block per report while it reads the log.
            Assert.Equal(30, blocks.Count);
            // The first block counts nothing, not even the search the first line starts.
            Assert.Equal("Searches: 0\nDownloads: 0 / 0 / 0\nInstalls: 0 / 0\nUpdatesFound: 0\nInstalling:", blocks.First());
            Assert.Equal("Searches: 0\nDownloads: 2 / 0 / 2\nInstalls: 1 / 1\nUpdatesFound: 2\nInstalling: Security Update (KB5000001)", blocks.Last());
        }
    }

    public class WinUpdateLogParserTests
    {
        // A short WindowsUpdate.log: a search finding 2 updates, their downloads, and an install run of both.
        internal static readonly string[] Lines =
        {
            "2026-01-12\t10:15:02:123\t 996\t1a3c\tAgent\t** START **  Agent: Finding updates [CallerId = AutomaticUpdates]",
            "2026-01-12\t10:15:30:456\t 996\t1a3c\tAgent\t  * Found 2 updates and 85 categories in search; evaluated appl. rules of 1904 out of 3204 deployed entities",
            "2026-01-12\t10:15:30:457\t 996\t1a3c\tAgent\t**  END  **  Agent: Finding updates [CallerId = AutomaticUpdates]",
            "2026-01-12\t10:15:31:001\t 996\t1a3c\tDnldMgr\t***********  DnldMgr: New download job [UpdateId = {A1}.201]  ***********",
            "2026-01-12\t10:15:31:002\t 996\t1a3c\tDnldMgr\t***********  DnldMgr: New download job [UpdateId = {B2}.201]  ***********",
            "2026-01-12\t10:16:02:010\t 996\t1a3c\tReport\tREPORT EVENT: {E1}\t2026-01-12 10:16:02:010+0100\t1\t162 [AGENT_DOWNLOAD_SUCCEEDED]\t101\t{A1}\t201\t0\tAutomaticUpdates\tSuccess\tContent Download\tDownload succeeded.",
            "2026-01-12\t10:16:09:010\t 996\t1a3c\tReport\tREPORT EVENT: {E2}\t2026-01-12 10:16:09:010+0100\t1\t162 [AGENT_DOWNLOAD_SUCCEEDED]\t101\t{B2}\t201\t0\tAutomaticUpdates\tSuccess\tContent Download\tDownload succeeded.",
            "2026-01-12\t10:17:00:000\t 996\t1a3c\tAgent\t** START **  Agent: Installing updates [CallerId = AutomaticUpdates]",
            "2026-01-12\t10:17:01:000\t 996\t1a3c\tReport\tREPORT EVENT: {E3}\t2026-01-12 10:17:01:000+0100\t1\t182 [AGENT_INSTALLING_STARTED]\t101\t{A1}\t201\t0\tAutomaticUpdates\tSuccess\tContent Install\tInstallation Started: Windows has started installing the following update: Security Update (KB5000001)",
            "2026-01-12\t10:17:40:000\t 996\t1a3c\tReport\tREPORT EVENT: {E4}\t2026-01-12 10:17:40:000+0100\t1\t183 [AGENT_INSTALLING_SUCCEEDED]\t101\t{A1}\t201\t0\tAutomaticUpdates\tSuccess\tContent Install\tInstallation Successful: Windows successfully installed the following update: Security Update (KB5000001)",
            "2026-01-12\t10:17:41:000\t 996\t1a3c\tReport\tREPORT EVENT: {E5}\t2026-01-12 10:17:41:000+0100\t1\t182 [AGENT_INSTALLING_STARTED]\t101\t{B2}\t201\t0\tAutomaticUpdates\tSuccess\tContent Install\tInstallation Started: Windows has started installing the following update: Servicing Stack Update (KB5000002)"
        };

        [Fact]
        public void TheCountsFollowTheFractionOfTheLogRead()
        {
            var log = Path.GetTempFileName();
            File.WriteAllText(log, string.Join("\r\n", Lines));
            var parser = new WinUpdateLogParser();
            try
            {
                // The first 2 lines: a search running that has found 2 updates.
                parser.Parse(log, 2.5f / Lines.Length);
                // A START without its END counts as a running search. -1 means no install has
                // started.
                Assert.Equal((1, 2, 0, -1), (parser.NumCurrentSearches, parser.UpdatesFound, parser.CountDownloads(), parser.GetCurrentInstallIndex()));

                // The first 6 lines: the search is over, 2 downloads started and 1 done.
                parser.Parse(log, 6.5f / Lines.Length);
                Assert.Equal((0, 2, 1, 1), (parser.NumCurrentSearches, parser.CountDownloads(), parser.CountDownloadsInProgress(), parser.CountDownloadsDone()));

                // All of it: both downloaded, the first update installed and the second installing.
                parser.Parse(log, 1);
                Assert.Equal((2, 0, 2), (parser.CountDownloads(), parser.CountDownloadsInProgress(), parser.CountDownloadsDone()));
                // The index counts from 0: 1 is the second update, started after the first
                // succeeded.
                Assert.Equal((1, 1, "Servicing Stack Update (KB5000002)"), (parser.GetCurrentInstallIndex(), parser.CountInstalled(), parser.GetCurrentInstallName()));
            }
            finally
            {
                File.Delete(log);
            }
        }
    }

    /// <summary>The Windows Update endpoints of the running service.</summary>
    [Collection("service")]
    public class WinUpdateServiceTests
    {
        private readonly ServiceFixture _service;

        public WinUpdateServiceTests(ServiceFixture service)
        {
            _service = service;
        }

        // The service checks for updates once it is idle after its start, 30 s in; wait for that check to be over.
        private void WaitForTheStartUpCheck()
        {
            // Waits up to 90 s and goes on silently if neither message shows up.
            for (var i = 0; i < 90 && !_service.LogText.Contains("Finished checking for updates") && !_service.LogText.Contains("Done checking for windows updates"); i++)
                Thread.Sleep(1000);
        }

        // Dates as the service wrote them.
        private JObject Status() => JsonConvert.DeserializeObject<JObject>(_service.Http.GetStringAsync("api/status").Result,
            new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });

        // With a content type on the empty body: Mono's self-host does not answer a POST whose empty body has none.
        private HttpResponseMessage Post(string path) => _service.Send(HttpMethod.Post, path, new StringContent(""));

        [Fact]
        public void CheckWinUpdatesRunsInTheBackgroundAndStatusShowsWhatItFound()
        {
            WaitForTheStartUpCheck();
            WinUpdateHost.WriteCatalog(_service.HostFolder, @"[
                { ""id"": ""e5"", ""title"": ""Cumulative Update (KB5000005)"", ""size"": 1000 },
                { ""id"": ""f6"", ""title"": ""Servicing Stack Update (KB5000006)"", ""size"": 300 } ]");
            var file = Path.Combine(WinUpdateHost.Modules(_service.HostFolder), "winupdates_available.json");
            // One second back, because the service may keep the check time only to the second.
            var asked = DateTime.Now.AddSeconds(-1);

            using (WinUpdateHost.Internet())
            {
                Assert.True(Post("api/status/checkwinupdates").IsSuccessStatusCode);

                // api/status shows the search of the summary that it held before this call, so it may take two calls.
                JObject status = null;
                // The sleep runs after each call that did not break, so the wait is at most about
                // 30 s.
                for (var i = 0; i < 30; i++, Thread.Sleep(1000))
                {
                    status = Status();
                    var available = status["servicing_status"]["windows_updates_available"];
                    // Both conditions must hold: the new summary has arrived, and the search time
                    // shown is the one of this summary.
                    if (available.Type == JTokenType.Object && (int)available["count"] == 2
                        && (string)status["last_win_update_search"] == DateTime.Parse((string)available["date_checked"]).ToString("yyyy-MM-ddTHH:mm:ss"))
                        break;
                }

                var summary = status["servicing_status"]["windows_updates_available"];
                Assert.Equal(new[] { "Cumulative Update (KB5000005)", "Servicing Stack Update (KB5000006)" }, summary["titles"].Select(t => (string)t));
                // 1000 + 300.
                Assert.Equal(1300, (long)summary["total_size"]);
                var checkedAt = DateTime.Parse((string)summary["date_checked"]);
                Assert.Equal(checkedAt.ToString("yyyy-MM-ddTHH:mm:ss"), (string)status["last_win_update_search"]);
                // The time of the check, not of the status call.
                Assert.InRange(checkedAt, asked, File.GetLastWriteTime(file).AddSeconds(1));
            }
        }

        [Fact]
        public void WindowsUpdateNeedsTheInternetAndThenInstallsTheUpdates()
        {
            WaitForTheStartUpCheck();
            WinUpdateHost.WriteCatalog(_service.HostFolder, @"[
                { ""id"": ""g7"", ""title"": ""Cumulative Update (KB5000007)"", ""size"": 1000 } ]");
            var schedule = Path.Combine(WinUpdateHost.Modules(_service.HostFolder), "installation.schedule.json");
            File.WriteAllText(schedule, @"{ ""scheduled"": [ { ""idmodule"": ""SimPad"" } ] }");
            File.WriteAllText(Path.Combine(_service.HostFolder, "windows_license"), "Licensed");
            try
            {
                // Not while an installation has steps still to run.
                Assert.Equal(HttpStatusCode.Conflict, Post("api/install/windowsupdate").StatusCode);
                // The refused call leaves the pending schedule as it was.
                Assert.Contains("SimPad", File.ReadAllText(schedule));
                File.Delete(schedule);

                Assert.Equal(HttpStatusCode.Conflict, Post("api/install/windowsupdate").StatusCode);
                // With no schedule left, the lack of an internet answer is what refuses the call.
                Assert.Contains("NoInternetConnectionException", _service.LogText);
                Assert.False(WinUpdateHost.Installed(_service.HostFolder, "g7"));

                using (WinUpdateHost.Internet())
                {
                    // The listener only needs to answer during this call; the install goes on
                    // after it is disposed.
                    Assert.Equal(HttpStatusCode.OK, Post("api/install/windowsupdate?includeWindowsActivation=true").StatusCode);
                }
                for (var i = 0; i < 30 && !_service.LogText.Contains("Windows successfully activated"); i++)
                    Thread.Sleep(1000);

                Assert.True(WinUpdateHost.Installed(_service.HostFolder, "g7"));
                Assert.Contains("Windows successfully activated", _service.LogText);
                Assert.Equal("Idle", (string)Status()["status"]);
            }
            finally
            {
                // The service is shared by the "service" collection, so the schedule is cleared
                // even when an assert fails.
                _service.Send(HttpMethod.Delete, "api/install/clearschedule");
                File.Delete(Path.Combine(_service.HostFolder, "windows_license"));
            }
        }

        [Fact]
        public void TheAutomaticUpdatePolicyIsReadAndSet()
        {
            // A machine where no policy has been set has no policy key.
            Directory.Delete(Path.Combine(_service.HostFolder, "registry", "LocalMachine", "software", "policies", "microsoft", "windows", "windowsupdate", "au"), true);
            // A plain call is refused; only calls made through Send are answered.
            Assert.Equal(HttpStatusCode.Unauthorized, _service.Http.GetAsync("api/windows-update/status").Result.StatusCode);
            // With no policy key, AUOptions comes back as JSON null.
            Assert.Equal(JTokenType.Null, JObject.Parse(_service.Send(HttpMethod.Get, "api/windows-update/status").Content.ReadAsStringAsync().Result)["AUOptions"].Type);

            var set = Post("api/windows-update/update/3");

            Assert.Equal(HttpStatusCode.OK, set.StatusCode);
            Assert.Equal(3, (int)JObject.Parse(_service.Send(HttpMethod.Get, "api/windows-update/status").Content.ReadAsStringAsync().Result)["AUOptions"]);
        }
    }

    /// <summary>An installation left scheduled with Windows servicing, resumed when the service starts.</summary>
    public class WinUpdateScheduleTests
    {
        [Fact]
        public void TheServicingRunsBeforeThePackagesAndTriesToActivateWindows()
        {
            using (var service = new ServiceFixture(host =>
            {
                WinUpdateHost.WriteCatalog(host, @"[ { ""id"": ""h8"", ""title"": ""Cumulative Update (KB5000008)"", ""size"": 1000 } ]");
                File.WriteAllText(Path.Combine(host, "windows_license"), "Notification");
                Directory.CreateDirectory(WinUpdateHost.Modules(host));
                File.WriteAllText(Path.Combine(WinUpdateHost.Modules(host), "installation.schedule.json"),
                    @"{ ""start"": ""2026-01-12T10:00:00"", ""scheduled"": [ { ""idmodule"": ""SimPad"" } ],
                        ""servicing"": { ""winupdates"": true, ""windowsLicenseActivation"": true } }");
            }))
            {
                JToken result = null;
                // lastinstall is null until the resumed installation is over. Waits up to 150 s.
                for (var i = 0; i < 150 && (result == null || result.Type == JTokenType.Null); i++, Thread.Sleep(1000))
                    result = JToken.Parse(service.Send(HttpMethod.Get, "api/status/lastinstall").Content.ReadAsStringAsync().Result);

                Assert.Equal("SimPad", (string)result["executed"].Single()["idmodule"]);
                Assert.True(WinUpdateHost.Installed(service.HostFolder, "h8"));
                // A refused activation leaves the license state as it was.
                Assert.Equal("Notification", File.ReadAllText(Path.Combine(service.HostFolder, "windows_license")).Trim());
                var log = service.LogText;
                // Splitting on the text gives one more piece than it has matches, so this means 5
                // activation attempts.
                Assert.Equal(5, log.Split(new[] { "Run windows license activation" }, StringSplitOptions.None).Length - 1);
                var updated = log.IndexOf("Windows Update Success");
                var refused = log.IndexOf("Were not able to activate Windows license");
                var installing = log.IndexOf("Installing module SimPad");
                // IndexOf gives -1 for a missing message, so the first check also requires the
                // update success to be logged. The order is servicing first, then the refused
                // activation, then the packages.
                Assert.True(0 <= updated && updated < refused && refused < installing, $"{updated} {refused} {installing}");
            }
        }
    }
}
