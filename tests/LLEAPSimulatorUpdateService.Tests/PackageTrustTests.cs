using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;
using static LLEAPSimulatorUpdateService.Tests.PackageFiles;

namespace LLEAPSimulatorUpdateService.Tests
{
    /// <summary>"-istrusted:&lt;file&gt;" through the host stand-in, on a host that trusts the test root.</summary>
    public class PackageTrustTests : IDisposable
    {
        /// <summary>
        /// Each instance trusts only its own host folder, deleted again in Dispose.
        /// </summary>
        private readonly string _host = Path.Combine(Path.GetTempPath(), "lleap-test-host-" + Guid.NewGuid().ToString("N"));

        public PackageTrustTests()
        {
            Trust(_host);
        }

        public void Dispose()
        {
            Directory.Delete(_host, true);
        }

        /// <summary>
        /// Returns what the host prints and its exit code; exe replaces the service exe the host
        /// runs.
        /// </summary>
        private Tuple<string, int> IsTrusted(string file, string exe = null)
        {
            var start = new ProcessStartInfo("bash", $"\"{Path.Combine(ServiceFixture.RepoRoot, "stubs", "host", "host.sh")}\" \"-istrusted:{file}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            start.EnvironmentVariables["LLEAP_HOST"] = _host;
            if (exe != null)
                start.EnvironmentVariables["LLEAP_EXE"] = exe;
            using (var process = Process.Start(start))
            {
                // Stdout is read to the end before WaitForExit, so a full pipe cannot block the
                // child.
                var output = process.StandardOutput.ReadToEnd().Trim();
                process.WaitForExit();
                return Tuple.Create(output, process.ExitCode);
            }
        }

        [Fact]
        public void AFileSignedWithANamedCertificateIsTrustedAndAnUnsignedOneIsNot()
        {
            var unsigned = Installer("Trusted", "1.0.0.0");
            // A trusted file prints "true" with exit code 0, an untrusted one "false" with exit
            // code 1.
            Assert.Equal(Tuple.Create("true", 0), IsTrusted(Sign(unsigned)));
            Assert.Equal(Tuple.Create("false", 1), IsTrusted(unsigned));
        }

        [Fact]
        public void ASignerThatNoValidEntryNamesOrWhoseChainOrFileDoesNotHoldIsRefused()
        {
            var unsigned = Installer("Refused", "1.0.0.0");
            var tampered = Path.Combine(Folder, "Refused.tampered.exe");
            var bytes = File.ReadAllBytes(Sign(unsigned));
            // One bit of the signed file flipped after signing, so the signature no longer matches
            // the content.
            bytes[0x200] ^= 1;
            File.WriteAllBytes(tampered, bytes);

            Assert.Equal("false", IsTrusted(Sign(unsigned, "other")).Item1);
            Assert.Equal("false", IsTrusted(Sign(unsigned, "untrusted")).Item1);
            Assert.Equal("false", IsTrusted(Sign(unsigned, "server")).Item1);
            Assert.Equal("false", IsTrusted(tampered).Item1);

            // An entry altered to name the other signer keeps a signature that no longer matches: it is skipped.
            var bin = Path.Combine(_host, "bin");
            Directory.CreateDirectory(bin);
            // A copy of the build output, so its config can be altered without touching the build.
            foreach (var file in Directory.GetFiles(Path.Combine(ServiceFixture.RepoRoot, "bin", "Debug", "net48")))
                File.Copy(file, Path.Combine(bin, Path.GetFileName(file)));
            var config = Path.Combine(bin, "LLEAPSimulatorUpdateService.exe.config");
            File.WriteAllText(config, File.ReadAllText(config).Replace("sub:O=Zalrevel Medical;", "sub:O=Other Corp;"));
            // LLEAP_EXE points the host at the copy with the altered config.
            Assert.Equal("false", IsTrusted(Sign(unsigned, "other"), Path.Combine(bin, "LLEAPSimulatorUpdateService.exe")).Item1);
        }
    }
}
