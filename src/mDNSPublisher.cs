using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Apple.DNSSD;

namespace MDNSServices {
    /// <summary>
    /// Registers one service with the system discovery service and keeps its TXT record in step
    /// with the stored key/value pairs.
    /// </summary>
    public class mDNSPublisher : IDisposable {
        /// <summary>
        /// Accepts types like "_ctg-app._tcp": a leading underscore, lowercase letter, then
        /// lowercase letters, digits or hyphens, then "._tcp" or "._udp"; the '.' is unescaped and
        /// so matches any character.
        /// </summary>
        private static readonly Regex typeRegex = new Regex("^_[a-z]+[0-9a-z-]*._(tcp|udp)$");

        private ServiceRef serviceRef;

        // Memberwise default initialize
        private string name;
        private string type;
        private int port;

        public string Id {
            get { return name; }
            private set { name = value; }
        }

        /// <summary>
        /// Returns null when any key contains '=', a key exceeds 253 bytes, or a whole "key=value"
        /// entry exceeds 254 bytes; an empty or null dictionary gives the one-byte empty record.
        /// </summary>
        private byte[] ToTxtRecord(Dictionary<string, string> dictionary) {
            if (dictionary == null || dictionary.Count == 0) {
                return new byte[1] { 0 }; // Single byte, 0x00 
            } else {
                MemoryStream ms = new MemoryStream();

                foreach (var item in dictionary) {
                    if (item.Key.Contains("=")) {
                        return null;
                    }

                    byte[] key = Encoding.UTF8.GetBytes(item.Key);

                    if (key.Length > 253) {
                        return null;
                    }

                    byte[] value = Encoding.UTF8.GetBytes(item.Value ?? "");
                    // Length covers key, '=' and value, e.g. key "ab" and value "xyz" give 6.
                    int len = key.Length + value.Length + 1;

                    if (len > 254) {
                        return null;
                    }

                    ms.WriteByte((byte)len);
                    ms.Write(key, 0, key.Length);
                    ms.WriteByte((byte)'=');
                    ms.Write(value, 0, value.Length);

                    Console.WriteLine(item.Key + "=" + item.Value);
                }

                return ms.ToArray();
            }
        }

        /// <summary>
        /// With forceUse, a missing service is installed and a stopped one started; returns true
        /// only if the service ends up running or the action reported success.
        /// </summary>
        private static bool mDNSStatus(bool forceUse = true) {
            switch (HandleService.getStatus) {
                case HandleService.ServiceStatus_t.NotInstalled:
                    if (forceUse) {
                        if (HandleService.installService())
                            return true;
                    }
                    return false;
                case HandleService.ServiceStatus_t.Paused:
                    return false;
                case HandleService.ServiceStatus_t.Stopped:
                    if (forceUse) {
                        if (HandleService.startService() == null)
                            return true;
                    }
                    return false;
                case HandleService.ServiceStatus_t.Running:
                    return true;
                default:
                    return false;
            }
        }

        private Dictionary<string, string> dataContent = new Dictionary<string, string>();
        private Object lockObj = new object();

        /// <summary>
        /// Creates an mDNSPublisher 
        /// </summary>
        public mDNSPublisher() {
        }

        /// <summary>
        /// Creates a mDNSPublisher
        /// </summary>
        /// <param name="type"></param>
        /// <param name="port"></param>
        public mDNSPublisher(mZalrevelDNSTypes type, Dictionary<string, string> textRecord = null, int port = 80) {
            this.Init(type,textRecord,port);
        }


        /// <summary>
        /// Creates a mDNSPublisher
        /// </summary>
        /// <param name="name">The name of your service 
        /// or null to use the computer name. Non us-ascii names are supported but not recommended.</param>
        /// <param name="type">The type of your service, e.g. "_ctg-app._tcp" (TCP) or "_ctg-app._udp" (UDP)</param>
        /// <param name="port">The port your service is available, supply 0 if not known yet
        ///                     (you must supply the port number when calling <seealso cref="Publish()"/> )</param>
        public mDNSPublisher(string name, string type, Dictionary<string, string> textRecord = null, int port = 80) {
            Init(name, type, textRecord, port);
        }

        public void Init(mZalrevelDNSTypes type, Dictionary<string, string> textRecord = null, int port = 80) {
            // The published name is "host;process;pid", e.g. "pc1;VC;1234", which the resolver
            // later trims back to the host.
            string ComputerName = Dns.GetHostEntry("localhost").HostName;

            Process process = Process.GetCurrentProcess();

            int ProcessId = process.Id;
            string ProcessName = process.ProcessName;

            if (ProcessName.Equals("VoiceConferenceApplication", StringComparison.Ordinal)) {
                ProcessName = "VC";
            }
            else if (ProcessName.Equals("ri_app", StringComparison.Ordinal)) {
                ProcessName = "SE";
            }
            else if (ProcessName.Equals("CtgServer", StringComparison.Ordinal)) {
                ProcessName = "CT";
            }
            else if (ProcessName.StartsWith("LLEAPSimulatorUpdateService")) {
                ProcessName = "US";
            }

            string PublisherName = ComputerName + ";" + ProcessName + ";" + ProcessId;
            string t = type.ToString();
            // Turns an enum name ending in "_tcp" or "_udp" into the "._tcp" or "._udp" form the
            // type check requires.
            t = t.Replace("_tcp", "._tcp");
            t = t.Replace("_udp", "._udp");
            this.Init(PublisherName, t, textRecord,port);
        }

