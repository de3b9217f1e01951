/*
 * Always creates an MDNSServiceImpl for the given service types.
 */
using System.Collections.Generic;

namespace MDNSServices {
    public static class MDNSServiceFactory {
        public static IMDNSService CreateService(List<string> serviceTypeList) {
            return new MDNSServiceImpl(serviceTypeList);
        }
    }
}
