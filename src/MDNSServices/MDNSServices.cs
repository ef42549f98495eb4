using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Lleap.Simulator.Update.Common;
using Makaretu.Dns;

// mDNS / DNS-SD publishing and browsing on Makaretu.Dns.Multicast.
// Only plain DNS-SD records are used (PTR, SRV, TXT, A/AAAA).
namespace MDNSServices
{
    /// <summary>The services that this machine publishes.</summary>
    public enum mZalrevelDNSTypes
    {
        /// <summary>
        /// A new member needs a case in GetServiceType, or publishing it throws.
        /// </summary>
        LLEAP
    }

    /// <summary>
    /// What is published on the network, and the DNS-SD parts that publisher and resolver share.
    /// </summary>
    public static class mZalrevelDNS
    {
        /// <summary>
        /// Appended to service and host names; compared case-insensitively.
        /// </summary>
        public const string LocalDomain = "local";

        /// <summary>The DNS-SD service type of each published service.</summary>
        public static string GetServiceType(mZalrevelDNSTypes type)
        {
            switch (type)
            {
                case mZalrevelDNSTypes.LLEAP:
                    return "_lleap._tcp";
                default:
                    throw new ArgumentOutOfRangeException("type", type, "Unknown mDNS service type");
            }
        }

        /// <summary>This machine's host name without any domain, as Bonjour uses it ("name" of "name.local").</summary>
        public static string GetLocalHostName()
        {
            string host = Dns.GetHostName();
            int dot = host.IndexOf('.');
            // "pc1.corp.example" gives "pc1". A name starting with a dot is returned whole.
            return dot > 0 ? host.Substring(0, dot) : host;
        }

        /// <summary>"_simse._tcp" or "_simse._tcp.local." as the full name "_simse._tcp.local".</summary>
        public static DomainName GetServiceName(string serviceType)
        {
            // "_lleap._tcp." becomes "_lleap._tcp.local". A name already ending in "local" is not
            // joined twice.
            DomainName name = new DomainName(serviceType.Trim().TrimEnd('.'));
            if (!name.Labels.Last().Equals(LocalDomain, StringComparison.OrdinalIgnoreCase))
            {
                name = DomainName.Join(name, new DomainName(LocalDomain));
            }
            return name;
        }
    }

    /// <summary>
    /// Publishes one service instance (named after this machine) of a type on a port, with the records as TXT
    /// "key=value" strings; SRV points at "hostname.local", like Bonjour does.
    /// </summary>
    public class mDNSPublisher
    {
        /// <summary>
        /// Guards mdns, discovery, profile, records and port; Publish, UnPublish and the setters
        /// all take it.
        /// </summary>
        private readonly object sync = new object();
        private readonly mZalrevelDNSTypes type;
        private readonly Dictionary<string, string> records;
        private int port;
        private MulticastService mdns;
        private ServiceDiscovery discovery;
        private ServiceProfile profile;

        public mDNSPublisher(mZalrevelDNSTypes type, Dictionary<string, string> records, int port)
        {
            this.type = type;
            // A copy: the caller keeps changing its own dictionary and hands it in again later.
            this.records = records == null ? new Dictionary<string, string>() : new Dictionary<string, string>(records);
            this.port = port;
        }

        /// <summary>
        /// Does nothing while already published. On failure everything is torn down and the
        /// exception rethrown, so a later call can retry.
        /// </summary>
        public void Publish()
        {
            lock (sync)
            {
                if (profile != null)
                {
                    return;
                }

                try
                {
                    mdns = new MulticastService();
                    discovery = new ServiceDiscovery(mdns);
                    mdns.Start();
                    profile = CreateProfile();
                    discovery.Advertise(profile);
                    discovery.Announce(profile);
                }
                catch
                {
                    Stop();
                    throw;
                }
            }

            Log.Info(string.Format("mDNS: published {0}.{1} on port {2}",
                mZalrevelDNS.GetLocalHostName(), mZalrevelDNS.GetServiceType(type), port));
        }

