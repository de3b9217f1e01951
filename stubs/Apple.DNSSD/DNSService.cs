// Stand-in for the Bonjour SDK's .NET binding and the discovery service behind it: only the
// members this project calls.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace Apple.DNSSD {
    /// <summary>
    /// Registers, browses, resolves and queries services. Registrations are kept as files in one
    /// folder under the system's temp folder, so every process on this machine sees them; the file
    /// of a process that has ended counts as gone. Replies come on background threads.
    /// </summary>
    public static class DNSService {
        public delegate void RegisterReply(ServiceRef sdRef, ServiceFlags flags, ErrorCode errorCode, String name, String regtype, String domain);
        public delegate void BrowseReply(ServiceRef sdRef, ServiceFlags flags, int interfaceIndex, ErrorCode errorCode, String serviceName, String regtype, String replyDomain);
        public delegate void ResolveReply(ServiceRef sdRef, ServiceFlags flags, int interfaceIndex, ErrorCode errorCode, String fullName, String hostTarget, int port, byte[] txtRecord);
        public delegate void QueryRecordReply(ServiceRef sdRef, ServiceFlags flags, int interfaceIndex, ErrorCode errorCode, String fullName, byte[] rdata, uint ttl);

        private static readonly string folder = Path.Combine(Path.GetTempPath(), "Apple.DNSSD");
        private static int count;

        internal class Registration {
            public string FileName, Name, Type, Domain, Host;
            public int InterfaceIndex, Port;
            public byte[] TxtRecord;

            public string FullName {
                get { return Name + "." + Type + "." + Domain; }
            }
        }

        /// <summary>
        /// Publishes a service until the returned reference is disposed; a null domain is "local."
        /// and a null host this machine's host name.
        /// </summary>
        public static ServiceRef Register(ServiceFlags flags, int interfaceIndex, String name, String regtype, String domain, String host, int port, byte[] txtRecord, RegisterReply callBack) {
            Registration registration = new Registration {
                FileName = Path.Combine(folder, Process.GetCurrentProcess().Id + "." + Interlocked.Increment(ref count) + ".reg"),
                Name = name,
                Type = regtype.TrimEnd('.'),
                Domain = domain ?? "local.",
                Host = host ?? Dns.GetHostName() + ".local.",
                InterfaceIndex = interfaceIndex,
                Port = port,
                TxtRecord = txtRecord ?? new byte[0]
            };
            Directory.CreateDirectory(folder);
            Write(registration);

            ServiceRef sdRef = new ServiceRef(registration);
            ThreadPool.QueueUserWorkItem(state => callBack(sdRef, 0, ErrorCode.NoError, name, registration.Type + ".", registration.Domain));
            return sdRef;
        }

        /// <summary>
        /// Replaces the TXT record of a registration (the only record a null recordRef names).
        /// </summary>
        public static void UpdateRecord(ServiceRef sdRef, object recordRef, ServiceFlags flags, byte[] rdata, uint ttl) {
            sdRef.Registration.TxtRecord = rdata;
            Write(sdRef.Registration);
        }

        /// <summary>
        /// Reports each instance of the type that appears (Add set) or goes (Add clear).
        /// </summary>
        public static ServiceRef Browse(ServiceFlags flags, int interfaceIndex, String regtype, String domain, BrowseReply callBack) {
            Dictionary<string, Registration> known = new Dictionary<string, Registration>();
            return new ServiceRef(sdRef => {
                Dictionary<string, Registration> found = Registrations(regtype, domain).GroupBy(r => r.FullName).ToDictionary(g => g.Key, g => g.First());
                foreach (Registration r in found.Values.Where(r => !known.ContainsKey(r.FullName))) {
                    callBack(sdRef, ServiceFlags.Add, r.InterfaceIndex, ErrorCode.NoError, r.Name, r.Type + ".", r.Domain);
                }
                foreach (Registration r in known.Values.Where(r => !found.ContainsKey(r.FullName))) {
                    callBack(sdRef, 0, r.InterfaceIndex, ErrorCode.NoError, r.Name, r.Type + ".", r.Domain);
                }
                known = found;
            });
        }

        /// <summary>
        /// Replies with an instance's host, port and TXT record, and again whenever they change.
        /// </summary>
        public static ServiceRef Resolve(ServiceFlags flags, int interfaceIndex, String name, String regtype, String domain, ResolveReply callBack) {
            string last = null;
            return new ServiceRef(sdRef => {
                foreach (Registration r in Registrations(regtype, domain).Where(r => r.Name == name)) {
                    string state = r.Host + " " + r.Port + " " + Convert.ToBase64String(r.TxtRecord);
                    if (state != last) {
                        last = state;
                        callBack(sdRef, 0, r.InterfaceIndex, ErrorCode.NoError, r.FullName, r.Host, r.Port, r.TxtRecord);
                    }
                }
            });
        }

        /// <summary>
        /// Answers an A query for this machine's host name with each of its IPv4 addresses and the
        /// IPv4 index of the interface it is on; other names get no answer.
        /// </summary>
        public static ServiceRef QueryRecord(ServiceFlags flags, int interfaceIndex, String fullName, RRType rrtype, QueryRecordReply callBack) {
            return new ServiceRef(sdRef => {
                if (rrtype != RRType.A || !fullName.Equals(Dns.GetHostName() + ".local.", StringComparison.OrdinalIgnoreCase)) {
                    return;
                }
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces()) {
                    if (nic.OperationalStatus == OperationalStatus.Down || !nic.Supports(NetworkInterfaceComponent.IPv4)) {
                        continue;
                    }
                    IPInterfaceProperties properties = nic.GetIPProperties();
                    foreach (UnicastIPAddressInformation address in properties.UnicastAddresses) {
                        if (address.Address.AddressFamily == AddressFamily.InterNetwork) {
                            callBack(sdRef, ServiceFlags.Add, properties.GetIPv4Properties().Index, ErrorCode.NoError, fullName, address.Address.GetAddressBytes(), 120);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Writes to a temporary file first and renames it, so readers never see half a file.
        /// </summary>
        private static void Write(Registration r) {
            string temp = r.FileName + ".tmp";
            File.WriteAllLines(temp, new[] { r.Name, r.Type, r.Domain, r.Host, r.InterfaceIndex.ToString(), r.Port.ToString(), Convert.ToBase64String(r.TxtRecord) });
            if (File.Exists(r.FileName)) {
                File.Replace(temp, r.FileName, null);
            }
            else {
                File.Move(temp, r.FileName);
            }
        }

        private static List<Registration> Registrations(String regtype, String domain) {
            List<Registration> registrations = new List<Registration>();
            string[] files = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.reg") : new string[0];
            foreach (string file in files) {
                try {
                    Process.GetProcessById(int.Parse(Path.GetFileName(file).Split('.')[0]));
                    string[] lines = File.ReadAllLines(file);
                    Registration r = new Registration {
                        FileName = file, Name = lines[0], Type = lines[1], Domain = lines[2], Host = lines[3],
                        InterfaceIndex = int.Parse(lines[4]), Port = int.Parse(lines[5]), TxtRecord = Convert.FromBase64String(lines[6])
                    };
                    if (r.Type.Equals(regtype.TrimEnd('.'), StringComparison.OrdinalIgnoreCase) && r.Domain.Equals(domain ?? "local.", StringComparison.OrdinalIgnoreCase)) {
                        registrations.Add(r);
                    }
                }
                catch (ArgumentException) {
                    // The registering process ended without disposing its registration.
                    File.Delete(file);
                }
                catch (IOException) {
                    // Disposed while being read.
                }
            }
            return registrations;
        }
    }
}
