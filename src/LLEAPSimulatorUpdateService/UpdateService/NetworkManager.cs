/*
 * Reads and changes the machine's Windows network setup: the wired adapter's IPv4 addressing,
 * whole network profiles, per-profile EAP user data, and Wi-Fi scanning, listing and connecting.
 * GetDHCPOrStatic and SetDHCPOrStatic pick the wired main adapter by the same rule: the first
 * Ethernet interface whose first IPv4 address is non-empty and not 192.168.168.2. Changes are made
 * in three ways: by running netsh as a child process, by handing a temporary file to
 * NetworkConfigManager, or by writing a registry request and waiting for that value to be cleared.
 * A JSON file in the config folder keeps a Validated flag per Wi-Fi profile name; SetValidateWifi
 * writes it and GetAvailableWifiNetworks merges it into scan results. EAP user data is also kept
 * in the permanent settings folder, encrypted with a key derived from the host name.
 */
using Lleap.Simulator.Update.Library;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Zalrevel.Wlan.Internal;
using LLEAPSimulatorUpdateService.Exceptions;
using Lleap.Common.Configs.SharedConfigurations;
using Lleap.Simulator.Update.Common;
using Newtonsoft.Json;
using WlanClient = Zalrevel.Wlan.Internal.WlanClient;

namespace LLEAPSimulatorUpdateService.UpdateService
{
    public static class NetworkManager
    {
        /// <summary>
        /// Returns the IPv4 settings of the main adapter and throws
        /// NoMainNetworkAdapterFoundException when no Ethernet adapter qualifies. For each adapter
        /// only the first IPv4 unicast address is read. The gateway is the first IPv4 gateway, and
        /// any value not found stays an empty string.
        /// </summary>
        public static DhcpOrStaticDto GetDHCPOrStatic()
        {
            var nics = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
            if (nics != null)
            {
                foreach (var nic in nics)
                {
                    // Only Ethernet interfaces are considered, so Wi-Fi adapters never become the
                    // main adapter here.
                    if (nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet && nic.GetIPProperties() != null)
                    {
                        string ipAddress = "";
                        string mask = "";
                        string gateway = "";
                        string dns1 = "";
                        string dns2 = "";
                        bool dhcpenabled = true;
                        foreach (var unicastIPInformation in nic.GetIPProperties().UnicastAddresses)
                        {
                            if (unicastIPInformation.Address.AddressFamily == AddressFamily.InterNetwork)
                            {
                                ipAddress = unicastIPInformation.Address.ToString();
                                mask = unicastIPInformation.IPv4Mask.ToString();

                                foreach (var gatewayIpAddressInformation in nic.GetIPProperties().GatewayAddresses)
                                {
                                    if (gatewayIpAddressInformation.Address.AddressFamily == AddressFamily.InterNetwork)
                                    {
                                        gateway = gatewayIpAddressInformation.Address.ToString();
                                        break;
                                    }
                                }

                                foreach (var dnsIpAddress in nic.GetIPProperties().DnsAddresses)
                                {
                                    if (dnsIpAddress.AddressFamily == AddressFamily.InterNetwork)
                                    {
                                        if (string.IsNullOrEmpty(dns1))
                                        {
                                            dns1 = dnsIpAddress.ToString();
                                        }
                                        else if (string.IsNullOrEmpty(dns2))
                                        {
                                            dns2 = dnsIpAddress.ToString();
                                            break;
                                        }
                                    }
                                }

                                dhcpenabled = nic.GetIPProperties().GetIPv4Properties().IsDhcpEnabled;

                                // Stopping at the first IPv4 entry means a second IPv4 address on
                                // the same adapter is never reported, and the DHCP flag is read
                                // only for the adapter that has one.
                                break;
                            }
                        }

                        // 192.168.168.* is static management network (both wlan and usb-c)
                        Log.Info("GetDHCPOrStatic, adapter: " + nic.NetworkInterfaceType + " " + ipAddress + " @" + nic.Name);
                        if (ipAddress != "192.168.168.2" && ipAddress != "")
                        {
                            Log.Info("GetDHCPOrStatic, found main adapter");
                            return new DhcpOrStaticDto
                            {
                                Dhcp = dhcpenabled,
                                IpAddress = ipAddress,
                                SubnetMask = mask,
                                Gateway = gateway,
                                Dns1 = dns1,
                                Dns2 = dns2
                            };
                        }
                    }
                }
            }

            // If this is reached, no valid network adapter was found.
            throw new NoMainNetworkAdapterFoundException();
        }