        /// <summary>
        /// Does nothing when not published. Stop runs even if the goodbye fails, so the service is
        /// always torn down.
        /// </summary>
        public void UnPublish()
        {
            lock (sync)
            {
                if (profile == null)
                {
                    return;
                }

                try
                {
                    // Sends the goodbye (TTL 0) for the instance.
                    discovery.Unadvertise(profile);
                }
                catch (Exception ex)
                {
                    Log.Error("mDNS: unpublish failed: " + ex.Message);
                }
                Stop();
            }

            Log.Info("mDNS: unpublished " + mZalrevelDNS.GetServiceType(type));
        }

        /// <summary>
        /// While unpublished the port is only stored and takes effect on the next Publish.
        /// </summary>
        public void SetPort(int port)
        {
            lock (sync)
            {
                if (this.port == port)
                {
                    return;
                }
                this.port = port;
                Republish();
            }
        }

        public void ClearRecords()
        {
            lock (sync)
            {
                if (records.Count == 0)
                {
                    return;
                }
                records.Clear();
                Republish();
            }
        }

        /// <summary>
        /// Merges: keys are added or overwritten, never removed, and null does nothing.
        /// ClearRecords is the only way to drop keys. Republishes only when some value actually
        /// differs.
        /// </summary>
        public void SetRecords(Dictionary<string, string> records)
        {
            lock (sync)
            {
                bool changed = false;
                if (records != null)
                {
                    foreach (KeyValuePair<string, string> record in records)
                    {
                        string old;
                        if (!this.records.TryGetValue(record.Key, out old) || old != record.Value)
                        {
                            this.records[record.Key] = record.Value;
                            changed = true;
                        }
                    }
                }
                if (changed)
                {
                    Republish();
                }
            }
        }

        // Under sync. Goodbye for the old records, then advertise and announce the new ones.
        private void Republish()
        {
            if (profile == null)
            {
                return;
            }

            discovery.Unadvertise(profile);
            // Drops the old entries from the catalog so stale port or TXT records don't stay
            // beside the new profile's.
            discovery.NameServer.Catalog.TryRemove(profile.FullyQualifiedName, out _);
            discovery.NameServer.Catalog.TryRemove(profile.HostName, out _);

            profile = CreateProfile();
            discovery.Advertise(profile);
            discovery.Announce(profile);
        }

        // Under sync.
        private void Stop()
        {
            // profile is the published flag tested by Publish, UnPublish and Republish, so it is
            // cleared first.
            profile = null;
            if (discovery != null)
            {
                discovery.Dispose();
                discovery = null;
            }
            if (mdns != null)
            {
                mdns.Stop();
                mdns.Dispose();
                mdns = null;
            }
        }

        private ServiceProfile CreateProfile()
        {
            string host = mZalrevelDNS.GetLocalHostName();
            DomainName serviceName = new DomainName(mZalrevelDNS.GetServiceType(type));
            // The instance is the bare host label, e.g. "pc1._lleap._tcp.local". The port is cast
            // to ushort, so 70000 would become 4464.
            ServiceProfile result = new ServiceProfile(new DomainName(new[] { host }), serviceName, (ushort)port);

            // Makaretu names the host "<instance>.<service>.local"; Bonjour uses the machine's "<host>.local".
            DomainName hostName = new DomainName(new[] { host, mZalrevelDNS.LocalDomain });
            result.HostName = hostName;
            foreach (ResourceRecord resource in result.Resources)
            {
                SRVRecord srv = resource as SRVRecord;
                TXTRecord txt = resource as TXTRecord;
                if (srv != null)
                {
                    srv.Target = hostName;
                }
                else if (txt != null)
                {
                    // One "key=value" string per record, in dictionary order.
                    txt.Strings = records.Select(r => r.Key + "=" + r.Value).ToList();
                    if (txt.Strings.Count == 0)
                    {
                        // A TXT record must hold at least one string; a single empty one stands
                        // for no records.
                        txt.Strings.Add("");
                    }
                }
                else if (resource is AddressRecord)
                {
                    // Address records carry the same host name, so the SRV target resolves.
                    resource.Name = hostName;
                }
            }
            return result;
        }
    }