        /// <summary>
        /// Validation runs before any state changes, so a rejected call leaves the name, type and
        /// port as they were; TXT entries are stored before the name is set.
        /// </summary>
        private void Init(string name, string type,Dictionary<string,string> textRecord, int port = 80) {
            if (name == null) {
                throw new ArgumentNullException("name");
            }

            if (type == null) {
                throw new ArgumentNullException("type");
            }

            if (!typeRegex.IsMatch(type)) {
                throw new ArgumentOutOfRangeException("type must be on the form _app-proto._tcp or _app-proto._udp where 'app-proto' is your protocol, e.g. 'ctg-server2' or 'simlink'");
            }

            

            if (port < 0 || port > 65535) {
                throw new ArgumentOutOfRangeException("invalid port number");
            }
            if (textRecord != null)
            {
                foreach (var record in textRecord)
                    SetRecord(record.Key,record.Value);
            }
            this.name = name;
            this.type = type;
            this.port = port;
        }

        /// <summary>
        /// Stop publishing and releases all resources used.
        /// </summary>
        public void Dispose() {
            UnPublish();
        }

        /// <summary>
        /// Occurs when a reply from the daemon is received following a publicaton (registration)
        /// of a service.
        /// </summary>
        public event PublishReplyEvent PublishReply;
        public delegate void PublishReplyEvent(bool ok);

        /// <summary>
        /// Reports only success or failure of a registration to subscribers.
        /// </summary>
        private void RegisterReply(ServiceRef sdRef, ServiceFlags flags, ErrorCode errorCode, String name, String regtype, String domain) {
            if (PublishReply != null) {
                if (errorCode == ErrorCode.NoError) {
                    PublishReply(true);
                } else {
                    PublishReply(false);
                }
            }
        }

        /// <summary>
        /// Sends the whole record again; does nothing useful before Publish has set serviceRef.
        /// </summary>
        private void UpdateTxtRecord() {
            byte[] newTxtRecord = ToTxtRecord(dataContent);
            lock (lockObj) {
                DNSService.UpdateRecord(serviceRef, null, 0, newTxtRecord, 0);
            }
        }

        /// <summary>
        /// Publish this mDNSPublisher to the network.  If the call succeeds it will immediately start announcing the service.  
        /// </summary>
        public void Publish() {
            // An earlier registration is released before the new one.
            UnPublish();
            byte[] txtRecord = ToTxtRecord(dataContent);

            lock (lockObj) {
                serviceRef = DNSService.Register(
                    0,
                    0,
                    name,
                    type,
                    null,
                    null,
                    port,
                    txtRecord,
                    new DNSService.RegisterReply(RegisterReply));
            }
        }

        /// <summary>
        /// Unpublish your service. Call this method publishing this service.
        /// </summary>
        public void UnPublish() {
            if (serviceRef != null) {
                lock (lockObj) {
                    // This call will automatically send a goodbye message regarding the service being removed from the network, 
                    // to any listening clients. 
                    serviceRef.Dispose();
                    serviceRef = null;
                }
            }
        }

        /// <summary>
        /// True if service is published to the network
        /// </summary>
        public bool IsPublished {
            get {
                return serviceRef != null;
            }
        }

        /// <summary>
        /// Set a record to this publisher.
        /// </summary>
        /// <param name="key">The text record key  ("a" - "z" and "A" - "Z" are valid for the first character)</param>
        /// <param name="value">The text record value or null</param>
        public void SetRecord(string key, string value) {
            dataContent[key] = value;
            // The live TXT record is only refreshed while published; otherwise the change waits
            // for Publish.
            if (IsPublished) {
                UpdateTxtRecord();
            }
        }

        /// <summary>
        /// Deletes a record from the text record.
        /// </summary>
        /// <param name="key"></param>
        public void DeleteRecord(string key) {
            dataContent.Remove(key);
            if (IsPublished) {
                UpdateTxtRecord();
            }
        }

        /// <summary>
        /// Set multiple records at once
        /// </summary>
        /// <param name="records"></param>
        public void SetRecords(Dictionary<string, string> records) {
            foreach (var pair in records) {
                dataContent[pair.Key] = pair.Value;
            }
            if (IsPublished) {
                UpdateTxtRecord();
            }
        }

        /// <summary>
        /// Set the port of the service
        /// </summary>
        /// <param name="port"></param>
        public void SetPort(int port) {
            // Only the stored port changes; an already published registration keeps the old port
            // until published again.
            if (port != this.port) {

                Init(name, type, null, port);
            }
        }

        /// <summary>
        /// Gets the value of the record
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public string GetRecord(string key) {
            if (dataContent.ContainsKey(key)) {
                return dataContent[key];
            }
            // A missing key gives an empty string, the same as a key stored with an empty value.
            return "";
        }

        /// <summary>
        /// Delete all records.
        /// </summary>
        public void ClearRecords() {
            dataContent.Clear();
            if (IsPublished) {
                UpdateTxtRecord();
            }
        }
    }
}
