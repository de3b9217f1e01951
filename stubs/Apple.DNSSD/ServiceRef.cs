// Stand-in for the Bonjour SDK's .NET binding and the discovery service behind it: only the
// members this project calls.
using System;
using System.IO;
using System.Threading;

namespace Apple.DNSSD {
    /// <summary>
    /// A live operation. A registration keeps its file until disposed; a browse, resolve or query
    /// polls on a background thread and replies from there until disposed.
    /// </summary>
    public class ServiceRef : IDisposable {
        private volatile bool disposed;

        internal DNSService.Registration Registration { get; private set; }

        internal ServiceRef(DNSService.Registration registration) {
            Registration = registration;
        }

        internal ServiceRef(Action<ServiceRef> poll) {
            Thread thread = new Thread(() => {
                while (!disposed) {
                    poll(this);
                    Thread.Sleep(200);
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        public void Dispose() {
            disposed = true;
            if (Registration != null) {
                File.Delete(Registration.FileName);
            }
        }
    }
}
