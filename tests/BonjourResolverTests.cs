/*
 * Runs the resolver end to end against the helper program. First it places copies of the helper
 * under both path spellings a Mono run may use. It then publishes a uniquely named service and
 * checks that the resolver lists it with its port, TXT record and addresses. Finally it
 * unpublishes the service and waits for the resolver to drop it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using MDNSServices;
using Xunit;

namespace MDNSServices.Tests {
    public class BonjourResolverTests {
        [Fact]
        public void HelperReportedServiceIsListedAndLeavesAfterUnPublish() {
            // Mono starts the literal "lleap-zeroconf\lleap-zeroconf.exe" (run bit set) only when
            // "lleap-zeroconf/lleap-zeroconf.exe" exists too.
            string helper = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lleap-zeroconf.exe");
            Directory.CreateDirectory("lleap-zeroconf");
            File.Copy(helper, Path.Combine("lleap-zeroconf", "lleap-zeroconf.exe"), true);
            File.Copy(helper, @"lleap-zeroconf\lleap-zeroconf.exe", true);
            Process.Start("chmod", @"+x 'lleap-zeroconf\lleap-zeroconf.exe'").WaitForExit();

            // A GUID makes the name unique, so services left by other runs or other processes on
            // the machine cannot match it.
            string name = "merge-" + Guid.NewGuid().ToString("N");
            string fullName = name + "._mdnsmerge._tcp.local.";
            mDNSPublisher publisher = new mDNSPublisher(name, "_mdnsmerge._tcp", new Dictionary<string, string> { { "a", "1" } }, 5001);
            BonjourResolver resolver = new BonjourResolver(new List<string> { "_mdnsmerge._tcp" });
            bool updated = false;
            resolver.ListUpdated += () => updated = true;
            // A failing helper is logged, and the resolver then falls back to the system service.
            string log = null;
            // Only the last message is kept. Asserting it is null below checks that nothing was
            // logged at all.
            resolver.LogEvent += message => log = message;

            try {
                publisher.Publish();
                resolver.Connect();
                MDNSServiceItem item = null;
                // The test waits because the list fills on other threads. WaitFor gives up after
                // 15 seconds.
                Assert.True(DiscoveryTests.WaitFor(() => resolver.GetServiceList().TryGetValue(fullName, out item)));
                Assert.Null(log);
                Assert.True(updated);
                Assert.Equal(5001, item.Port);
                // The TXT record is length-prefixed: byte 3, then the three bytes "a=1".
                Assert.Equal("\u0003a=1", Encoding.UTF8.GetString(item.TxtRecord));
                Assert.NotEmpty(item.Addresses);

                publisher.UnPublish();
                Assert.True(DiscoveryTests.WaitFor(() => !resolver.GetServiceList().ContainsKey(fullName)));
            }
            finally {
                resolver.Disconnect();
                publisher.Dispose();
            }
        }
    }
}