    /// <summary>A service instance found by BonjourResolver.</summary>
    public class ServiceInfo
    {
        public ServiceInfo()
        {
            TxtDictionary = new Dictionary<string, string>();
        }

        public string InstanceName { get; internal set; }

        /// <summary>The SRV target, e.g. "somname.local".</summary>
        public string HostName { get; internal set; }

        /// <summary>The SRV target without ".local", e.g. "somname".</summary>
        public string HostNameWithoutDomain { get; internal set; }

        public int Port { get; internal set; }

        public Dictionary<string, string> TxtDictionary { get; internal set; }
    }

    /// <summary>
    /// Finds instances of service types: Connect() asks, answers are collected until Disconnect(), and
    /// GetServiceList() gives the instances whose SRV record came, keyed by instance name.
    /// Never throws from Connect/Disconnect (callers run it on a timer): errors are logged.
    /// </summary>
    public class BonjourResolver
    {
        private readonly object sync = new object();
        private readonly List<DomainName> serviceNames;
        private readonly Dictionary<DomainName, ServiceInfo> found = new Dictionary<DomainName, ServiceInfo>();
        private MulticastService mdns;

        public BonjourResolver(List<string> serviceTypes)
        {
            // Types become full "….local" names so they compare equal to the PTR names in answers.
            serviceNames = (serviceTypes ?? new List<string>()).Select(mZalrevelDNS.GetServiceName).ToList();
        }

