namespace LanriRix.Maui;

/// <summary>
/// Members are named as the reader page's resource script reads them.
/// </summary>
internal sealed record ReaderResourcePacket(string? value, int? jump, bool reset,
	long? epoch = null, string? Presentation = null);
