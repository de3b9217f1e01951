using System.Collections.Generic;

namespace MDNSServices {
    /// <summary>
    /// One resolved service: its host, port, TXT record and the addresses it was seen at.
    /// </summary>
    public class MDNSServiceItem {
        public MDNSServiceItem(string fullName, string hostName, int port, int interfaceIndex, byte[] txtRecord) {
            FullName = fullName;
            HostName = hostName;
            Port = port;
            InterfaceIndex = interfaceIndex;
            TxtRecord = txtRecord;
        }

        public string FullName { get; private set; }
        public string HostName { get; private set; }
        public int Port { get; internal set; }
        public int InterfaceIndex { get; private set; }
        public byte[] TxtRecord { get; set; }
        public List<MDNSServiceItemLocation> Addresses { get; internal set; } = new List<MDNSServiceItemLocation>();
    }
}
