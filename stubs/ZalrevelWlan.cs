// Stand-in for the vendor's WLAN library Zalrevel.Wlan.Internal (a copy of the "Managed Wifi API" over
// Windows' native WLAN API, wlanapi.dll), which only exists on Windows. Only the members that
// NetworkManager calls are here.
//
// The Wi-Fi interfaces and the networks each one sees are kept by the Windows host stand-in in a JSON file:
//   wlan.json in $LLEAP_HOST (or, without LLEAP_HOST, beside the exe). A missing file means no Wi-Fi interface.
// The file holds an array of interfaces:
//   [
//     {
//       "name": "Wi-Fi",
//       "networks": [
//         { "ssid": "Lab", "profile": "Lab", "signal": 80, "connected": true, "has_profile": true,
//           "auth": "RSNA_PSK", "cipher": "CCMP" }
//       ]
//     }
//   ]
// ("ssid" empty or missing = hidden network; "auth"/"cipher" are Dot11AuthAlgorithm/Dot11CipherAlgorithm
// names or numbers). The file is read on every call, so it always is the last scan's result: Scan() has
// nothing more to do. The netsh stand-in (stubs/host/bin/netsh) takes a network with "has_profile" as a saved
// profile: its "wlan connect" sets "connected", its "wlan set profileparameter" adds "connection_mode".

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace Zalrevel.Wlan.Internal
{
    public static class Wlan
    {
        [Flags]
        public enum WlanGetAvailableNetworkFlags
        {
            IncludeAllAdhocProfiles = 0x00000001,
            IncludeAllManualHiddenProfiles = 0x00000002
        }

        public enum Dot11CipherAlgorithm : uint
        {
            None = 0x00,
            WEP40 = 0x01,
            TKIP = 0x02,
            CCMP = 0x04,
            WEP104 = 0x05,
            WPA_UseGroup = 0x100,
            WEP = 0x101
        }

        public enum Dot11AuthAlgorithm : uint
        {
            IEEE80211_Open = 1,
            IEEE80211_SharedKey = 2,
            WPA = 3,
            WPA_PSK = 4,
            WPA_None = 5,
            RSNA = 6,
            RSNA_PSK = 7
        }

        [Flags]
        public enum WlanAvailableNetworkFlags
        {
            Connected = 0x00000001,
            HasProfile = 0x00000002
        }

        public struct Dot11Ssid
        {
            public uint SSIDLength;
            public byte[] SSID;
        }

        public struct WlanAvailableNetwork
        {
            public string profileName;
            public Dot11Ssid dot11Ssid;
            public uint wlanSignalQuality;
            public Dot11AuthAlgorithm dot11DefaultAuthAlgorithm;
            public Dot11CipherAlgorithm dot11DefaultCipherAlgorithm;
            public WlanAvailableNetworkFlags flags;
        }
    }

    public class WlanClient
    {
        public class WlanInterface
        {
            internal WlanInterface(string name)
            {
                InterfaceName = name;
            }

            public string InterfaceName { get; }

            public void Scan()
            {
            }

            public Wlan.WlanAvailableNetwork[] GetAvailableNetworkList(Wlan.WlanGetAvailableNetworkFlags flags)
            {
                var host = WlanHost.Load().FirstOrDefault(i => i.Name == InterfaceName);
                if (host == null)
                {
                    // ERROR_NOT_FOUND: the interface is gone.
                    throw new System.ComponentModel.Win32Exception(1168);
                }
                return (host.Networks ?? new List<WlanHost.Network>()).Select(n => n.ToAvailableNetwork()).ToArray();
            }
        }

        private readonly WlanInterface[] _interfaces;

        public WlanClient()
        {
            _interfaces = WlanHost.Load().Select(i => new WlanInterface(i.Name)).ToArray();
        }

        public WlanInterface[] Interfaces
        {
            get { return _interfaces; }
        }
    }

    public static class WlanTools
    {
        // The SSID as text; hidden is set when the network does not broadcast its SSID.
        public static string ToDisplayName(Wlan.Dot11Ssid ssid, ref bool hidden)
        {
            var length = (int)Math.Min(ssid.SSIDLength, (uint)(ssid.SSID?.Length ?? 0));
            hidden = length == 0 || ssid.SSID.Take(length).All(b => b == 0);
            return hidden ? string.Empty : Encoding.UTF8.GetString(ssid.SSID, 0, length);
        }
    }

    internal class WlanHost
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("networks")]
        public List<Network> Networks { get; set; }

        public class Network
        {
            [JsonProperty("ssid")]
            public string Ssid { get; set; }

            [JsonProperty("profile")]
            public string Profile { get; set; }

            [JsonProperty("signal")]
            public uint Signal { get; set; }

            [JsonProperty("connected")]
            public bool Connected { get; set; }

            [JsonProperty("has_profile")]
            public bool HasProfile { get; set; }

            [JsonProperty("auth")]
            public Wlan.Dot11AuthAlgorithm Auth { get; set; } = Wlan.Dot11AuthAlgorithm.IEEE80211_Open;

            [JsonProperty("cipher")]
            public Wlan.Dot11CipherAlgorithm Cipher { get; set; } = Wlan.Dot11CipherAlgorithm.None;

            public Wlan.WlanAvailableNetwork ToAvailableNetwork()
            {
                var ssid = new byte[32];
                var bytes = Encoding.UTF8.GetBytes(Ssid ?? string.Empty);
                var length = Math.Min(bytes.Length, ssid.Length);
                Array.Copy(bytes, ssid, length);
                var flags = (Connected ? Wlan.WlanAvailableNetworkFlags.Connected : 0)
                    | (HasProfile ? Wlan.WlanAvailableNetworkFlags.HasProfile : 0);
                return new Wlan.WlanAvailableNetwork
                {
                    profileName = Profile ?? string.Empty,
                    dot11Ssid = new Wlan.Dot11Ssid { SSIDLength = (uint)length, SSID = ssid },
                    wlanSignalQuality = Signal,
                    dot11DefaultAuthAlgorithm = Auth,
                    dot11DefaultCipherAlgorithm = Cipher,
                    flags = flags
                };
            }
        }

        public static List<WlanHost> Load()
        {
            var path = Path.Combine(Environment.GetEnvironmentVariable("LLEAP_HOST") ?? AppDomain.CurrentDomain.BaseDirectory, "wlan.json");
            if (!File.Exists(path))
            {
                return new List<WlanHost>();
            }
            return JsonConvert.DeserializeObject<List<WlanHost>>(File.ReadAllText(path)) ?? new List<WlanHost>();
        }
    }
}
