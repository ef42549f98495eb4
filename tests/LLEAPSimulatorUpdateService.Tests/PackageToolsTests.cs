using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;
using static LLEAPSimulatorUpdateService.Tests.PackageFiles;

namespace LLEAPSimulatorUpdateService.Tests
{
    /// <summary>The build server's tools, run through the host stand-in on a build output made for the test.</summary>
    public class PackageToolsTests
    {
        [Fact]
        public void SplitFirmwareManifestThenCreateTheLleapManifest()
        {
            var build = Path.Combine(Folder, "build");
            Directory.CreateDirectory(Path.Combine(build, "files", "bb"));
            Directory.CreateDirectory(Path.Combine(build, "images"));
            // A hex file holding only an Intel HEX end-of-file record is enough for the split.
            File.WriteAllText(Path.Combine(build, "files", "bb", "BaseBoard_5.0.1.hex"), ":00000001FF\n");
            File.WriteAllText(Path.Combine(build, "manifest.json"),
                "{\"firmware\":[{\"identifier\":\"BaseBoard\",\"version\":\"5.0.1.0\",\"updater\":\"STM32Gen2HexParser\",\"filename\":\"bb/BaseBoard_5.0.1.hex\"}]}");
            File.Copy(Installer("SimSW", "7.3.0.12"), Path.Combine(build, "SimSW.exe"), true);
            // The tools get a host folder apart from any running service's.
            var host = "LLEAP_HOST=" + Path.Combine(Folder, "tools-host");
            var hostSh = Path.Combine(ServiceFixture.RepoRoot, "stubs", "host", "host.sh");

            // Splits by identifier into fw/<identifier>, renaming the hex to
            // <identifier>.firmware.hex, and copies the original file under images.
            Run("bash", $"\"{hostSh}\" -splitfwmanifest \"-base:{build}\" -manifest:manifest.json -files:files -target:fw -imagefiles:images", environment: host);

            var split = Path.Combine(build, "fw", "BaseBoard");
            Assert.Equal(":00000001FF\n", File.ReadAllText(Path.Combine(split, "BaseBoard.firmware.hex")));
            Assert.Equal("5.0.1.0", (string)JObject.Parse(File.ReadAllText(Path.Combine(split, "BaseBoard.firmware.manifest.json")))["version"]);
            Assert.True(File.Exists(Path.Combine(build, "images", "BaseBoard_5.0.1.hex")));

            // Takes the version from SimSW.exe and the firmware list from the fw folder written by
            // the split.
            Run("bash", $"\"{hostSh}\" -createmanifest \"-base:{build}\" -file:SimSW.exe -firmware:fw", environment: host);

            var manifest = JObject.Parse(File.ReadAllText(Path.Combine(build, "LLEAP.manifest.json")));
            Assert.Equal("LLEAP", (string)manifest["idpackage"]);
            Assert.Equal("nsis", (string)manifest["payload_format"]);
            Assert.Equal("7.3.0.12", (string)manifest["version"]);
            Assert.Equal(new FileInfo(Path.Combine(build, "SimSW.exe")).Length, (long)manifest["size_bytes"]);
            // An MD5 is 128 bits, written as 32 hex characters.
            Assert.Equal(32, ((string)manifest["md5"]).Length);
            Assert.Equal("BaseBoard", (string)manifest["firmware"][0]["identifier"]);
        }
    }
}
