/*
 * Describes one address at which a discovered service was seen, along with the interface and
 * interface index it came through. Equality and hashing use only the address text. CompareTo puts
 * loopback first, then non-wireless before wireless, and then orders by address string.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;

namespace MDNSServices {
    public class MDNSServiceItemLocation : IEqualityComparer<MDNSServiceItemLocation>, IComparable<MDNSServiceItemLocation> {
        public IPAddress IPAddress { get; private set; }
        public NetworkInterface NetworkInterface { get; private set; }
        public int InterfaceIndex { get; private set; }

        /// <summary>
        /// Set when the object is created; callers can refresh it through LastObserved.
        /// </summary>
        private DateTime lastObserved = DateTime.Now;

        private readonly string LoopbackAddress = IPAddress.Loopback.ToString();

        public MDNSServiceItemLocation(IPAddress ipAddress, NetworkInterface networkInterface, int interfaceIndex) {
            IPAddress = ipAddress;
            NetworkInterface = networkInterface;
            InterfaceIndex = interfaceIndex;
        }

        public DateTime LastObserved {
            get { return lastObserved; }
            set { lastObserved = value; }
        }

        /// <summary>
        /// Leaves the index at -1 when the interface is null, lacks IPv4, or returns no IPv4
        /// properties.
        /// </summary>
        public MDNSServiceItemLocation(IPAddress ipAddress, NetworkInterface networkInterface) {
            IPAddress = ipAddress;
            NetworkInterface = networkInterface;
            InterfaceIndex = -1;

            if (NetworkInterface != null && NetworkInterface.Supports(NetworkInterfaceComponent.IPv4)) {
                IPInterfaceProperties interfaceProperty = NetworkInterface.GetIPProperties();

                if (interfaceProperty != null) {
                    IPv4InterfaceProperties ipv4InterfaceProperty = interfaceProperty.GetIPv4Properties();

                    if (ipv4InterfaceProperty != null) {
                        InterfaceIndex = ipv4InterfaceProperty.Index;
                    }
                }
            }
        }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>A string that represents the current object.</returns>
        public override string ToString() {
            return IPAddress.ToString();
        }

        /// <summary>
        /// Compares its two arguments rather than this instance, so the same address on different
        /// interfaces counts as equal.
        /// </summary>
        public bool Equals(MDNSServiceItemLocation x, MDNSServiceItemLocation y) {
            return x.IPAddress.ToString() == y.IPAddress.ToString();
        }

        public int GetHashCode(MDNSServiceItemLocation a) {
            return a.IPAddress.ToString().GetHashCode();
        }

        static bool IsWireless(NetworkInterface nif) {
            if (nif == null) {
                return false;
            }

            return nif.NetworkInterfaceType == NetworkInterfaceType.Wireless80211;
        }

        public int CompareTo(MDNSServiceItemLocation other) {
            string a = IPAddress.ToString();
            string b = other.IPAddress.ToString();

            bool isALoopback = a == LoopbackAddress;
            bool isBLoopback = b == LoopbackAddress;

            if (isALoopback && !isBLoopback) {
                return -1;
            }
            if (!isALoopback && isBLoopback) {
                return 1;
            }

            bool isAWiFi = IsWireless(NetworkInterface);
            bool isBWiFi = IsWireless(other.NetworkInterface);

            if (isAWiFi && !isBWiFi) {
                return 1;
            }
            if (!isAWiFi && isBWiFi) {
                return -1;
            }

            return a.CompareTo(b);
        }
    }
}
