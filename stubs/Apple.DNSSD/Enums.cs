// Stand-in for the Bonjour SDK's .NET binding and the discovery service behind it: only the
// members this project calls.
namespace Apple.DNSSD {
    /// <summary>
    /// Reply flags; Add is set when a browse finds an instance and clear when it goes.
    /// </summary>
    public enum ServiceFlags {
        Add = 0x2
    }

    /// <summary>
    /// Result of an operation, passed to every reply.
    /// </summary>
    public enum ErrorCode {
        NoError = 0
    }

    /// <summary>
    /// DNS record types a query can ask for.
    /// </summary>
    public enum RRType {
        A = 1
    }
}
