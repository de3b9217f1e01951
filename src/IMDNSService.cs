using System;
using System.Collections.Generic;

namespace MDNSServices {
    /// <summary>
    /// A client of the system discovery service that keeps the services found, keyed by full name.
    /// </summary>
    public interface IMDNSService {
        event Action<string> LogEvent;
        event EventHandler<MDNSServiceArgs> AddedService;
        event EventHandler<MDNSServiceArgs> ChangedService;
        event EventHandler<string> RemovedService;

        /// <summary>
        /// Replaced as a whole on every change, so it can be read from other threads.
        /// </summary>
        Dictionary<string, MDNSServiceItem> ServiceList { get; }

        void Disconnect();
    }
}
