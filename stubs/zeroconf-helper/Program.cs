// Stand-in for the external zeroconf helper program that BonjourResolver runs: it browses and
// resolves through the Apple.DNSSD stand-in and prints what it finds as the JSON that
// BonjourResolver parses.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Apple.DNSSD;
using Newtonsoft.Json;

namespace ZeroconfHelper {
    /// <summary>
    /// Arguments are service types such as "_simlink._tcp.local."; prints a JSON array with one
    /// item per instance found, or [] when there is none.
    /// </summary>
    internal static class Program {
        private static void Main(string[] args) {
            List<object> items = new List<object>();

            foreach (string key in args) {
                string type = key.Replace(".local.", "");
                List<string> names = new List<string>();

                using (DNSService.Browse(0, 0, type, null, (sdRef, flags, index, error, name, regtype, domain) => {
                    lock (names) {
                        if ((flags & ServiceFlags.Add) != 0) {
                            names.Add(name);
                        }
                    }
                })) {
                    Thread.Sleep(500);
                }

                lock (names) {
                    items.AddRange(names.Select(name => Resolve(name, type, key)).Where(item => item != null));
                }
            }

            Console.WriteLine(JsonConvert.SerializeObject(items));
        }

        /// <summary>
        /// Null when the instance went before it could be resolved.
        /// </summary>
        private static object Resolve(string name, string type, string key) {
            string host = null;
            int port = 0;
            int interfaceIndex = 0;
            byte[] txtRecord = null;
            ManualResetEvent resolved = new ManualResetEvent(false);

            using (DNSService.Resolve(0, 0, name, type, null, (sdRef, flags, index, error, fullName, hostTarget, servicePort, txt) => {
                host = hostTarget;
                port = servicePort;
                interfaceIndex = index;
                txtRecord = txt;
                resolved.Set();
            })) {
                if (!resolved.WaitOne(1000)) {
                    return null;
                }
            }

            List<string> addresses = new List<string>();
            uint ttl = 0;

            using (DNSService.QueryRecord(0, interfaceIndex, host, RRType.A, (sdRef, flags, index, error, fullName, rdata, recordTtl) => {
                lock (addresses) {
                    addresses.Add(new IPAddress(rdata).ToString());
                    ttl = recordTtl;
                }
            })) {
                Thread.Sleep(300);
            }

            List<Dictionary<string, string>> properties = new List<Dictionary<string, string>>();
            for (int i = 0; i < txtRecord.Length; i += txtRecord[i] + 1) {
                string entry = Encoding.UTF8.GetString(txtRecord, i + 1, txtRecord[i]);
                int split = entry.IndexOf('=');
                if (split > 0) {
                    properties.Add(new Dictionary<string, string> { { entry.Substring(0, split), entry.Substring(split + 1) } });
                }
            }

            lock (addresses) {
                return new {
                    DisplayName = name,
                    Host = host,
                    IPAddresses = addresses.Distinct().ToList(),
                    IFaceIndex = interfaceIndex,
                    Services = new Dictionary<string, object> {
                        { key, new { Name = name, Port = port, Ttl = ttl, Properties = properties } }
                    }
                };
            }
        }
    }
}
