/*
 * Checks how MDNSServiceItemLocation orders and compares locations: loopback sorts first and
 * wireless last, with the rest ordered by address text. A location also serves as an equality
 * comparer that treats the same address as one item.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using MDNSServices;
using Xunit;

namespace MDNSServices.Tests {
    public class LocationTests {
        /// <summary>
        /// Overrides only the interface type, which is all the ordering here reads.
        /// </summary>
        private class WirelessInterface : NetworkInterface {
            public override NetworkInterfaceType NetworkInterfaceType {
                get { return NetworkInterfaceType.Wireless80211; }
            }
        }

        private static MDNSServiceItemLocation Location(string address, NetworkInterface nic = null) {
            return new MDNSServiceItemLocation(IPAddress.Parse(address), nic, 2);
        }

        [Fact]
        public void SortsLoopbackFirstWirelessLastThenByAddressText() {
            List<MDNSServiceItemLocation> locations = new List<MDNSServiceItemLocation> {
                Location("192.0.2.1", new WirelessInterface()), Location("198.51.100.7"), Location("127.0.0.1"), Location("192.0.2.20")
            };

            locations.Sort();

            Assert.Equal(new[] { "127.0.0.1", "192.0.2.20", "198.51.100.7", "192.0.2.1" }, locations.Select(l => l.ToString()));
        }

        [Fact]
        public void AsComparerTakesItemsOfOneAddressAsOne() {
            // The third location is passed as the set's comparer, so two locations with the same
            // address count as one.
            Assert.Single(new HashSet<MDNSServiceItemLocation>(new[] { Location("192.0.2.1"), Location("192.0.2.1") }, Location("127.0.0.1")));
        }
    }
}
