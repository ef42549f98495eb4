using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LLEAPSimulatorUpdateService.Tests
{
    /// <summary>
    /// Files made for the package tests: a code-signing root that a test makes the host trust, with a Zalrevel
    /// Medical signer and another company's signer under it, and a Zalrevel Medical signer under a root that no
    /// host trusts (openssl); installers built from the stand-in stubs/installer/Installer.cs (mcs) and signed with
    /// osslsigncode; manifests; and the service's calls that the package tests share.
    /// </summary>
    public static class PackageFiles
    {
        /// <summary>
        /// One folder per test process, named uniquely.
        /// </summary>
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "lleap-test-packages-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The keys are made once, the first time a signature or the trust store needs them.
        /// </summary>
        private static readonly Lazy<string> Keys = new Lazy<string>(MakeKeys);

        static PackageFiles()
        {
            Directory.CreateDirectory(Folder);
            // Both events may fire, so the folder is checked before deleting.
            EventHandler delete = (s, e) => { if (Directory.Exists(Folder)) Directory.Delete(Folder, true); };
            AppDomain.CurrentDomain.DomainUnload += delete;
            AppDomain.CurrentDomain.ProcessExit += delete;
        }

        public static string Run(string file, string arguments, string input = null, string environment = null)
        {
            var start = new ProcessStartInfo(file, arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = Folder
            };
            // environment is one "NAME=value" pair. Only the first '=' splits it, so the value may
            // contain '='.
            if (environment != null)
                start.EnvironmentVariables[environment.Split('=')[0]] = environment.Substring(environment.IndexOf('=') + 1);
            using (var process = Process.Start(start))
            {
                // Input is always written and closed, so a process reading stdin sees its end.
                process.StandardInput.Write(input ?? "");
                process.StandardInput.Close();
                // stderr is read asynchronously while stdout is read synchronously, so neither
                // pipe can fill up and stall the process.
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException($"{file} {arguments}: exit code {process.ExitCode}: {output} {error.Result}");
                return output;
            }
        }

        private static string MakeKeys()
        {
            // leaf.ext is for code signing and server.ext for servers. ${4:-leaf} chooses between
            // them, code signing by default. The keys have no passphrase (-nodes), and the
            // certificates last 30 days.
            Run("bash", "-s", @"set -e
printf 'basicConstraints=CA:false\nkeyUsage=critical,digitalSignature\nextendedKeyUsage=codeSigning\n' > leaf.ext
printf 'basicConstraints=CA:false\nkeyUsage=critical,digitalSignature\nextendedKeyUsage=serverAuth\n' > server.ext
root() { openssl req -x509 -newkey rsa:2048 -nodes -keyout $1.key -out $1.crt -days 30 -subj ""$2"" 2>/dev/null; }
leaf() {
    openssl req -newkey rsa:2048 -nodes -keyout $1.key -out $1.csr -subj ""$2"" 2>/dev/null
    openssl x509 -req -in $1.csr -CA $3.crt -CAkey $3.key -CAcreateserial -out $1.crt -days 30 -extfile ${4:-leaf}.ext 2>/dev/null
}
root root '/CN=Package Test Root'
root stranger '/CN=Unknown Root'
leaf zalrevel '/CN=Package Test Signer/O=Zalrevel Medical' root
leaf other '/CN=Other Signer/O=Other Corp' root
leaf untrusted '/CN=Package Test Signer/O=Zalrevel Medical' stranger
leaf server '/CN=Package Test Signer/O=Zalrevel Medical' root server
");
            return Folder;
        }

        /// <summary>Plays the host's part: its service account trusts the test root (Mono's Trust store in its profile).</summary>
        public static void Trust(string hostFolder)
        {
            // Mono's Trust store in the service account's profile under the host folder.
            var store = Path.Combine(hostFolder, "appdata", ".mono", "certs", "Trust");
            Directory.CreateDirectory(store);
            var pem = File.ReadAllText(Path.Combine(Keys.Value, "root.crt"));
            // PEM to DER: drop the BEGIN and END lines and base64-decode the rest.
            var der = Convert.FromBase64String(string.Concat(pem.Split('\n').Where(l => !l.StartsWith("-----"))));
            File.WriteAllBytes(Path.Combine(store, "package-test-root.cer"), der);
        }

        /// <summary>Builds the installer stand-in for a product (unsigned).</summary>
        public static string Installer(string product, string version, string title = null, int exitCode = 0, string versionFile = null)
        {
            var attributes = Path.Combine(Folder, product + ".attributes.cs");
            // Compiled in with the installer: product, title (by default "<product> Setup"), file
            // version, and the exit code and version file as metadata. A null versionFile becomes
            // an empty string.
            File.WriteAllText(attributes, $@"[assembly: System.Reflection.AssemblyProduct(""{product}"")]
[assembly: System.Reflection.AssemblyTitle(""{title ?? product + " Setup"}"")]
[assembly: System.Reflection.AssemblyFileVersion(""{version}"")]
[assembly: System.Reflection.AssemblyMetadata(""ExitCode"", ""{exitCode}"")]
[assembly: System.Reflection.AssemblyMetadata(""VersionFile"", @""{versionFile}"")]
");
            var output = Path.Combine(Folder, product + ".unsigned.exe");
            Run("mcs", $"-out:\"{output}\" \"{Path.Combine(ServiceFixture.RepoRoot, "stubs", "installer", "Installer.cs")}\" \"{attributes}\"");
            return output;
        }

        /// <summary>Signs a file with osslsigncode as "zalrevel", "other", "untrusted" or "server" (a certificate for servers, not code).</summary>
        public static string Sign(string file, string signer = "zalrevel")
        {
            var keys = Keys.Value;
            // The output name carries the signer, so one installer can be signed by several
            // signers side by side.
            var output = Path.Combine(Folder, Path.GetFileNameWithoutExtension(file) + "." + signer + ".exe");
            // File.Delete does nothing when the file does not exist.
            File.Delete(output);
            Run("osslsigncode", $"sign -certs \"{Path.Combine(keys, signer + ".crt")}\" -key \"{Path.Combine(keys, signer + ".key")}\" -in \"{file}\" -out \"{output}\"");
            return output;
        }

        public static string Package(string product, string version, int exitCode = 0)
        {
            return Sign(Installer(product, version, exitCode: exitCode));
        }

        public static string Manifest(string idpackage, string format, string payload, string version, object patchinfo = null, object firmware = null)
        {
            // size_bytes is the payload's byte count and md5 is its lowercase hex digest.
            // patchinfo defaults to the package name and version.
            var data = File.ReadAllBytes(payload);
            using (var md5 = MD5.Create())
            {
                return JsonConvert.SerializeObject(new
                {
                    idpackage,
                    version,
                    payload_format = format,
                    size_bytes = data.Length,
                    md5 = string.Concat(md5.ComputeHash(data).Select(b => b.ToString("x2"))),
                    patchinfo = patchinfo ?? new { PatchName = idpackage, Version = version },
                    firmware
                });
            }
        }

        public static HttpContent Files(params Tuple<string, byte[]>[] files)
        {
            var content = new MultipartFormDataContent();
            foreach (var file in files)
                content.Add(new ByteArrayContent(file.Item2), "file", file.Item1);
            return content;
        }

        public static HttpResponseMessage Upload(ServiceFixture service, string idpackage, string manifest, string payload)
        {
            // The manifest must be accepted (201) before the payload is sent. The payload's
            // response is left for the caller to check.
            var response = service.Send(HttpMethod.Put, $"api/upload/{idpackage}/manifest", Files(Tuple.Create("manifest.json", System.Text.Encoding.UTF8.GetBytes(manifest))));
            Assert.Equal(System.Net.HttpStatusCode.Created, response.StatusCode);
            return service.Send(HttpMethod.Put, $"api/upload/{idpackage}/payload", Files(Tuple.Create(Path.GetFileName(payload), File.ReadAllBytes(payload))));
        }

        public static JObject Module(ServiceFixture service, string idmodule)
        {
            var status = JObject.Parse(service.Http.GetStringAsync("api/status").Result);
            // Null when the module is not listed. The status needs no code.
            return (JObject)status["modules"].FirstOrDefault(m => (string)m["idmodule"] == idmodule);
        }

        public static string ModuleFolder(ServiceFixture service, string idmodule)
        {
            return Path.Combine(service.HostFolder, "data", "LLEAPSimulatorUpdateService", "Modules", idmodule);
        }

        /// <summary>
        /// Waits until no installation thread holds the installation lock: after each installation (and the check
        /// at start) the thread sets the service idle, then holds the lock for 30 s, and after the check at start
        /// it asks for Windows updates (a few seconds more); a new installation meanwhile fails.
        /// </summary>
        public static void WaitForInstallationLock(Func<string> log)
        {
            // At most 90 polls a second apart. The lock is free once "Enable polling again"
            // appears at least once and at least as often as the lock holds: 2 holds and 1 enable
            // means keep waiting. The extra 5 s covers what follows it.
            for (var i = 0; i < 90; i++)
            {
                var text = log();
                if (Count(text, "Enable polling again") >= Math.Max(1, Count(text, "Sleep a bit to hold the lock")))
                {
                    Thread.Sleep(5000);
                    return;
                }
                Thread.Sleep(1000);
            }
            throw new TimeoutException("The installation lock was not released");
        }

        private static int Count(string text, string what)
        {
            // Parts minus one is the number of non-overlapping occurrences: "ab ab" split on "ab"
            // gives 3 parts, so 2.
            return text.Split(new[] { what }, StringSplitOptions.None).Length - 1;
        }
    }

    /// <summary>The package tests share a service of their own: they upload and install, which changes its state.</summary>
    [CollectionDefinition("packages")]
    public class PackageCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
