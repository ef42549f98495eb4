using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;
using static LLEAPSimulatorUpdateService.Tests.PackageFiles;

namespace LLEAPSimulatorUpdateService.Tests
{
    /// <summary>
    /// Tests of the "packages" collection share one running service and its host folder, so the
    /// module ids used here must differ from those of the other classes in it.
    /// </summary>
    [Collection("packages")]
    public class PackageInstallTests
    {
        private readonly ServiceFixture _service;

        public PackageInstallTests(ServiceFixture service)
        {
            _service = service;
            // xUnit builds a new instance for every test, so this runs before each test on the
            // shared host folder.
            Trust(service.HostFolder);
        }

        private HttpStatusCode Post(string path)
        {
            return _service.Send(HttpMethod.Post, path, new StringContent("")).StatusCode;
        }

        [Fact]
        public void NsisMsiAndExePackagesGoFromUploadToTheirInstalledVersionAndAFailingInstallerShowsItsError()
        {
            var firmware = new[] { new { identifier = "HostSupervisor", version = "2.0.0.0", updater = "STM32Gen2HexParser", filename = "hs.hex" } };
            var packages = new[]
            {
                Tuple.Create("NsisTool", "nsis", Package("NsisTool", "3.1.0.0"), "3.1.0.0", (object)null),
                Tuple.Create("MsiTool", "msi", Package("MsiTool", "2.5.0.0"), "2.5.0.0", (object)null),
                Tuple.Create("ExeTool", "exe", Package("ExeTool", "4.0.1.0"), "4.0.1.0", (object)firmware),
                Tuple.Create("BadTool", "exe", Package("BadTool", "1.0.0.0", 1603), "1.0.0.0", (object)null),
                Tuple.Create("OddTool", "exe", Package("OddTool", "1.0.0.0"), "1.0.0.0", (object)new { PatchName = "../OddTool", Version = "1.0.0.0" }),
            };
            foreach (var p in packages)
            {
                // Item5 goes in as the fifth argument only for OddTool and as the sixth only for
                // ExeTool; the other packages pass null for both.
                var manifest = Manifest(p.Item1, p.Item2, p.Item3, p.Item4, p.Item1 == "OddTool" ? p.Item5 : null, p.Item1 == "ExeTool" ? p.Item5 : null);
                Assert.Equal(HttpStatusCode.Created, Upload(_service, p.Item1, manifest, p.Item3).StatusCode);
            }
            // Service mode and the install start wait until the log shows the installation lock.
            WaitForInstallationLock(() => _service.LogText);
            Assert.Equal(HttpStatusCode.OK, Post("api/install/enableservicemodeupdates?executeWinUpdate=true"));

            Assert.Equal(HttpStatusCode.OK, Post("api/install/start"));

            var schedule = JObject.Parse(_service.Send(HttpMethod.Get, "api/status/schedule").Content.ReadAsStringAsync().Result);
            var scheduled = schedule["scheduled"].Select(s => (string)s["idmodule"]).ToList();
            // A superset: the shared service may also schedule modules uploaded by other tests.
            Assert.Superset(new[] { "NsisTool", "MsiTool", "ExeTool", "BadTool" }.ToHashSet(), scheduled.ToHashSet());
            Assert.DoesNotContain("OddTool", scheduled);
            Assert.True((bool)schedule["servicing"]["winupdates"]);
            // OddTool, whose extra object names a patch of "../OddTool", is neither scheduled nor
            // startable on its own.
            Assert.Equal(HttpStatusCode.Conflict, Post("api/install/start/OddTool"));
            // A scheduled module's manifest cannot be replaced while the installs run.
            Assert.Equal(HttpStatusCode.Conflict, _service.Send(HttpMethod.Put, "api/upload/BadTool/manifest", Files(Tuple.Create("m.json", new byte[2]))).StatusCode);
            Assert.Equal(HttpStatusCode.OK, Post("api/install/enableservicemodeupdates?executeWinUpdate=false"));

            // Polls up to 120 times at 1 s until every scheduled module shows an empty
            // action_in_progress.
            for (var i = 0; i < 120 && scheduled.Any(id => (string)Module(_service, id)["action_in_progress"] != ""); i++)
                Thread.Sleep(1000);
            // Only the first three succeed; BadTool's installer exits with 1603.
            foreach (var p in packages.Take(3))
            {
                var module = Module(_service, p.Item1);
                Assert.Equal(p.Item4, (string)module["version"]);
                Assert.Equal(100, (int)module["action_progress_percent"]);
                Assert.True(string.IsNullOrEmpty((string)module["action_error"]), (string)module["action_error"]);
            }
            var bad = Module(_service, "BadTool");
            // A failed install leaves no version behind.
            Assert.Null((string)bad["version"]);
            Assert.Equal("BadTool setup failed with exit code 1603", (string)bad["action_error"]);

            var log = _service.LogText;
            Assert.Contains("Progress: 30000", log);
            Assert.Contains("NSIS closed", log);
            Assert.Contains("Still Installing", log);
            Assert.Contains("HostSupervisor", File.ReadAllText(Path.Combine(ModuleFolder(_service, "HostSupervisor"), "HostSupervisor.firmware.manifest.json")));
            // The MSI log may appear only after the module reports done, so it gets up to 30 s
            // more.
            for (var i = 0; i < 30 && !File.Exists(Path.Combine(_service.HostFolder, "data", "Logs", "MsiTool.log")); i++)
                Thread.Sleep(1000);
            Assert.Contains("Installation completed successfully", File.ReadAllText(Path.Combine(_service.HostFolder, "data", "Logs", "MsiTool.log")));
        }
    }
}
