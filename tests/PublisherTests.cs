/*
 * xUnit tests for mDNSPublisher construction: the enum overload's Id format, and the exceptions
 * thrown for null names, malformed service types and ports of -1 or 65536.
 */
using System;
using System.Diagnostics;
using System.Net;
using MDNSServices;
using Xunit;

namespace MDNSServices.Tests {
    public class PublisherTests {
        [Fact]
        public void EnumConstructorNamesHostProcessAndPidAndTakesTheTcpForm() {
            mDNSPublisher publisher = new mDNSPublisher(mZalrevelDNSTypes._simlink_tcp);

            Process process = Process.GetCurrentProcess();
            // The expected Id joins the resolved localhost name, process name and pid with
            // semicolons.
            Assert.Equal(Dns.GetHostEntry("localhost").HostName + ";" + process.ProcessName + ";" + process.Id, publisher.Id);
        }

        [Fact]
        public void InitRejectsMissingNamesBadTypesAndPortsOutOfRange() {
            Assert.Throws<ArgumentNullException>(() => new mDNSPublisher(null, "_simlink._tcp"));
            Assert.Throws<ArgumentNullException>(() => new mDNSPublisher("pc1", null));
            // Each type breaks the expected form: no leading underscore, uppercase letters, or an
            // unaccepted protocol label.
            foreach (string type in new[] { "simlink._tcp", "_SimLink._tcp", "_simlink._sctp" }) {
                Assert.Throws<ArgumentOutOfRangeException>(() => new mDNSPublisher("pc1", type));
            }
            // 65536 and -1 lie just past each end of the 16-bit port range.
            Assert.Throws<ArgumentOutOfRangeException>(() => new mDNSPublisher("pc1", "_simlink._tcp", null, 65536));
            Assert.Throws<ArgumentOutOfRangeException>(() => new mDNSPublisher("pc1", "_simlink._tcp", null, -1));
        }
    }
}