        /// <summary>
        /// A second call while connected does nothing and keeps results. A fresh connect forgets
        /// earlier results. After a failed start the next call retries.
        /// </summary>
        public void Connect()
        {
            lock (sync)
            {
                if (mdns != null)
                {
                    return;
                }

                found.Clear();
                try
                {
                    mdns = new MulticastService();
                    mdns.AnswerReceived += OnAnswer;
                    mdns.Start();
                    foreach (DomainName serviceName in serviceNames)
                    {
                        // Only PTR is asked here; SRV and TXT are asked per instance in OnAnswer
                        // when an answer lacks them.
                        mdns.SendQuery(serviceName, DnsClass.IN, DnsType.PTR);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("mDNS: query failed: " + ex.Message);
                    StopService();
                }
            }
        }

        public void Disconnect()
        {
            lock (sync)
            {
                StopService();
            }
        }

        /// <summary>
        /// The dictionary is new per call, but the ServiceInfo objects are shared and keep changing
        /// until Disconnect. Instances with the same name under different types overwrite one
        /// another.
        /// </summary>
        public Dictionary<string, ServiceInfo> GetServiceList()
        {
            lock (sync)
            {
                Dictionary<string, ServiceInfo> list = new Dictionary<string, ServiceInfo>();
                foreach (ServiceInfo info in found.Values)
                {
                    if (info.HostName != null)
                    {
                        list[info.InstanceName] = info;
                    }
                }
                return list;
            }
        }

        // Under sync.
        private void StopService()
        {
            if (mdns == null)
            {
                return;
            }

            try
            {
                // Unsubscribing first stops new answers; OnAnswer's null check covers one already
                // in flight.
                mdns.AnswerReceived -= OnAnswer;
                mdns.Stop();
                mdns.Dispose();
            }
            catch (Exception ex)
            {
                Log.Error("mDNS: stop failed: " + ex.Message);
            }
            // Cleared even after a failed stop, so Connect can start afresh.
            mdns = null;
        }

        private void OnAnswer(object sender, MessageEventArgs e)
        {
            try
            {
                lock (sync)
                {
                    // An answer may still arrive just after Disconnect.
                    if (mdns == null)
                    {
                        return;
                    }

                    // Responders often place SRV, TXT and addresses among additional records, so
                    // both sections are read.
                    List<ResourceRecord> resources = e.Message.Answers.Concat(e.Message.AdditionalRecords).ToList();
                    List<DomainName> asked = new List<DomainName>();

                    foreach (PTRRecord ptr in resources.OfType<PTRRecord>())
                    {
                        DomainName serviceName = serviceNames.FirstOrDefault(s => s == ptr.Name);
                        if (serviceName == null)
                        {
                            continue;
                        }
                        // TTL 0 is a goodbye: the instance is forgotten.
                        if (ptr.TTL == TimeSpan.Zero)
                        {
                            found.Remove(ptr.DomainName);
                            continue;
                        }
                        // Called for its side effect of adding the entry.
                        GetInfo(ptr.DomainName, serviceName);
                    }

                    foreach (ResourceRecord resource in resources)
                    {
                        ServiceInfo info;
                        // SRV and TXT count only for instances already known from a PTR. The PTR
                        // loop runs first so records in the same message apply.
                        if (!(resource is SRVRecord || resource is TXTRecord) || !found.TryGetValue(resource.Name, out info))
                        {
                            continue;
                        }

                        SRVRecord srv = resource as SRVRecord;
                        if (srv != null)
                        {
                            // E.g. "pc1.local".
                            info.HostName = string.Join(".", srv.Target.Labels);
                            info.HostNameWithoutDomain = WithoutLocalDomain(srv.Target);
                            info.Port = srv.Port;
                        }
                        else
                        {
                            // Each TXT record replaces the whole dictionary.
                            info.TxtDictionary = ParseTxt(((TXTRecord)resource).Strings);
                        }
                    }

                    // An answer with only the PTR: ask the instance itself for SRV and TXT.
                    foreach (KeyValuePair<DomainName, ServiceInfo> item in found)
                    {
                        // Only instances named by a PTR in this message that still lack an SRV, so
                        // each PTR triggers at most one follow-up pair.
                        if (item.Value.HostName == null && resources.Any(r => r is PTRRecord && ((PTRRecord)r).DomainName == item.Key))
                        {
                            mdns.SendQuery(item.Key, DnsClass.IN, DnsType.SRV);
                            mdns.SendQuery(item.Key, DnsClass.IN, DnsType.TXT);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("mDNS: bad answer: " + ex.Message);
            }
        }

        // Under sync.
        private ServiceInfo GetInfo(DomainName instance, DomainName serviceName)
        {
            ServiceInfo info;
            if (!found.TryGetValue(instance, out info))
            {
                info = new ServiceInfo();
                // The first label, e.g. "pc1" of "pc1._lleap._tcp.local".
                info.InstanceName = instance.Labels[0];
                found[instance] = info;
            }
            return info;
        }

        private static string WithoutLocalDomain(DomainName host)
        {
            IEnumerable<string> labels = host.Labels;
            // Count > 1 keeps a bare "local" as it is.
            if (host.Labels.Count > 1 && host.Labels.Last().Equals(mZalrevelDNS.LocalDomain, StringComparison.OrdinalIgnoreCase))
            {
                labels = labels.Take(host.Labels.Count - 1);
            }
            return string.Join(".", labels);
        }

        private static Dictionary<string, string> ParseTxt(IEnumerable<string> strings)
        {
            Dictionary<string, string> txt = new Dictionary<string, string>();
            foreach (string s in strings)
            {
                if (string.IsNullOrEmpty(s))
                {
                    continue;
                }
                int eq = s.IndexOf('=');
                // "flag" with no '=' gives an empty value. "=x" has an empty key and is dropped.
                string key = eq < 0 ? s : s.Substring(0, eq);
                string value = eq < 0 ? "" : s.Substring(eq + 1);
                // RFC 6763: the first of a repeated key wins.
                if (key.Length > 0 && !txt.ContainsKey(key))
                {
                    txt[key] = value;
                }
            }
            return txt;
        }
    }
}