        /// <summary>
        /// Finds the main adapter by the same rule as GetDHCPOrStatic and applies dto to it on a
        /// new thread, returning true as soon as that thread is started. True means only that an
        /// adapter was found and the work was started. netsh failures and parse errors inside the
        /// thread are just logged. Returns false when no adapter qualifies or enumeration throws.
        /// </summary>
        public static bool SetDHCPOrStatic(DhcpOrStaticDto dto)
        {
            try
            {
                var nics = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
                if (nics != null)
                {
                    foreach (var nic in nics)
                    {
                        if (nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet && nic.GetIPProperties() != null)
                        {
                            Log.Info("SetDHCPOrStatic, adapter: " + nic.Name);

                            string ipAddress = "";
                            foreach (var unicastIPInformation in nic.GetIPProperties().UnicastAddresses)
                            {
                                if (unicastIPInformation.Address.AddressFamily == AddressFamily.InterNetwork)
                                {
                                    ipAddress = unicastIPInformation.Address.ToString();
                                    break;
                                }
                            }

                            // 192.168.168.* is static management network (both wlan and usb-c)
                            if (ipAddress != "192.168.168.2" && ipAddress != "")
                            {
                                Log.Info("SetDHCPOrStatic, found main adapter");

                                // The netsh calls run off the caller's thread because each may
                                // wait up to 5 seconds: two calls (up to 10 s) for DHCP and up to
                                // four (20 s) for static.
                                Thread t = new Thread(() =>
                                {
                                    try
                                    {
                                        if (dto.Dhcp)
                                        {
                                            //netsh interface ip set address name=MyAddresses dhcp
                                            using (var process = new Process())
                                            {
                                                var dhcpStartInfo = new ProcessStartInfo();
                                                dhcpStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                                                dhcpStartInfo.FileName = "cmd.exe";
                                                // The adapter name is quoted because interface names
                                                // such as "Ethernet 2" can contain spaces.
                                                dhcpStartInfo.Arguments = "/C netsh interface ip set address \"" + nic.Name + "\" dhcp";
                                                Log.Info(dhcpStartInfo.Arguments);
                                                process.StartInfo = dhcpStartInfo;

                                                process.Start();
                                                // If netsh is still running after 5 seconds,
                                                // HasExited is false and the step is logged as
                                                // failed; the process is not killed and the next
                                                // command starts anyway.
                                                process.WaitForExit(5000);

                                                if (!process.HasExited || process.ExitCode != 0)
                                                {
                                                    Log.Error("Failed to set dhcp");
                                                }
                                            }

                                            using (var process = new Process())
                                            {
                                                var dhcpStartInfo = new ProcessStartInfo();
                                                dhcpStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                                                dhcpStartInfo.FileName = "cmd.exe";
                                                // A separate command switches the DNS servers to
                                                // DHCP as well, so the DHCP path takes both the
                                                // address and DNS from the server.
                                                dhcpStartInfo.Arguments = "/C  netsh interface ipv4 set dns name= \"" + nic.Name + "\" source=dhcp";
                                                Log.Info(dhcpStartInfo.Arguments);
                                                process.StartInfo = dhcpStartInfo;

                                                process.Start();
                                                process.WaitForExit(5000);

                                                if (!process.HasExited || process.ExitCode != 0)
                                                {
                                                    Log.Error("Failed to set dns");
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // All three values are parsed before any netsh call,
                                            // so a malformed or null address throws, is caught and
                                            // logged below, and no static setting is applied.
                                            var ip = System.Net.IPAddress.Parse(dto.IpAddress);
                                            var mask = System.Net.IPAddress.Parse(dto.SubnetMask);
                                            var gateway = System.Net.IPAddress.Parse(dto.Gateway);

                                            using (var process = new Process())
                                            {
                                                //netsh interface ip set address name=MyAddresses static 192.168.0.50 255.255.255.128 192.168.0.1
                                                var staticStartInfo = new ProcessStartInfo();
                                                staticStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                                                staticStartInfo.FileName = "cmd.exe";
                                                staticStartInfo.Arguments = "/C  netsh interface ip set address name= \"" + nic.Name + "\" static " + ip + " " + mask + " " + gateway;
                                                Log.Info(staticStartInfo.Arguments);
                                                process.StartInfo = staticStartInfo;

                                                process.Start();
                                                process.WaitForExit(5000);

                                                if (!process.HasExited || process.ExitCode != 0)
                                                {
                                                    Log.Error("Failed to set static ip");
                                                }
                                            }

                                            IPAddress address;
                                            // DNS servers are optional: an empty or unparseable
                                            // Dns1 skips this step. The parse result is only a
                                            // check; the raw dto.Dns1 string is what goes into the
                                            // command.
                                            if (!string.IsNullOrEmpty(dto.Dns1) && IPAddress.TryParse(dto.Dns1, out address))
                                            {
                                                using (var process = new Process())
                                                {
                                                    //netsh interface ipv4 set dns name= "WI-FI" static 1.1.1.1
                                                    var staticStartInfo = new ProcessStartInfo();
                                                    staticStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                                                    staticStartInfo.FileName = "cmd.exe";
                                                    staticStartInfo.Arguments = "/C  netsh interface ipv4 set dns name= \"" + nic.Name + "\" static " + dto.Dns1;
                                                    Log.Info(staticStartInfo.Arguments);
                                                    process.StartInfo = staticStartInfo;

                                                    process.Start();
                                                    process.WaitForExit(5000);

                                                    if (!process.HasExited || process.ExitCode != 0)
                                                    {
                                                        Log.Error("Failed to set dns1");
                                                    }
                                                }
                                            }

                                            // index=2 places this server second, after the one set
                                            // from Dns1. It is set even when Dns1 was skipped.
                                            if (!string.IsNullOrEmpty(dto.Dns2) && IPAddress.TryParse(dto.Dns2, out address))
                                            {
                                                using (var process = new Process())
                                                {
                                                    //netsh interface ipv4 set dns name= "WI-FI" static 1.1.1.1 index=2
                                                    var staticStartInfo = new ProcessStartInfo();
                                                    staticStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                                                    staticStartInfo.FileName = "cmd.exe";
                                                    staticStartInfo.Arguments = "/C  netsh interface ipv4 set dns name= \"" + nic.Name + "\" static " + dto.Dns2 + " index=2";
                                                    Log.Info(staticStartInfo.Arguments);
                                                    process.StartInfo = staticStartInfo;

                                                    process.Start();
                                                    process.WaitForExit(5000);

                                                    if (!process.HasExited || process.ExitCode != 0)
                                                    {
                                                        Log.Error("Failed to set dns2");
                                                    }
                                                }
                                            }
                                        }

                                    }
                                    catch (Exception ex)
                                    {
                                        // The caller has already received true, so a failure here
                                        // shows up only in the log.
                                        Log.Error(ex, "Error applying dhcp/static ip");
                                    }

                                });

                                t.Start();

                                return true;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error calling SetDHCPOrStatic");

                return false;
            }

            // Reached when no Ethernet adapter has a qualifying IPv4 address.
            return false;
        }

        /// <summary>
        /// ApplyConfig is given a file path, so the profile text is first written to a temp file.
        /// The file is deleted in the finally block even if applying throws, and the exception
        /// still reaches the caller.
        /// </summary>
        public static void SetNetworkConfiguration(string profile)
        {
            var netConfigManager = new NetworkConfig.NetworkConfigManager();
            var tempFilename = Path.GetTempFileName();
            File.WriteAllText(tempFilename, profile);

            try
            {
                netConfigManager.ApplyConfig(tempFilename);
            }
            finally
            {
                File.Delete(tempFilename);
            }
        }

        /// <summary>
        /// A null or empty xml only deletes the stored encrypted copy for the profile and returns
        /// true. Otherwise the XML is written to a temp file, and its path is handed over through a
        /// registry value. The method then polls once a second, for up to 10 seconds, until that
        /// value is empty, and deletes the temp file whether or not the value was cleared. Last, an
        /// encrypted copy is saved as EAPUserData.&lt;profile&gt;.xml.crypt; false means only that
        /// this save failed.
        /// </summary>
        public static bool SetNetworkEAPUserDataStatic(string profile, string xml)
        {
            try
            {
                if (string.IsNullOrEmpty(xml))
                {
                    File.Delete(Path.Combine(SystemMonitor.GetPermanentSettingsFolder(), "EAPUserData." + profile + ".xml.crypt"));

                    return true;
                }

                var tempFile = Path.GetTempFileName();
                File.WriteAllText(tempFile, xml);

                try
                {
                    // ask Simman service to do it for us, since it has elevated privileges
                    Log.Info("Request ApplyEAPUserData");

                    // The value has the form "<profile>;<temp file path>", e.g. "Office;<path>".
                    // If writing it fails, the error is only logged and the wait below still runs
                    // its full 10 seconds.
                    Lleap.Common.Abstractions.RegistryAccessor.LocalMachine
                        .CreateSubKey("Software\\Zalrevel Medical\\SimMan3G", false)
                        .SetValue("ApplyEAPUserData", $"{profile};{tempFile}", Microsoft.Win32.RegistryValueKind.String);
                }
                catch (Exception ex)
                {
                    Log.Info("Error requesting ApplyEAPUserData: " + ex);
                }

                // wait for it to be done
                for (int i = 0; i < 10; i++)
                {
                    Thread.Sleep(1000);

                    try
                    {
                        // A missing value reads as null and counts as done, the same as an empty
                        // one. Registry read errors are swallowed so polling goes on.
                        if (string.IsNullOrEmpty(Lleap.Common.Abstractions.RegistryAccessor.LocalMachine.CreateSubKey("Software\\Zalrevel Medical\\SimMan3G", false).GetValue("ApplyEAPUserData", null) as string))
                        {
                            // done!
                            break;
                        }
                    }
                    catch { }
                }

                Log.Info("Request completed, clean up file");
                File.Delete(tempFile);

                try
                {
                    // The stored copy is encrypted with Encrypt below, so it can be read back only
                    // with Decrypt on a machine with the same host name.
                    File.WriteAllText(Path.Combine(SystemMonitor.GetPermanentSettingsFolder(), "EAPUserData." + profile + ".xml.crypt"), Encrypt(xml));
                }
                catch (Exception)
                {
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.Info(ex.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Builds one string dictionary per visible network on every WLAN interface, with keys
        /// name, strength, connected, cipher, auth and iface. When the network's profile name has
        /// saved settings, it also gets one lower-cased key per NetworkManagerWifiSettings
        /// property. An error on one interface is logged; networks already added are kept and the
        /// next interface is tried. An error creating the client returns null.
        /// </summary>
        public static AvailableWifiNetworksDto GetAvailableWifiNetworks(IBaseFolders folders)
        {
            List<Dictionary<string, string>> ret;
            Dictionary<string, NetworkManagerWifiSettings> wifiSettings;
            try
            {
                WlanClient client = new WlanClient();

                ret = new List<Dictionary<string, string>>();
                foreach (WlanClient.WlanInterface wlanIface in client.Interfaces)
                {
                    try
                    {
                        // The settings file is read again for each interface, so a change written
                        // between interfaces is seen.
                        wifiSettings = LoadWifiSettings(folders);
                        
                        foreach (Wlan.WlanAvailableNetwork network in wlanIface.GetAvailableNetworkList(Wlan.WlanGetAvailableNetworkFlags.IncludeAllAdhocProfiles))
                        {
                            var networkDict = new Dictionary<string, string>();
                            Boolean hidden = false;
                            // ToDisplayName sets hidden by reference; networks it flags as hidden
                            // are left out of the result entirely.
                            networkDict["name"] = WlanTools.ToDisplayName(network.dot11Ssid, ref hidden);
                            if (!hidden)
                            {
                                networkDict["strength"] = network.wlanSignalQuality.ToString() ?? "";
                                // "True" when the Connected bit is set in network.flags, otherwise
                                // "False".
                                networkDict["connected"] = (((int)network.flags & (int)Wlan.WlanAvailableNetworkFlags.Connected) > 0).ToString() ?? "";
                                networkDict["cipher"] = network.dot11DefaultCipherAlgorithm.ToString();
                                networkDict["auth"] = network.dot11DefaultAuthAlgorithm.ToString();

                                networkDict["iface"] = wlanIface.InterfaceName;

                                NetworkManagerWifiSettings settings = null;
                                // The lookup uses profileName, the same key SetValidateWifi stores
                                // under, not the displayed SSID.
                                if (wifiSettings.TryGetValue(network.profileName, out settings))
                                {
                                    foreach (var prop in typeof(NetworkManagerWifiSettings).GetProperties())
                                    {
                                        // Property names are lower-cased, so Validated becomes the
                                        // key "validated" with the value "True" or "False".
                                        networkDict[prop.Name.ToLower()] = prop.GetValue(settings, null)?.ToString();
                                    }
                                }

                                ret.Add(networkDict);
                            }
                        }
                    }

                    catch (Exception ex)
                    {
                        Log.Info(ex.ToString());
                    }
                }

                return new AvailableWifiNetworksDto
                {
                    Networks = ret
                };
            }
            catch (Exception ex)
            {
                Log.Info(ex.ToString());
            }

            return null;
        }

        /// <summary>
        /// Exceptions from creating the client or from Scan are not caught here, so they reach
        /// callers such as ConnectToWifiProfileOrThrow.
        /// </summary>
        public static void TriggerNetworkScan()
        {
            WlanClient client = new WlanClient();
            foreach (WlanClient.WlanInterface wlanIface in client.Interfaces)
            {
                wlanIface.Scan();     
            }
        }

        /// <summary>
        /// Returns the exported profile, or null after logging any error.
        /// </summary>
        public static string GetNetworkConfiguration()
        {
            try
            {
                var netConfigManager = new NetworkConfig.NetworkConfigManager();
                return netConfigManager.ExportCompleteProfile(false);
            }
            catch (Exception ex)
            {
                Log.Info("Error getting network config: " + ex.ToString());
                return null;
            }  
        }


        /// <summary>
        /// The host name is the password for key derivation, so data from Encrypt decrypts only on
        /// a machine with the same host name. Renaming the host makes stored .xml.crypt files
        /// unreadable.
        /// </summary>
        private static readonly string PasswordHash = Dns.GetHostName();
        private static readonly string SaltKey = "SALT_PLACEHOLDER";
        /// <summary>
        /// Used as ASCII bytes for the IV; with Rijndael's default 128-bit block, the IV must be
        /// exactly 16 bytes.
        /// </summary>
        private static readonly string VIKey = "IV_PLACEHOLDER16";

        /// <summary>
        /// Derives a 32-byte (AES-256) key from the host name and salt, encrypts the UTF-8 text in
        /// CBC mode with zero padding, and returns Base64. For example, 20 bytes of input are
        /// padded to 32 bytes, which become 44 Base64 characters. Because the padding is zeros,
        /// trailing NUL characters in the plain text cannot be told apart from padding.
        /// </summary>
        public static string Encrypt(string plainText)
        {
            byte[] plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            byte[] keyBytes = new Rfc2898DeriveBytes(PasswordHash, Encoding.ASCII.GetBytes(SaltKey)).GetBytes(256 / 8);
            RijndaelManaged symmetricKey = new RijndaelManaged() { Mode = CipherMode.CBC, Padding = PaddingMode.Zeros };
            ICryptoTransform encryptor = symmetricKey.CreateEncryptor(keyBytes, Encoding.ASCII.GetBytes(VIKey));

            byte[] cipherTextBytes;

            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                {
                    cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
                    cryptoStream.FlushFinalBlock();
                    // The array is taken after FlushFinalBlock so that the padded last block is
                    // included.
                    cipherTextBytes = memoryStream.ToArray();
                    cryptoStream.Close();
                }
                memoryStream.Close();
            }
            return Convert.ToBase64String(cipherTextBytes);
        }

        /// <summary>
        /// Reverses Encrypt with the same key and IV but with PaddingMode.None, so the zero padding
        /// comes back as data and is cut off by the TrimEnd on '\0'. The Base64 input must decode
        /// to a multiple of 16 bytes.
        /// </summary>
        public static string Decrypt(string encryptedText)
        {
            byte[] cipherTextBytes = Convert.FromBase64String(encryptedText);
            byte[] keyBytes = new Rfc2898DeriveBytes(PasswordHash, Encoding.ASCII.GetBytes(SaltKey)).GetBytes(256 / 8);
            var symmetricKey = new RijndaelManaged() { Mode = CipherMode.CBC, Padding = PaddingMode.None };

            ICryptoTransform decryptor = symmetricKey.CreateDecryptor(keyBytes, Encoding.ASCII.GetBytes(VIKey));

            var memoryStream = new MemoryStream(cipherTextBytes);
            var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read);
            // Without padding removal the output is the same length as the ciphertext, so this
            // buffer is large enough.
            byte[] plainTextBytes = new byte[cipherTextBytes.Length];

            int decryptedByteCount = cryptoStream.Read(plainTextBytes, 0, plainTextBytes.Length);
            memoryStream.Close();
            cryptoStream.Close();
            return Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount).TrimEnd("\0".ToCharArray());
        }

        /// <summary>
        /// Reads the whole settings file, creates the profile's entry if it is missing, sets its
        /// flag and writes the file back. LoadWifiSettings returns an empty map when the file
        /// cannot be read, so in that case the save keeps only this one entry.
        /// </summary>
        public static void SetValidateWifi(string profileName, bool isValidated, IBaseFolders folders)
        {
            var settings = LoadWifiSettings(folders);

            NetworkManagerWifiSettings s = null;
            if (!settings.TryGetValue(profileName, out s))
            {
                s = new NetworkManagerWifiSettings();
            }

            s.Validated = isValidated;
            settings[profileName] = s;

            SaveWifiSettings(settings, folders);
        }

        /// <summary>
        /// Creates the UpdateService subfolder if it is missing, so SaveWifiSettings can write
        /// without checking.
        /// </summary>
        private static string GetWifiSettingsFilename(IBaseFolders folders)
        {
            string configFolderUpdateService = Path.Combine(folders.ConfigFolder, "UpdateService");
            string settingsFile = Path.Combine(configFolderUpdateService, "wifiSettings.json");

            if (!Directory.Exists(configFolderUpdateService))
                Directory.CreateDirectory(configFolderUpdateService);
            return settingsFile;
        }

        /// <summary>
        /// Returns an empty map when the file is missing or reading or parsing fails; errors are
        /// only logged.
        /// </summary>
        private static Dictionary<string, NetworkManagerWifiSettings> LoadWifiSettings(IBaseFolders folders)
        {
            try
            {
                string settingsFile = GetWifiSettingsFilename(folders);

                if (File.Exists(settingsFile))
                {
                    return JsonConvert.DeserializeObject<Dictionary<string, NetworkManagerWifiSettings>>(File.ReadAllText(settingsFile));
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error loading wifi settings");
            }

            return new Dictionary<string, NetworkManagerWifiSettings>();
        }

        /// <summary>
        /// Failures are logged and not reported, so callers such as SetValidateWifi cannot tell
        /// whether the flag was saved.
        /// </summary>
        private static void SaveWifiSettings(Dictionary<string, NetworkManagerWifiSettings> settings, IBaseFolders folders)
        {
            try
            {
                string settingsFile = GetWifiSettingsFilename(folders);
                string json = JsonConvert.SerializeObject(settings);
                File.WriteAllText(settingsFile, json);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error saving wifi settings");
            }
        }

        /// <summary>
        /// Starts a scan, then runs netsh wlan connect with the sanitised name as both profile and
        /// SSID. Any text on standard error counts as failure; the exit code is not checked. On
        /// success, the app setting "ensure_single_network_saved" chooses the reconnect policy:
        /// exactly "true" sets every other profile to manual, and any other value, or none, sets
        /// all to auto. Every failure leaves as a NetworkConnectionException that wraps the cause,
        /// including the one thrown inside the try.
        /// </summary>
        internal static bool ConnectToWifiProfileOrThrow(string profile)
        {
            string errorOutput = string.Empty;

            try
            {
                TriggerNetworkScan();

                string sanitizedProfileName = SanitizeWifiProfileName(profile);

                var processStartInfo = new ProcessStartInfo("netsh", $"wlan connect name=\"{sanitizedProfileName}\" ssid=\"{sanitizedProfileName}\"")
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using (var process = Process.Start(processStartInfo))
                {
                    // Standard output is read to the end before standard error.
                    string output = process.StandardOutput.ReadToEnd();
                    errorOutput = process.StandardError.ReadToEnd();
                    process.WaitForExit();

                    Log.Info("Wi-Fi connection attempt output: " + output, "Connection Status");
                }

                if (!string.IsNullOrEmpty(errorOutput))
                {
                    Log.Error("Error output from Wi-Fi connection attempt: " + errorOutput);
                    throw new NetworkConnectionException($"Error connecting to Wi-Fi profile {profile}: {errorOutput}");
                }

                var ensureSingleNetworkSaved = System.Configuration.ConfigurationManager.AppSettings.Get("ensure_single_network_saved");
                if(ensureSingleNetworkSaved == "true")
                {
                    // Profiles are excluded by the profile string as passed in, not by the
                    // sanitised name.
                    SetAllWifiProfilesToNotReconnectExcept(profile);
                }
                else
                {
                    SetAllWifiProfilesToAutomaticallyReconnect();
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"Error connecting to Wi-Fi. Error output: {errorOutput}");
                throw new NetworkConnectionException($"Error connecting to Wi-Fi profile {profile}: {errorOutput}", ex);
            }
        }

        /// <summary>
        /// Double quotes are removed so the name cannot end the quoted netsh argument early, and
        /// surrounding spaces are trimmed: ` My "Net" ` becomes `My Net`. A null or blank name
        /// throws ArgumentException, which the caller wraps.
        /// </summary>
        private static string SanitizeWifiProfileName(string profile)
        {
            if (string.IsNullOrWhiteSpace(profile))
            {
                throw new ArgumentException("Profile name cannot be null or empty.");
            }
            return profile.Replace("\"", string.Empty).Trim();
        }

        /// <summary>
        /// Sets connectionMode=manual on every saved profile except the given one. Except compares
        /// names exactly and drops duplicates. An exception is only logged and stops the profiles
        /// not yet processed.
        /// </summary>
        internal static void SetAllWifiProfilesToNotReconnectExcept(string profileToAutoConnect)
        {
            var excludedProfiles = new List<string> { profileToAutoConnect };

            try
            {
                Log.Info($"Setting all wifi profiles except \"{profileToAutoConnect}\" to not automatically reconnect.");

                var profilesToSet = GetAllWifiProfiles().Except(excludedProfiles).ToList();
                foreach (var profile in profilesToSet)
                {
                    var processStartInfo = new ProcessStartInfo("netsh", $"wlan set profileparameter name=\"{profile}\" connectionMode=manual")
                    {
                        RedirectStandardOutput = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };

                    using (var process = Process.Start(processStartInfo))
                    {
                        process.StandardOutput.ReadToEnd();
                        process.WaitForExit();
                    }
                }

                Log.Info($"Set all wifi profiles except \"{profileToAutoConnect}\" to not automatically reconnect.", "Success");
            }
            catch (Exception ex)
            {
                Log.Info("Error setting profiles to not auto reconnect: " + ex.Message, "Error");
            }
        }

        /// <summary>
        /// Same loop as above, but sets connectionMode=auto on every saved profile; errors are only
        /// logged.
        /// </summary>
        internal static void SetAllWifiProfilesToAutomaticallyReconnect()
        {
            try
            {
                Log.Info("Setting all wifi profiles to automatically reconnect.");

                var profiles = GetAllWifiProfiles();
                foreach (var profile in profiles)
                {
                    var processStartInfo = new ProcessStartInfo("netsh", $"wlan set profileparameter name=\"{profile}\" connectionMode=auto")
                    {
                        RedirectStandardOutput = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };

                    using (var process = Process.Start(processStartInfo))
                    {
                        process.StandardOutput.ReadToEnd();
                        process.WaitForExit();
                    }
                }

                Log.Info("Set all wifi profiles to automatically reconnect.", "Success");
            }
            catch (Exception ex)
            {
                Log.Info("Error setting profiles to auto reconnect: " + ex.Message, "Error");
            }
        }

        /// <summary>
        /// Parses the text output of "netsh wlan show profiles": each line starting with "All User
        /// Profile" yields the trimmed text after its first colon. For example, "    All User
        /// Profile     : Office" gives "Office", and a name containing a colon keeps everything
        /// after the first one. Returns whatever was collected, or an empty list, when an error is
        /// logged.
        /// </summary>
        internal static List<string> GetAllWifiProfiles()
        {
            var profileNames = new List<string>();

            try
            {
                var processStartInfo = new ProcessStartInfo("netsh", "wlan show profiles")
                {
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using (var process = Process.Start(processStartInfo))
                {
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();

                    // Filter lines that start with "All User Profile"
                    var lines = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                        .Where(x => x.Trim().StartsWith("All User Profile"));

                    foreach (var line in lines)
                    {
                        int colonIndex = line.IndexOf(":");
                        if (colonIndex >= 0)
                        {
                            string profileName = line.Substring(colonIndex + 1).Trim();
                            profileNames.Add(profileName);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Info("Error retrieving wifi profiles: " + ex.Message, "Error");
            }

            return profileNames;
        }
    }

    /// <summary>
    /// Per-profile settings saved as JSON by profile name. GetAvailableWifiNetworks also shows each
    /// public property as a lower-cased key.
    /// </summary>
    public class NetworkManagerWifiSettings
    {
        public bool Validated { get; set; }
    }
}
