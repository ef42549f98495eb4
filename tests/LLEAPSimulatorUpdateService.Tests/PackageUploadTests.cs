using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using static LLEAPSimulatorUpdateService.Tests.PackageFiles;

namespace LLEAPSimulatorUpdateService.Tests
{
    /// <summary>
    /// Shares the running service with the other classes of the "packages" collection.
    /// </summary>
    [Collection("packages")]
    public class PackageUploadTests
    {
        private readonly ServiceFixture _service;

        public PackageUploadTests(ServiceFixture service)
        {
            _service = service;
            Trust(service.HostFolder);
        }

        private HttpResponseMessage Put(string path, params Tuple<string, byte[]>[] files)
        {
            return _service.Send(HttpMethod.Put, path, Files(files));
        }

        private static string Error(HttpResponseMessage response)
        {
            // The service names the refusal in the "error" field of its JSON body.
            return (string)JObject.Parse(response.Content.ReadAsStringAsync().Result)["error"];
        }

        [Fact]
        public void AnUploadedPackageLandsInItsModuleFolderAndStatusShowsItsManifest()
        {
            var payload = Package("UpTool", "1.4.0.0");
            var response = Upload(_service, "UpTool", Manifest("UpTool", "exe", payload, "1.4.0.0"), payload);

            Assert.Equal(HttpStatusCode.Created, response.StatusCode);
            // The payload is stored as <id>.payload.exe whatever its upload name.
            Assert.True(File.Exists(Path.Combine(ModuleFolder(_service, "UpTool"), "UpTool.payload.exe")));
            var module = Module(_service, "UpTool");
            Assert.Equal("1.4.0.0", (string)module["package_manifest"]["version"]);
            // An upload alone starts no action.
            Assert.Equal("", (string)module["action_in_progress"]);

            // Delete answers 202 and leaves the module folder without files.
            Assert.Equal(HttpStatusCode.Accepted, _service.Send(HttpMethod.Delete, "api/upload/UpTool/delete").StatusCode);
            Assert.Empty(Directory.GetFiles(ModuleFolder(_service, "UpTool")));

            // An id with a dot: its files go to the folder of the id without it, and its delete empties that folder.
            Assert.Equal(HttpStatusCode.Created, Put("api/upload/Up.Tool/manifest", Tuple.Create("m.json", Encoding.UTF8.GetBytes("{}"))).StatusCode);
            Assert.Equal(HttpStatusCode.Accepted, _service.Send(HttpMethod.Delete, "api/upload/Up.Tool/delete").StatusCode);
            // The folder of "UpTool" is checked, the id with its dot removed.
            Assert.Empty(Directory.GetFiles(ModuleFolder(_service, "UpTool")));
        }

        [Fact]
        public void AFirmwarePayloadIsNotCheckedForASignatureAndTakesItsFirmwareName()
        {
            // A firmware payload is hex text: no signature is looked for.
            var payload = Path.Combine(Folder, "BaseBoard_5.2.hex");
            File.WriteAllText(payload, ":00000001FF\n");
            var firmware = new { identifier = "BaseBoard", version = "5.2.0.0", updater = "STM32Gen2HexParser", filename = "BaseBoard_5.2.hex" };
            var manifest = JsonConvert.SerializeObject(new { idpackage = "BaseBoard", version = "5.2.0.0", payload_format = "firmware", firmware = new[] { firmware } });

            Assert.Equal(HttpStatusCode.Created, Upload(_service, "BaseBoard", manifest, payload).StatusCode);

            var folder = ModuleFolder(_service, "BaseBoard");
            // Stored as <id>.firmware.hex, not under its upload name.
            Assert.Equal(":00000001FF\n", File.ReadAllText(Path.Combine(folder, "BaseBoard.firmware.hex")));
            Assert.Equal("STM32Gen2HexParser", (string)JObject.Parse(File.ReadAllText(Path.Combine(folder, "BaseBoard.firmware.manifest.json")))["updater"]);
            // The manifest goes in as the firmware manifest; no package manifest file is written.
            Assert.False(File.Exists(Path.Combine(folder, "BaseBoard.manifest.json")));
            Assert.Equal("5.2.0.0", (string)Module(_service, "BaseBoard")["firmware_manifest"]["version"]);
        }

