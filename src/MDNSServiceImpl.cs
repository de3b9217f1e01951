/*
 * Keeps the discovered services up to date from three chained kinds of system discovery reply. A
 * browse reply for each type starts a resolve for each new instance. The first resolve reply adds
 * the item and starts an A query for its host. Query replies add addresses. All references live in
 * refs under lockObj, and a reply whose reference is no longer in refs is dropped, so disposing
 * and removing a reference silences it. ServiceList is rebuilt as a new dictionary on each change,
 * and events are raised after the lock is released.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using Apple.DNSSD;

namespace MDNSServices {
    /// <summary>
    /// Browses each service type through the system discovery service, resolves every instance
    /// found and queries its host's IPv4 addresses. Replies come on other threads; ServiceList is
    /// replaced as a whole on every change.
    /// </summary>
    internal class MDNSServiceImpl : IMDNSService {
        public event Action<string> LogEvent;
        public event EventHandler<MDNSServiceArgs> AddedService;
        public event EventHandler<MDNSServiceArgs> ChangedService;
        public event EventHandler<string> RemovedService;

        /// <summary>
        /// Holds one browse reference per type, plus the resolve and query references of each
        /// instance, tagged with its full name so they can be found and disposed when it goes.
        /// </summary>
        private readonly List<ServiceRefItem> refs = new List<ServiceRefItem>();
        private readonly object lockObj = new object();

        public Dictionary<string, MDNSServiceItem> ServiceList { get; private set; } = new Dictionary<string, MDNSServiceItem>();

        /// <param name="serviceTypes">Types to browse, e.g. "_simlink._tcp"</param>
        public MDNSServiceImpl(List<string> serviceTypes) {
            lock (lockObj) {
                foreach (string type in serviceTypes) {
                    // Types are browsed from the constructor, so replies can start arriving before
                    // any event handler is attached.
                    refs.Add(new ServiceRefItem(ServiceRefType.Browse, DNSService.Browse(0, 0, type, null, OnBrowseReply)));
                }
            }
        }

        public void Disconnect() {
            lock (lockObj) {
                // After Clear, late replies fail IsLive and are ignored.
                refs.ForEach(r => r.Dispose());
                refs.Clear();
            }
        }

        /// <summary>
        /// False for failed replies, which are logged, and for late replies to references already
        /// disposed. Called under the lock.
        /// </summary>
        private bool IsLive(ServiceRef sdRef, ErrorCode errorCode) {
            if (errorCode != ErrorCode.NoError) {
                LogEvent?.Invoke("DNS-SD error " + errorCode);
                return false;
            }

            return refs.Exists(r => r.Ref == sdRef);
        }

        private void OnBrowseReply(ServiceRef sdRef, ServiceFlags flags, int interfaceIndex, ErrorCode errorCode, String serviceName, String regtype, String replyDomain) {
            // e.g. "pc1;SE;42" + "." + "_simlink._tcp." + "local."
            string fullName = serviceName + "." + regtype + replyDomain;

            lock (lockObj) {
                if (!IsLive(sdRef, errorCode)) {
                    return;
                }

                if ((flags & ServiceFlags.Add) != 0) {
                    // A repeated Add for a name that already has a resolve reference starts no
                    // second one.
                    if (!refs.Exists(r => r.Id == fullName)) {
                        // The lambda captures fullName, so the item is keyed by the browse-built
                        // name rather than by the name the resolve reply reports.
                        ServiceRef resolveRef = DNSService.Resolve(0, interfaceIndex, serviceName, regtype, replyDomain,
                            (sd, f, index, error, name, host, port, txt) => OnResolveReply(sd, error, fullName, host, port, index, txt));
                        refs.Add(new ServiceRefItem(ServiceRefType.Resolve, resolveRef, fullName));
                    }
                    return;
                }

                // Disposes both the resolve and the query reference of the instance that went.
                foreach (ServiceRefItem item in refs.FindAll(r => r.Id == fullName)) {
                    item.Dispose();
                    refs.Remove(item);
                }

                // An instance that went before its first resolve reply was never listed, so
                // nothing is raised.
                if (!ServiceList.ContainsKey(fullName)) {
                    return;
                }

                // Copies, removes and swaps, so a reader holding the previous dictionary is not
                // disturbed.
                Dictionary<string, MDNSServiceItem> list = new Dictionary<string, MDNSServiceItem>(ServiceList);
                list.Remove(fullName);
                ServiceList = list;
            }

            // Raised after leaving the lock, so handlers run without holding it.
            RemovedService?.Invoke(this, fullName);
        }

        private void OnResolveReply(ServiceRef sdRef, ErrorCode errorCode, string fullName, string hostName, int port, int interfaceIndex, byte[] txtRecord) {
            MDNSServiceItem item;
            EventHandler<MDNSServiceArgs> handler;

            lock (lockObj) {
                if (!IsLive(sdRef, errorCode)) {
                    return;
                }

                // A known item is changed in place, so the change is also visible through the
                // previous dictionary, which holds the same object.
                if (ServiceList.TryGetValue(fullName, out item)) {
                    // Only the port and TXT record are compared. A reply that differs in host
                    // alone changes nothing and raises no event.
                    if (item.Port == port && item.TxtRecord.SequenceEqual(txtRecord)) {
                        return;
                    }

                    item.Port = port;
                    item.TxtRecord = txtRecord;
                    handler = ChangedService;
                }
                else {
                    item = new MDNSServiceItem(fullName, hostName, port, interfaceIndex, txtRecord);
                    // The A query is started only for a new item and uses the interface the
                    // instance resolved on. Later resolve replies take the branch above and start
                    // no second query.
                    ServiceRef queryRef = DNSService.QueryRecord(0, interfaceIndex, hostName, RRType.A,
                        (sd, f, index, error, name, rdata, ttl) => OnQueryReply(sd, error, fullName, index, rdata));
                    refs.Add(new ServiceRefItem(ServiceRefType.QueryRecord, queryRef, fullName));
                    handler = AddedService;
                }

                ServiceList = new Dictionary<string, MDNSServiceItem>(ServiceList) { [fullName] = item };
            }

            handler?.Invoke(this, new MDNSServiceArgs(fullName, item));
        }

        /// <summary>
        /// Adds a new address in CompareTo order, or refreshes LastObserved of one already known.
        /// The address list is replaced rather than changed, as ServiceList is.
        /// </summary>
        private void OnQueryReply(ServiceRef sdRef, ErrorCode errorCode, string fullName, int interfaceIndex, byte[] rdata) {
            MDNSServiceItem item;

            lock (lockObj) {
                if (!IsLive(sdRef, errorCode) || !ServiceList.TryGetValue(fullName, out item)) {
                    return;
                }

                // Four rdata bytes, as in an A record, make an IPv4 address.
                IPAddress address = new IPAddress(rdata);
                MDNSServiceItemLocation known = item.Addresses.Find(a => a.IPAddress.Equals(address));

                // A known address only gets its time refreshed, and no event is raised.
                if (known != null) {
                    known.LastObserved = DateTime.Now;
                    return;
                }

                // Picks the interface whose IPv4 index matches the reply's index. The result is
                // null when none matches.
                NetworkInterface nic = NetworkInterface.GetAllNetworkInterfaces()
                    .FirstOrDefault(n => BonjourResolver.GetIPv4PropFromInterface(n)?.Index == interfaceIndex);
                List<MDNSServiceItemLocation> addresses = new List<MDNSServiceItemLocation>(item.Addresses) {
                    new MDNSServiceItemLocation(address, nic, interfaceIndex)
                };
                // Orders the locations by MDNSServiceItemLocation's own comparison.
                addresses.Sort();
                item.Addresses = addresses;
            }

            ChangedService?.Invoke(this, new MDNSServiceArgs(fullName, item));
        }
    }
}
