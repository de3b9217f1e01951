namespace MDNSServices {
    /// <summary>
    /// Service types a publisher can be created with; Init turns "_simlink_tcp" into "_simlink._tcp".
    /// </summary>
    public enum mZalrevelDNSTypes {
        _simlink_tcp,
        _simlink_udp
    }
}
