using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using LLEAPSimulatorUpdateService.UpdateService;
using NAudio.Wave;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LLEAPSimulatorUpdateService.Tests
{
    /// <summary>
    /// The system actions of api/serverobject and api/service-user on the running service, with the Windows host
    /// stand-in playing the simulator (a virtual one).
    /// </summary>
    [Collection("service")]
    public class SystemTests
    {
        private readonly ServiceFixture _service;

        public SystemTests(ServiceFixture service)
        {
            _service = service;
        }

        /// <summary>
        /// On Linux the Windows path is not rooted, so it becomes a single folder named
        /// "C:\LMSettings" inside the host folder.
        /// </summary>
        private string LmSettings => Path.Combine(_service.HostFolder, @"C:\LMSettings");

        private HttpResponseMessage Call(HttpMethod method, string path, string json = "")
        {
            // Only a POST carries a body, as UTF-8 JSON.
            return _service.Send(method, path, method == HttpMethod.Post ? new StringContent(json, Encoding.UTF8, "application/json") : null);
        }

        private string Get(string path)
        {
            var response = Call(HttpMethod.Get, path);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return response.Content.ReadAsStringAsync().Result;
        }

        private string Post(string path, string json = "")
        {
            var response = Call(HttpMethod.Post, path, json);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return response.Content.ReadAsStringAsync().Result;
        }

        private void Run(string file, string arguments, params (string, string)[] environment)
        {
            var start = new ProcessStartInfo(file, arguments) { UseShellExecute = false };
            foreach (var (name, value) in environment)
                start.EnvironmentVariables[name] = value;
            using (var process = Process.Start(start))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }

        /// <summary>Someone at the simulator proves to be there, as the host stand-in plays it.</summary>
        private void ProvePresence()
        {
            Run("bash", $"\"{Path.Combine(ServiceFixture.RepoRoot, "stubs", "host", "host.sh")}\" --prove-presence",
                ("LLEAP_HOST", _service.HostFolder), ("LLEAP_TOTP_SECRET", _service.Secret));
        }

        private void SetRegistryValue(string key, string name, string value)
        {
            // The escaped quotes reach csharp as @"key" and "name". MONO_REGISTRY_PATH puts the
            // value in the host folder's registry, where the service is expected to find it.
            Run("csharp", $"-e \"Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@\\\"{key}\\\").SetValue(\\\"{name}\\\", \\\"{value}\\\");\"",
                ("MONO_REGISTRY_PATH", Path.Combine(_service.HostFolder, "registry")));
        }

        /// <summary>
        /// Timeout is in milliseconds, 10 s here.
        /// </summary>
        private static string Script(string batch) => JObject.FromObject(new { Script = ScriptRunner.Encrypt(batch), Timeout = 10000 }).ToString();

        [Fact]
        public void PhysicalVerificationHoldsOnlyForAFreshProofAtTheSimulator()
        {
            Directory.CreateDirectory(LmSettings);
            // A proof 6 minutes old counts as stale. Both the check and the service-user endpoints
            // refuse it.
            File.WriteAllText(Path.Combine(LmSettings, "PhysicalVerification.txt"), DateTime.UtcNow.AddMinutes(-6).ToString("o"));
            Assert.Equal("false", Get("api/serverobject/checkphysicalverification"));
            var refused = Call(HttpMethod.Get, "api/service-user/exists");
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            Assert.Contains("Physical verification failed", refused.Content.ReadAsStringAsync().Result);

            ProvePresence();
            Assert.Equal("true", Get("api/serverobject/checkphysicalverification"));
        }

        [Fact]
        public void TheServiceUserIsCreatedEnabledDisabledAndGivenRemoteAccess()
        {
            ProvePresence();
            var account = Path.Combine(_service.HostFolder, "users", "ServiceUser");
            // Deleted first, so that create starts from an absent account.
            File.Delete(account);

            Assert.Equal("true", Post("api/service-user/create", "\"First pass 1\""));
            Assert.Equal("true", Get("api/service-user/exists"));
            Assert.Equal("true", Get("api/service-user/status"));
            Assert.Equal("true", Post("api/service-user/status/false"));
            Assert.Equal("false", Get("api/service-user/status"));
            Assert.Equal("true", Post("api/service-user/status/true"));
            Assert.Equal("true", Get("api/service-user/status"));

            var before = File.ReadAllText(account);
            Assert.Equal("true", Post("api/service-user/change-password", "\"Second pass 2\""));
            Assert.NotEqual(before, File.ReadAllText(account));
            Assert.Equal("true", Post("api/service-user/setremoteaccess", "\"Remote pass 3\""));
            Assert.Contains("group=Remote Desktop Users", File.ReadAllLines(account));
        }

        [Fact]
        public void AnAbsentServiceUserIsReportedAndNotChanged()
        {
            ProvePresence();
            File.Delete(Path.Combine(_service.HostFolder, "users", "ServiceUser"));

            Assert.Equal("false", Get("api/service-user/exists"));
            foreach (var refused in new[]
            {
                Call(HttpMethod.Get, "api/service-user/status"),
                Call(HttpMethod.Post, "api/service-user/change-password", "\"New pass 1\""),
                Call(HttpMethod.Post, "api/service-user/status/true"),
                Call(HttpMethod.Post, "api/service-user/setremoteaccess", "\"New pass 1\"")
            })
            {
                Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
                Assert.Contains("Service user is not present", refused.Content.ReadAsStringAsync().Result);
            }
            Assert.False(File.Exists(Path.Combine(_service.HostFolder, "users", "ServiceUser")));
        }

        [Fact]
        public void AScriptRunsAndGivesBackItsOutputAndErrors()
        {
            // Lines end in CRLF as in a batch file. stdout goes to Result and stderr to Error.
            var result = JObject.Parse(Post("api/serverobject/runscript", Script("@echo off\r\nrem greet\r\necho hello\r\necho oops 1>&2\r\n")));
            Assert.Equal("hello", ((string)result["Result"]).Trim());
            Assert.Equal("oops", ((string)result["Error"]).Trim());

            // More output than a pipe holds (about 90 KB) while errors are read too.
            var line = new string('x', 100);
            // Each output line is about 102 bytes, so 900 of them make about 91,800 bytes.
            result = JObject.Parse(Post("api/serverobject/runscript", Script("@echo off\r\n" + string.Concat(Enumerable.Repeat("echo " + line + "\r\n", 900)) + "echo done 1>&2\r\n")));
            Assert.Equal("done", ((string)result["Error"]).Trim());
            // Removing empty entries drops the blanks that CRLF splitting leaves.
            Assert.Equal(Enumerable.Repeat(line, 900), ((string)result["Result"]).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
        }

        [Fact]
        public void AScriptIsAbortedAfterItsTimeout()
        {
            var watch = Stopwatch.StartNew();
            var dto = JObject.FromObject(new { Script = ScriptRunner.Encrypt("timeout /t 60 /nobreak\r\necho late\r\n"), Timeout = 1000 });
            var result = JObject.Parse(Post("api/serverobject/runscript", dto.ToString()));
            // The script would wait 60 s. It is aborted at 1 s, and the 30 s bound leaves room for
            // a slow host.
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30));
            Assert.Null((string)result["Result"]);
            Assert.Contains("Process was aborted!", (string)result["Error"]);
        }

        [Fact]
        public void AScriptNotEncryptedWithTheScriptKeyIsNotRun()
        {
            // Base64 of UTF-16 text without encryption fails decryption. The script is not run, so
            // Result stays null.
            var dto = JObject.FromObject(new { Script = Convert.ToBase64String(Encoding.Unicode.GetBytes("echo plain")), Timeout = 1000 });
            var result = JObject.Parse(Post("api/serverobject/runscript", dto.ToString()));
            Assert.Null((string)result["Result"]);
            Assert.Contains("CryptographicException", (string)result["Error"]);
        }

        [Fact]
        public void PlaySoundSendsTheSamplesOfTheFileToTheSoundDevice()
        {
            var file = Path.Combine(_service.HostFolder, "tone.wav");
            // 1600 samples at 8000 Hz is 0.2 s of tone, at amplitude 8000 of 32767.
            var samples = Enumerable.Range(0, 1600).Select(i => (short)(8000 * Math.Sin(i / 5.0))).ToArray();
            using (var writer = new WaveFileWriter(file, new WaveFormat(8000, 16, 1)))
                writer.WriteSamples(samples, 0, samples.Length);
            var device = Path.Combine(_service.HostFolder, "sound");
            // The fixture is shared by the collection, so files left by earlier plays are counted
            // and only the new one is checked.
            var played = Directory.Exists(device) ? Directory.GetFiles(device).Length : 0;

            Assert.Equal("true", Post("api/serverobject/playsound", JObject.FromObject(new { Path = file }).ToString()));

            var received = Directory.GetFiles(device).OrderBy(f => f).ToArray();
            Assert.Equal(played + 1, received.Length);
            using (var reader = new AudioFileReader(received.Last()))
            {
                Assert.Equal(8000, reader.WaveFormat.SampleRate);
                var buffer = new float[samples.Length];
                Assert.Equal(samples.Length, reader.Read(buffer, 0, buffer.Length));
                // AudioFileReader gives each 16-bit sample divided by 32768, compared to 4 decimal
                // places.
                Assert.All(Enumerable.Range(0, samples.Length), i => Assert.Equal(samples[i] / 32768f, buffer[i], 4));
            }

            Assert.Equal("false", Post("api/serverobject/playsound", JObject.FromObject(new { Path = file + ".missing" }).ToString()));
        }

        [Fact]
        public void CommitAndRebootAsksTheHostToRebootAndDisconnectAnswers()
        {
            var requests = Path.Combine(_service.HostFolder, "shutdown_requests");
            // Requests from earlier tests on the shared host are skipped.
            var before = File.Exists(requests) ? File.ReadAllLines(requests).Length : 0;

            Assert.Equal(HttpStatusCode.NoContent, Call(HttpMethod.Post, "api/serverobject/commitandreboot").StatusCode);
            Assert.Equal(HttpStatusCode.NoContent, Call(HttpMethod.Post, "api/serverobject/rebootbaseboardinternal").StatusCode);
            Assert.Equal(HttpStatusCode.NoContent, Call(HttpMethod.Post, "api/serverobject/disconnect").StatusCode);

            // The service starts shutdown and does not wait for it.
            string[] lines = null;
            // Polls every 100 ms, for up to 10 s, until two new requests appear.
            for (var i = 0; i < 100 && (lines == null || lines.Length < 2); i++, Thread.Sleep(100))
                lines = File.Exists(requests) ? File.ReadAllLines(requests).Skip(before).ToArray() : new string[0];
            // Of the three calls, exactly two lead to a shutdown request.
            Assert.Equal(2, lines.Length);
            // Each request is a restart, forced, with no delay.
            Assert.All(lines, l => Assert.EndsWith(" /r /f /t 0", l));
        }

        [Fact]
        public void TheSomStatusAndImageVersionComeFromTheFilesOfTheSom()
        {
            Directory.CreateDirectory(LmSettings);
            var status = Path.Combine(LmSettings, "SoMStatus.json");
            File.Delete(status);
            // A missing status file gives an empty JSON string, not an error.
            Assert.Equal("\"\"", Get("api/serverobject/getwin10somstatus"));
            File.WriteAllText(status, "{\"battery\":80}");
            Assert.Equal("{\"battery\":80}", JToken.Parse(Get("api/serverobject/getwin10somstatus")).ToString());

            var json = Path.Combine(_service.HostFolder, @"c:\SimMan3GImageVer.json");
            var txt = Path.Combine(_service.HostFolder, @"c:\SimMan3GImageVer.txt");
            File.WriteAllText(txt, "ver Win7 2.1.0.5\r\n");
            File.WriteAllText(json, "{\"Image\":\"3.0.1.7\"}");
            // The JSON file wins while it parses. When it does not, the last word of the text file
            // is used, and with neither file the answer is "Default".
            Assert.Equal("\"3.0.1.7\"", Get("api/serverobject/getsomimageversion"));
            File.WriteAllText(json, "{ not json");
            Assert.Equal("\"2.1.0.5\"", Get("api/serverobject/getsomimageversion"));
            File.Delete(json);
            File.Delete(txt);
            Assert.Equal("\"Default\"", Get("api/serverobject/getsomimageversion"));
        }

        [Fact]
        public void TheSimSwInstallationVersionComesFromItsUninstallEntry()
        {
            var key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\SimSW SAPS SOM install";
            SetRegistryValue(key, "DisplayVersion", "3.4.0.12");
            Assert.Equal("\"3.4.0.12\"", Get("api/serverobject/getsimswinstallationversion"));
        }

        [Fact]
        public void AVirtualSimulatorHasNoSerial()
        {
            // A virtual simulator answers with an empty string.
            Assert.Equal("\"\"", Get("api/serverobject/getsimulatorserial"));
        }
    }
}
