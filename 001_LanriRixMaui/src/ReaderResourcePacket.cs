namespace LanriRix.Maui;

/// <summary>
/// Members are used as named here; nothing in these files reads them.
/// </summary>
internal sealed record ReaderResourcePacket(string? value, int? jump, bool reset,
	long? epoch = null, string? Presentation = null);
