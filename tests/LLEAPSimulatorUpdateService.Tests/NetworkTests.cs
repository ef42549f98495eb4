using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using LLEAPSimulatorUpdateService.UpdateService;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LLEAPSimulatorUpdateService.Tests
{
    /// <summary>
    /// Shares the service of HostTests, so the network state set here is seen there too.
    /// </summary>
    [Collection("service")]
    public class NetworkTests
    {
        private readonly ServiceFixture _service;

        public NetworkTests(ServiceFixture service)
        {
            _service = service;
        }

        private HttpResponseMessage Post(string action, object body)
        {
            // A null body is sent as an empty string, not as the JSON "null".
            var json = body == null ? "" : JsonConvert.SerializeObject(body);
            return _service.Send(HttpMethod.Post, "api/serverobject/" + action, new StringContent(json, Encoding.UTF8, "application/json"));
        }

        private string Get(string action)
        {
            var response = _service.Send(HttpMethod.Get, "api/serverobject/" + action);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return response.Content.ReadAsStringAsync().Result;
        }

        private string Profile() => (string)JObject.Parse(Get("getnetworkconfiguration"))["Profile"];

        // setdhcporstatic applies the settings through netsh in the background.
        private string WaitForProfile(Func<string, bool> done)
        {
            var profile = Profile();
            // At most 40 polls of 250 ms, about 10 s. The last profile is returned even if done
            // never holds, so the assertions that follow report the failure.
            for (var i = 0; i < 40 && !done(profile); i++)
            {
                Thread.Sleep(250);
                profile = Profile();
            }
            return profile;
        }

        [Fact]
        public void GetPlatformIsWin10OnWindows10()
        {
            Assert.Equal("\"Win10\"", Get("getplatform"));
        }

        [Fact]
        public void SetDhcpOrStaticIsReadBackInTheNetworkConfiguration()
        {
            var set = new { Dhcp = false, IpAddress = "10.123.0.7", SubnetMask = "255.255.255.0", Gateway = "10.123.0.1", Dns1 = "10.123.0.53", Dns2 = "10.123.0.54" };
            Assert.Equal("true", Post("setdhcporstatic", set).Content.ReadAsStringAsync().Result);
            var profile = WaitForProfile(p => p.Contains("address=10.123.0.54 index=2"));
            // The adapter name is taken from the profile, not assumed. Groups[1] is empty when
            // nothing matches, which NotEmpty catches.
            var adapter = Regex.Match(profile, "set address name=\"([^\"]+)\" source=static address=10.123.0.7 mask=255.255.255.0 gateway=10.123.0.1").Groups[1].Value;
            Assert.NotEmpty(adapter);
            Assert.Contains($"set dnsservers name=\"{adapter}\" source=static address=10.123.0.53 register=primary", profile);
            Assert.Contains($"add dnsservers name=\"{adapter}\" address=10.123.0.54 index=2", profile);

            Assert.Equal("true", Post("setdhcporstatic", new { Dhcp = true }).Content.ReadAsStringAsync().Result);
            profile = WaitForProfile(p => p.Contains($"set dnsservers name=\"{adapter}\" source=dhcp"));
            Assert.Contains($"set address name=\"{adapter}\" source=dhcp", profile);
            Assert.Contains($"set dnsservers name=\"{adapter}\" source=dhcp", profile);
        }

        [Fact]
        public void SetNetworkConfigurationAppliesAProfileThatGetReadsBack()
        {
            var profile = Profile();
            // Only the first adapter's address line is replaced. The rest of the profile is kept,
            // so the read-back must equal the sent text exactly.
            var line = Regex.Match(profile, "set address name=\"([^\"]+)\" source=.*");
            Assert.True(line.Success, profile);
            var changed = profile.Replace(line.Value, $"set address name=\"{line.Groups[1].Value}\" source=static address=10.124.0.9 mask=255.255.0.0 gateway=10.124.0.1");

            Assert.Equal(HttpStatusCode.NoContent, Post("setnetworkconfiguration", new { Profile = changed }).StatusCode);
            Assert.Equal(changed, Profile());

            // netsh stops at a line it cannot apply: the call fails.
            var unknown = "pushd interface ipv4\nset address name=\"no-such-adapter\" source=dhcp\npopd\n";
            Assert.Equal(HttpStatusCode.InternalServerError, Post("setnetworkconfiguration", new { Profile = unknown }).StatusCode);
        }

        private void WriteWifiHost()
        {
            // The networks the service lists: Guest is connected, and Lab and My Net have
            // profiles.
            File.WriteAllText(Path.Combine(_service.HostFolder, "wlan.json"), @"[ { ""name"": ""Wi-Fi"", ""networks"": [
                { ""ssid"": ""Lab"", ""profile"": ""Lab"", ""signal"": 80, ""has_profile"": true, ""auth"": ""RSNA_PSK"", ""cipher"": ""CCMP"" },
                { ""ssid"": ""Guest"", ""signal"": 40, ""connected"": true },
                { ""ssid"": ""My Net"", ""profile"": ""My Net"", ""signal"": 60, ""has_profile"": true } ] } ]");
            var settings = Path.Combine(_service.HostFolder, "config", "UpdateService");
            Directory.CreateDirectory(settings);
            // Only Lab has an entry, so the other networks carry no "validated" field.
            File.WriteAllText(Path.Combine(settings, "wifiSettings.json"), @"{ ""Lab"": { ""Validated"": true } }");
        }

        /// <summary>
        /// Each name must appear exactly once across all interfaces.
        /// </summary>
        private JObject Network(string name) =>
            (JObject)JObject.Parse(Get("getavailablewifinetworks"))["Networks"].Single(n => (string)n["name"] == name);

        [Fact]
        public void WifiNetworksAreListedAndConnectingToAProfileConnectsIt()
        {
            WriteWifiHost();
            var lab = Network("Lab");
            // Values are read as strings, so booleans come back as "True" and "False".
            Assert.Equal("80", (string)lab["strength"]);
            Assert.Equal("False", (string)lab["connected"]);
            Assert.Equal("CCMP", (string)lab["cipher"]);
            Assert.Equal("RSNA_PSK", (string)lab["auth"]);
            Assert.Equal("Wi-Fi", (string)lab["iface"]);
            Assert.Equal("True", (string)lab["validated"]);
            Assert.Null(Network("Guest")["validated"]);
            Assert.Equal("True", (string)Network("Guest")["connected"]);

            Assert.Equal(HttpStatusCode.NoContent, Post("triggernetworkscan", null).StatusCode);

            // Connecting moves the connected flag from Guest to Lab.
            Assert.Equal("true", Post("connecttowifiprofile", new { Profile = "Lab" }).Content.ReadAsStringAsync().Result);
            Assert.Equal("True", (string)Network("Lab")["connected"]);
            Assert.Equal("False", (string)Network("Guest")["connected"]);

            // An unknown profile gives 500 with the message in the body and leaves the connection
            // as it was.
            var unknown = Post("connecttowifiprofile", new { Profile = "Nowhere" });
            Assert.Equal(HttpStatusCode.InternalServerError, unknown.StatusCode);
            Assert.Contains("There is no profile \"Nowhere\" assigned to the specified interface.", (string)JToken.Parse(unknown.Content.ReadAsStringAsync().Result));
            Assert.Equal("True", (string)Network("Lab")["connected"]);
        }

        [Fact]
        public void WifiProfileNamesLoseQuotesAndOuterSpacesAndMayNotBeEmpty()
        {
            WriteWifiHost();
            // Outer spaces and then quotes are removed, but the inner space is kept, so this
            // connects "My Net".
            Assert.Equal("true", Post("connecttowifiprofile", new { Profile = " \"My Net\" " }).Content.ReadAsStringAsync().Result);
            Assert.Equal("True", (string)Network("My Net")["connected"]);

            // A name of only spaces is empty once trimmed. It is refused, and the connection
            // stays.
            Assert.Equal(HttpStatusCode.InternalServerError, Post("connecttowifiprofile", new { Profile = "   " }).StatusCode);
            Assert.Equal("True", (string)Network("My Net")["connected"]);
        }

        [Fact]
        public void EapUserDataIsKeptEncryptedAndAskedOfSimManAndAnEmptyXmlDeletesIt()
        {
            // The non-ASCII character checks that the text encoding survives encryption.
            const string xml = "<EapHostUserCredentials><Password>é-secret</Password></EapHostUserCredentials>";
            Assert.Equal("true", Post("setnetworkeapuserdata", new { Profile = "Lab", Xml = xml }).Content.ReadAsStringAsync().Result);

            var stored = Path.Combine(_service.HostFolder, "config", "UpdateService", "EAPUserData.Lab.xml.crypt");
            var crypt = File.ReadAllText(stored);
            Assert.DoesNotContain("secret", crypt);
            Assert.Equal(xml, NetworkManager.Decrypt(crypt));
            // The registry value ApplyEAPUserData must start with the profile name and a
            // semicolon. What follows is not checked.
            var registry = File.ReadAllText(Path.Combine(_service.HostFolder, "registry", "LocalMachine", "software", "zalrevel medical", "simman3g", "values.xml"));
            Assert.Contains("<value name=\"ApplyEAPUserData\"\ntype=\"string\">Lab;", registry);

            // An empty Xml deletes the stored file and still answers true.
            Assert.Equal("true", Post("setnetworkeapuserdata", new { Profile = "Lab", Xml = "" }).Content.ReadAsStringAsync().Result);
            Assert.False(File.Exists(stored));
        }

        [Fact]
        public void EapUserDataSurvivesEncryptAndDecrypt()
        {
            foreach (var text in new[] { "<a>0123456789</a>", "<EapHostUserCredentials>ü</EapHostUserCredentials>" })
            {
                Assert.Equal(text, NetworkManager.Decrypt(NetworkManager.Encrypt(text)));
            }
        }
    }

    /// <summary>
    /// getdhcporstatic reads this machine's adapters, so these run the service in a network namespace of their
    /// own (unshare, as root) whose adapters and resolvers the test sets: nothing of the machine is changed.
    /// </summary>
    public class MainAdapterTests
    {
        private const string Script = @"set -e
ip link set lo up
ip link add mgmt0 type veth peer name mgmt1
ip addr add 192.168.168.2/24 dev mgmt0
ip link set mgmt0 up; ip link set mgmt1 up
mkdir -p ""$LLEAP_HOST/common"" ""/usr/share/Zalrevel Medical""
mount --bind ""$LLEAP_HOST/common"" ""/usr/share/Zalrevel Medical""
printf 'nameserver 10.77.0.53\nnameserver 10.77.0.54\n' > ""$LLEAP_HOST/resolv.conf""
mount --bind ""$LLEAP_HOST/resolv.conf"" /etc/resolv.conf
mkfifo ""$LLEAP_HOST/input""
bash ""$REPO/stubs/host/host.sh"" -cl < ""$LLEAP_HOST/input"" > ""$LLEAP_HOST/console"" 2>&1 &
exec 3> ""$LLEAP_HOST/input""
trap 'echo q >&3; wait' EXIT
get() {
    python3 -c '
import base64, hmac, os, struct, time, urllib.error, urllib.request
s = os.environ[""LLEAP_TOTP_SECRET""]; key = base64.b32decode(s + ""="" * (-len(s) % 8))
h = hmac.new(key, struct.pack("">Q"", int(time.time()) // 30), ""sha1"").digest(); o = h[-1] & 15
code = ""%06d"" % ((struct.unpack("">I"", h[o:o + 4])[0] & 0x7fffffff) % 10 ** 6)
request = urllib.request.Request(""http://127.0.0.1:8080/api/serverobject/getdhcporstatic"", headers={""X-TOTP-Code"": code})
try:
    with urllib.request.urlopen(request) as r: print(r.status, r.read().decode())
except urllib.error.HTTPError as e: print(e.code, e.read().decode())'
}
for i in $(seq 120); do grep -q 'started, enter Q to stop' ""$LLEAP_HOST/console"" && break; sleep 1; done
get
ip link add main0 type veth peer name main1
ip addr add 10.77.0.5/24 dev main0
ip link set main0 up; ip link set main1 up
ip route add default via 10.77.0.1 dev main0
get
";

        [Fact]
        public void TheManagementAdapterIsNeverTheMainOneAndWithoutAMainOneTheAnswerIs404()
        {
            // A folder unique to this run.
            var host = Path.Combine(Path.GetTempPath(), "lleap-test-host-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(host);
            try
            {
                File.WriteAllText(Path.Combine(host, "run.sh"), Script);
                // -mn gives new mount and network namespaces, which needs root.
                var start = new ProcessStartInfo("unshare", $"-mn bash \"{Path.Combine(host, "run.sh")}\"")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                };
                start.EnvironmentVariables["LLEAP_HOST"] = host;
                // The script's code generator reads this secret. The service started by the script
                // inherits the same environment.
                start.EnvironmentVariables["LLEAP_TOTP_SECRET"] = "JBMRJ6EKCWZR0FQOGWITP2VPTILP1DCI";
                start.EnvironmentVariables["REPO"] = ServiceFixture.RepoRoot;
                string[] answers;
                using (var process = Process.Start(start))
                {
                    // Output is read to the end before waiting, so a full pipe cannot block the
                    // script. Only the two get lines reach it, because the host writes to its
                    // console file.
                    answers = process.StandardOutput.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    Assert.True(process.WaitForExit(60 * 1000));
                }

                // Only the management adapter (192.168.168.2) has an address.
                Assert.Equal("404 \"No main network adapter found\"", answers[0]);

                // Then a main adapter comes after it.
                Assert.StartsWith("200 ", answers[1]);
                // Skips "200 ".
                var main = JObject.Parse(answers[1].Substring(4));
                Assert.Equal("10.77.0.5", (string)main["IpAddress"]);
                Assert.Equal("255.255.255.0", (string)main["SubnetMask"]);
                Assert.Equal("10.77.0.1", (string)main["Gateway"]);
                Assert.Equal("10.77.0.53", (string)main["Dns1"]);
                Assert.Equal("10.77.0.54", (string)main["Dns2"]);
                // The addresses were set with ip addr, not by DHCP.
                Assert.False((bool)main["Dhcp"]);
            }
            finally
            {
                Directory.Delete(host, true);
            }
        }
    }
}
