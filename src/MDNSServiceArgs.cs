/*
 * Carries a service name and its MDNSServiceItem to the handlers of add and change events.
 */
using System;

namespace MDNSServices {
    public class MDNSServiceArgs : EventArgs {
        public MDNSServiceArgs(String name, MDNSServiceItem item) {
            Name = name;
            Item = item;
        }

        public String Name {
            get;
            private set;
        }

        public MDNSServiceItem Item {
            get;
            private set;
        }
    }
}
