namespace MDNSServices {
	/// <summary>
	/// The kinds of DNS-SD reference MDNSServiceImpl keeps.
	/// </summary>
	internal enum ServiceRefType {
		Browse,
		Resolve,
		QueryRecord
	}
}