        [Fact]
        public void UploadsWithoutOneFileOrManifestOrWithAnOldLleapAreRefused()
        {
            var manifest = Tuple.Create("m.json", Encoding.UTF8.GetBytes("{}"));
            // A multipart body with a string part only holds no file.
            var none = new MultipartFormDataContent { { new StringContent("{}"), "manifest" } };
            Assert.Equal("NoFilesAttached", Error(_service.Send(HttpMethod.Put, "api/upload/Refused/manifest", none)));
            // The same file twice is one too many.
            Assert.Equal("TooManyFiles", Error(Put("api/upload/Refused/manifest", manifest, manifest)));
            // A payload for an id that has no manifest uploaded.
            Assert.Equal("ManifestFileMissing", Error(Put("api/upload/NoManifest/payload", manifest)));

            // Refused before the payload is read: a small one, which the client has sent when the answer comes.
            var payload = Path.Combine(Folder, "SimSW-6.9.exe");
            File.WriteAllText(payload, "MZ");
            var old = Upload(_service, "LLEAP", Manifest("LLEAP", "nsis", payload, "6.9.0.0"), payload);
            Assert.Equal(HttpStatusCode.BadRequest, old.StatusCode);
            Assert.Equal("InvalidVersion", Error(old));
            // The manifest endpoint still takes a plain "{}" for LLEAP, which is deleted again so
            // no LLEAP state reaches the later tests.
            Assert.Equal(HttpStatusCode.Created, Put("api/upload/LLEAP/manifest", manifest).StatusCode);
            _service.Send(HttpMethod.Delete, "api/upload/LLEAP/delete");
        }

        [Fact]
        public void APayloadOfTheWrongSizeOrMd5OrNotSignedByANamedTrustedSignerIsRefused()
        {
            var unsigned = Installer("Verify", "1.0.0.0");
            var signed = Sign(unsigned);
            var tampered = Path.Combine(Folder, "Verify.tampered.exe");
            var bytes = File.ReadAllBytes(signed);
            bytes[0x200] ^= 1;
            File.WriteAllBytes(tampered, bytes);

            // Payload, manifest and the expected error. The first manifest gives the unsigned
            // file's size, which differs from the signed one's; the second prefixes the md5 with
            // "0", so the size matches but the MD5 does not.
            var cases = new[]
            {
                Tuple.Create(signed, Manifest("Verify", "exe", unsigned, "1.0.0.0"), "Size"),
                Tuple.Create(signed, Manifest("Verify", "exe", signed, "1.0.0.0").Replace("\"md5\":\"", "\"md5\":\"0"), "MD5"),
                Tuple.Create(unsigned, Manifest("Verify", "exe", unsigned, "1.0.0.0"), "Signature"),
                Tuple.Create(Sign(unsigned, "other"), Manifest("Verify", "exe", Sign(unsigned, "other"), "1.0.0.0"), "Signature"),
                Tuple.Create(Sign(unsigned, "untrusted"), Manifest("Verify", "exe", Sign(unsigned, "untrusted"), "1.0.0.0"), "Signature"),
                Tuple.Create(tampered, Manifest("Verify", "exe", tampered, "1.0.0.0"), "Signature"),
            };
            foreach (var c in cases)
            {
                var response = Upload(_service, "Verify", c.Item2, c.Item1);
                Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
                Assert.Equal(c.Item3, Error(response));
                // Every refusal records the same action_error and leaves the module folder empty.
                Assert.Equal("Upload verification failed", (string)Module(_service, "Verify")["action_error"]);
                Assert.Empty(Directory.GetFiles(ModuleFolder(_service, "Verify")));
            }
            // After all refusals the correctly signed payload is still accepted.
            Assert.Equal(HttpStatusCode.Created, Upload(_service, "Verify", Manifest("Verify", "exe", signed, "1.0.0.0"), signed).StatusCode);
            _service.Send(HttpMethod.Delete, "api/upload/Verify/delete");
        }
    }
}
