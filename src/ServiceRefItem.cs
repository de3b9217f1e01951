/*
 * Wraps a DNS-SD ServiceRef together with its type, creation time and an optional id; Dispose
 * releases the ref and clears it, so disposing again does nothing.
 */
using Apple.DNSSD;
using System;

namespace MDNSServices {
	internal class ServiceRefItem : IDisposable {
		public ServiceRefType Type {
			get; private set;
		}

		public DateTime Created {
			get; private set;
		}

		public ServiceRef Ref {
			get; private set;
		}

		public String Id {
			get; private set;
		}

		public ServiceRefItem(ServiceRefType type, ServiceRef sref, String id = null) {
			Type = type;
			Ref = sref;
			Created = DateTime.Now;
			Id = id;
		}

		public void Dispose() {
			if (Ref != null) {
				Ref.Dispose();
			}

			Ref = null;
		}
	}
}
