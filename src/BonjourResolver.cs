/*
 * Discovers network services of the given types from two sources and keeps one merged table of
 * them. One source is an IMDNSService made by MDNSServiceFactory, whose add, change and remove
 * events each trigger a full rebuild. The other is a background thread that runs a helper
 * executable about every two seconds and parses its JSON output into zeroconfList under
 * LockObject. MergeLists builds a fresh dictionary from both, keyed by full name, then swaps it
 * into serviceList and raises ListUpdated. The constructor only chooses which sources to use;
 * Connect starts them and Disconnect stops them.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace MDNSServices {
    public class BonjourResolver {
        private IMDNSService service;
        /// <summary>
        /// Runs the helper-polling loop; it stays null when the helper source is off or its
        /// executable is absent.
        /// </summary>
        private Thread _zeroConfThread;
        private List<string> serviceNames;
        public event Action<string> LogEvent;
        public event Action ListUpdated;
        /// <summary>
        /// Replaced as a whole, never edited in place, by the polling thread, and read by
        /// MergeLists; both sides hold LockObject.
        /// </summary>
        private List<ZeroConfItem> zeroconfList = new List<ZeroConfItem>();
        /// <summary>
        /// Guards only zeroconfList; serviceList is published by plain assignment.
        /// </summary>
        private object LockObject = new object();
        /// <summary>
        /// Each rebuild assigns a new dictionary, so a reference obtained from GetServiceList stays
        /// unchanged afterwards.
        /// </summary>
        private Dictionary<string, MDNSServiceItem> serviceList = new Dictionary<string, MDNSServiceItem>();
        private bool _useMDNS = true;
        private bool _useZeroconf = true;

        /// <summary>
        /// Defaults turn on both sources when the OS major version is above 5 and the helper exists
        /// relative to the current directory, otherwise only the service source; the app settings
        /// then override each flag, compared case-insensitively, and any other value keeps the
        /// default.
        /// </summary>
        public BonjourResolver(List<string> aServiceNameList) {
            serviceNames = aServiceNameList;

            if (Environment.OSVersion.Version.Major > 5 && File.Exists(@"lleap-zeroconf\lleap-zeroconf.exe")) {
                _useZeroconf = true;
                _useMDNS = true;
            }
            else {
                _useZeroconf = false;
                _useMDNS = true;
            }

            // use bonjour
            string useMDNS = ConfigurationManager.AppSettings.Get("useMDNS");
            if (!string.IsNullOrEmpty(useMDNS) && useMDNS.ToLower().Equals("true")) {
                _useMDNS = true;
            }
            else if (!string.IsNullOrEmpty(useMDNS) && useMDNS.ToLower().Equals("false")) {
                _useMDNS = false;
            }

            // use zeroconf
            string useZeroconf = ConfigurationManager.AppSettings.Get("useZeroconf");
            if (!string.IsNullOrEmpty(useZeroconf) && useZeroconf.ToLower().Equals("true")) {
                _useZeroconf = true;

                // Returning here skips only the "false" check below, which cannot match once this
                // value has matched "true".
                return;
            }

            if (!string.IsNullOrEmpty(useZeroconf) && useZeroconf.ToLower().Equals("false")) {
                _useZeroconf = false;
            }
        }

        /// <summary>
        /// The three handlers ignore their arguments and rebuild the whole table, on whatever
        /// thread the service raises its events.
        /// </summary>
        protected void OnAddedService(object sender, MDNSServiceArgs args) {
            MergeLists();
        }

        protected void OnChangedService(object sender, MDNSServiceArgs args) {
            MergeLists();
        }

        protected void OnRemovedService(object sender, string name) {
            MergeLists();
        }

        /// <summary>
        /// Always returns true; setup failures reach callers only through LogEvent.
        /// </summary>
        public bool Connect() {
            if (_useMDNS == true) {
                try {
                    // If creation throws, service stays null and MergeLists simply leaves that
                    // source out.
                    service = MDNSServiceFactory.CreateService(serviceNames);

                    service.LogEvent += OnLogEvent;
                    service.AddedService += OnAddedService;
                    service.ChangedService += OnChangedService;
                    service.RemovedService += OnRemovedService;
                }
                catch (Exception e) {
                    LogEvent?.Invoke(e.ToString());
                }
            }

            if (_useZeroconf == true) {
                try {
                    // Checked again here because a "true" setting in the constructor enables this
                    // source without checking that the file exists.
                    if (File.Exists(@"lleap-zeroconf\lleap-zeroconf.exe")) {
                        _zeroConfThread = new Thread(() => {
                            // Each type gets the local domain appended, for example "_http._tcp"
                            // becomes "_http._tcp.local.", and all are passed as one
                            // space-separated argument string.
                            List<string> queryArg = new List<string>();
                            foreach (string name in serviceNames) {
                                queryArg.Add(name + ".local.");
                            }

                            try {
                                // One pass runs the helper to completion, stores its parsed
                                // result, rebuilds the table and sleeps 2000 ms; only a thread
                                // abort leaves the loop.
                                while (true) {
                                    try {
                                        Process p = new Process {
                                            StartInfo = new ProcessStartInfo {
                                                FileName = @"lleap-zeroconf\lleap-zeroconf.exe",
                                                Arguments = string.Join(" ", queryArg),
                                                UseShellExecute = false,
                                                RedirectStandardOutput = true,
                                                CreateNoWindow = true,
                                                StandardOutputEncoding = Encoding.UTF8
                                            }
                                        };

                                        p.Start();

                                        string processOut = "";
                                        // Lines are joined with no separator, so the helper's JSON
                                        // has to stay parseable once its newlines are removed.
                                        while (p.StandardOutput.EndOfStream == false) {
                                            string line = p.StandardOutput.ReadLine();

                                            processOut += line;
                                        }

                                        p.WaitForExit();
                                        p.Close();

                                        // A denial message in the output turns this source off for
                                        // good, and the service source is started if it was not
                                        // already running.
                                        if (processOut != null && processOut.Contains("forbidden by its access permissions")) {
                                            _useZeroconf = false;

                                            if (_useMDNS == false) {
                                                if (LogEvent != null) {
                                                    LogEvent.Invoke("Zeroconf access forbidden, so switch to bonjour");
                                                }

                                                _useMDNS = true;
                                                // With _useZeroconf now false, this call sets up
                                                // only the service source and starts no second
                                                // thread.
                                                Connect();
                                            }
                                            else {
                                                if (LogEvent != null) {
                                                    LogEvent.Invoke("Zeroconf access forbidden, so only using bonjour");
                                                }
                                            }

                                            // Aborting the current thread throws here, so the
                                            // deserialization below is skipped and the abort
                                            // propagates through the rethrow to the outer handler.
                                            _zeroConfThread.Abort();
                                        }

                                        lock (LockObject) {
                                            zeroconfList = JsonConvert.DeserializeObject<List<ZeroConfItem>>(processOut);
                                        }
                                    }
                                    catch (ThreadAbortException) {
                                        // Rethrown so an abort ends the loop instead of being
                                        // logged and retried like an ordinary failure.
                                        throw;
                                    }
                                    catch (Exception e) {
                                        // Any failure, such as a missing helper or bad JSON, drops
                                        // the previous results so stale entries leave the table on
                                        // the next rebuild.
                                        lock (LockObject) {
                                            zeroconfList = new List<ZeroConfItem>();
                                        }

                                        if (LogEvent != null) {
                                            LogEvent.Invoke(e.ToString());
                                        }

                                        // When the service source is off, a single failure
                                        // switches to it permanently and ends this thread; when it
                                        // is already on, the helper is simply retried on the next
                                        // pass.
                                        if (_useMDNS == false) {
                                            _useMDNS = true;
                                            _useZeroconf = false;
                                            Connect();
                                            _zeroConfThread.Abort();
                                        }
                                    }

                                    // Runs after failed passes too, so an emptied helper list is
                                    // reflected in the table.
                                    MergeLists();
                                    Thread.Sleep(2000);
                                }
                            }
                            catch (ThreadAbortException) {
                            }
                            catch (Exception e) {
                                if (LogEvent != null) {
                                    LogEvent.Invoke(e.ToString());
                                }
                            }
                        });

                        _zeroConfThread.Start();
                    }
                }
                catch (Exception ee) {
                    LogEvent?.Invoke(ee.ToString());
                }
            }

            return true;
        }

        /// <summary>
        /// Passes log messages from the service source on to this class's own subscribers.
        /// </summary>
        private void OnLogEvent(String msg) {
            LogEvent?.Invoke(msg);
        }

        /// <summary>
        /// The service handlers are detached before the service stops, so its shutdown does not
        /// trigger further rebuilds; the last published table is kept.
        /// </summary>
        public void Disconnect() {
            if (service != null) {
                service.AddedService -= OnAddedService;
                service.ChangedService -= OnChangedService;
                service.RemovedService -= OnRemovedService;
                service.Disconnect();
            }

            if (_zeroConfThread != null) {
                _zeroConfThread.Abort();
                _zeroConfThread = null;
            }
        }

        /// <summary>
        /// Returns the table from the most recent rebuild.
        /// </summary>
        public Dictionary<string, MDNSServiceItem> GetServiceList() {
            return serviceList;
        }

        /// <summary>
        /// Service-source items are entered first; helper items then add new names, or for a name
        /// already present they contribute only addresses not yet listed. The helper list is read
        /// under LockObject, so the polling thread cannot replace it during the loop.
        /// </summary>
        private void MergeLists() {
            Dictionary<string, MDNSServiceItem> mergedList = new Dictionary<string, MDNSServiceItem>();

            if (service != null) {
                foreach (KeyValuePair<string, MDNSServiceItem> item in service.ServiceList) {
                    mergedList[item.Value.FullName] = item.Value;
                }
            }

            try {
                lock (LockObject) {
                    foreach (ZeroConfItem zconf in zeroconfList) {
                        try {
                            NetworkInterface networkInterface = null;

                            // Picks the first active IPv4 interface whose index equals the
                            // helper's reported index; if none matches, the interface stays null
                            // but the index is still recorded.
                            foreach (NetworkInterface currentNic in NetworkInterface.GetAllNetworkInterfaces()) {
                                IPv4InterfaceProperties currentProp = GetIPv4PropFromInterface(currentNic);

                                if (currentProp != null && zconf.IFaceIndex == currentProp.Index) {
                                    networkInterface = currentNic;
                                    break;
                                }
                            }

                            foreach (KeyValuePair<string, ZeroConfService> serv in zconf.Services) {
                                string hostArg = zconf.Host;

                                // A host such as "pc;VC;1234" becomes "pc.local.", "pc" becomes
                                // "pc.local.", and "pc.local." is left unchanged.
                                if (hostArg.Contains(";")) {
                                    hostArg = hostArg.Substring(0, hostArg.IndexOf(";")) + ".local.";
                                }
                                else {
                                    if (!hostArg.Contains(".local.")) {
                                        hostArg += ".local.";
                                    }
                                }

                                // Interface is passed as 0 and no TXT data yet; the bytes are
                                // filled in below.
                                MDNSServiceItem mDNSItem = new MDNSServiceItem(zconf.DisplayName + "." + serv.Key, hostArg, serv.Value.Port, 0, new byte[] { });

                                List<byte> txtRecord = new List<byte>();

                                // Each pair is written as a length byte followed by the UTF-8
                                // bytes of "key=value", so "a=1" gives 3, 'a', '=', '1'; the byte
                                // cast keeps only the low eight bits of any length above 255.
                                foreach (Dictionary<string, string> txts in serv.Value.Properties) {
                                    foreach (KeyValuePair<string, string> kv in txts) {
                                        string txtData = kv.Key + "=" + kv.Value;
                                        byte[] txtBytes = Encoding.UTF8.GetBytes(txtData);

                                        txtRecord.Add((byte)txtBytes.Length);

                                        foreach (byte dataByte in txtBytes) {
                                            txtRecord.Add(dataByte);
                                        }
                                    }
                                }

                                mDNSItem.TxtRecord = txtRecord.ToArray();

                                // Only IPv4 addresses are kept; text that IPAddress.Parse rejects
                                // throws, which abandons this helper entry's remaining services
                                // through the handler below.
                                foreach (String address in zconf.IPAddresses) {
                                    IPAddress ipAddr = IPAddress.Parse(address);

                                    if (ipAddr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) {
                                        mDNSItem.Addresses.Add(new MDNSServiceItemLocation(ipAddr, networkInterface, zconf.IFaceIndex));
                                    }
                                }

                                // When both sources report a name, the first entry's host, port
                                // and TXT data win, and the helper adds only addresses.
                                if (mergedList.ContainsKey(mDNSItem.FullName) == false) {
                                    mergedList[mDNSItem.FullName] = mDNSItem;
                                }
                                else {
                                    // A copy takes the helper's addresses, so the system discovery
                                    // service's own item keeps only its own.
                                    MDNSServiceItem existing = mergedList[mDNSItem.FullName];
                                    mergedList[mDNSItem.FullName] = new MDNSServiceItem(existing.FullName, existing.HostName, existing.Port, existing.InterfaceIndex, existing.TxtRecord) {
                                        Addresses = new List<MDNSServiceItemLocation>(existing.Addresses)
                                    };

                                    foreach (MDNSServiceItemLocation address in mDNSItem.Addresses) {
                                        bool isInList = false;

                                        // Addresses are matched by their string form, so an
                                        // address reported by both sources appears once.
                                        foreach (MDNSServiceItemLocation existingAddress in mergedList[mDNSItem.FullName].Addresses) {
                                            if (address.IPAddress.ToString() == existingAddress.IPAddress.ToString()) {
                                                isInList = true;
                                                break;
                                            }
                                        }

                                        if (isInList == false) {
                                            mergedList[mDNSItem.FullName].Addresses.Add(address);
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception except) {
                            LogEvent?.Invoke(except.ToString());
                        }
                    }
                }
            }
            catch (Exception e) {
                LogEvent?.Invoke(e.ToString());
            }

            // Assigned only after the build is complete, so readers never see a partly built
            // table.
            serviceList = mergedList;

            // Raised on the thread that triggered the rebuild: either the polling thread or the
            // service's event thread.
            if (ListUpdated != null) {
                ListUpdated.Invoke();
            }
        }

        /// <summary>
        /// Returns null for a null adapter, one that is not up, one without IPv4, or when its
        /// properties cannot be read; callers treat null as "no match".
        /// </summary>
        internal static IPv4InterfaceProperties GetIPv4PropFromInterface(NetworkInterface nic) {
            if (nic == null) {
                return null;
            }

            if (nic.OperationalStatus != OperationalStatus.Up) {
                return null;
            }

            if (!nic.Supports(NetworkInterfaceComponent.IPv4)) {
                return null;
            }

            try {
                IPInterfaceProperties ipProperties = nic.GetIPProperties();

                if (ipProperties == null) {
                    return null;
                }

                return ipProperties.GetIPv4Properties();
            }
            catch (NetworkInformationException) {
                return null;
            }
        }

        /// <summary>
        /// One entry of the helper's JSON array, filled by property-name matching; only
        /// DisplayName, Host, IPAddresses, Services and IFaceIndex are read here.
        /// </summary>
        private class ZeroConfItem {
            public string DisplayName { get; set; }
            public string Id { get; set; }
            public string Host { get; set; }
            public string IPAddress { get; set; }
            public List<string> IPAddresses { get; set; }
            public Dictionary<string, ZeroConfService> Services { get; set; }
            public int IFaceIndex { get; set; }
        }

        /// <summary>
        /// The key of the enclosing Services dictionary serves as the service type; Name and Ttl
        /// are not read here.
        /// </summary>
        private class ZeroConfService {
            public string Name { get; set; }
            public int Port { get; set; }
            public int Ttl { get; set; }
            public List<Dictionary<string, string>> Properties { get; set; }
        }
    }
}
