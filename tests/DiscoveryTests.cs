/*
 * Drives the IMDNSService from a factory through a full publish, update and unpublish. The events
 * it raises are recorded in a concurrent queue, because they arrive on other threads. WaitFor
 * polls each expected state instead of sleeping a fixed time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using MDNSServices;
using Xunit;

namespace MDNSServices.Tests {
    public class DiscoveryTests {
        /// <summary>
        /// Checks the condition every 50 ms and returns false once more than 15000 ms have passed
        /// without it holding.
        /// </summary>
        internal static bool WaitFor(Func<bool> condition) {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition()) {
                if (watch.ElapsedMilliseconds > 15000) {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
        }

        [Fact]
        public void PublishedServiceIsListedUpdatedAndRemoved() {
            string name = "pub-" + Guid.NewGuid().ToString("N");
            string fullName = name + "._mdnstest._tcp.local.";
            // A null value is published as "flag=", as the expected TXT record below shows.
            mDNSPublisher publisher = new mDNSPublisher(name, "_mdnstest._tcp", new Dictionary<string, string> { { "a", "1" }, { "flag", null } });
            publisher.SetPort(5000);
            // 70000 is above the highest port, 65535. The assertion on port 5000 below also checks
            // that the rejected value left the port unchanged.
            Assert.Throws<ArgumentOutOfRangeException>(() => publisher.SetPort(70000));

            bool? reply = null;
            publisher.PublishReply += ok => reply = ok;
            ConcurrentQueue<string> events = new ConcurrentQueue<string>();
            IMDNSService service = MDNSServiceFactory.CreateService(new List<string> { "_mdnstest._tcp" });
            service.AddedService += (sender, args) => events.Enqueue("added " + args.Name);
            service.ChangedService += (sender, args) => events.Enqueue("changed " + Encoding.UTF8.GetString(args.Item.TxtRecord));
            service.RemovedService += (sender, removed) => events.Enqueue("removed " + removed);

            try {
                publisher.Publish();
                MDNSServiceItem item = null;
                // The test also waits for an address, because addresses come from a query started
                // only after the first resolve reply.
                Assert.True(WaitFor(() => reply != null && service.ServiceList.TryGetValue(fullName, out item) && item.Addresses.Count > 0));
                Assert.True(reply);
                Assert.Equal(5000, item.Port);
                Assert.Equal("\u0003a=1\u0005flag=", Encoding.UTF8.GetString(item.TxtRecord));
                Assert.Contains("added " + fullName, events);

                publisher.SetRecord("a", "2");
                // Each change event records its TXT record, so the new value can be matched
                // exactly.
                Assert.True(WaitFor(() => events.Contains("changed \u0003a=2\u0005flag=")));
                publisher.ClearRecords();
                // An empty TXT record is a single zero-length string, the one byte "\0".
                Assert.True(WaitFor(() => events.Contains("changed \0")));

                publisher.UnPublish();
                Assert.True(WaitFor(() => events.Contains("removed " + fullName)));
                // The removal event comes after ServiceList is swapped, so the entry is already
                // gone here.
                Assert.False(service.ServiceList.ContainsKey(fullName));
            }
            finally {
                service.Disconnect();
                publisher.Dispose();
            }
        }
    }
}
