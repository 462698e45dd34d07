/*
 * Immutable record describing a cloud-held book with value equality over its metadata and hashes.
 */
namespace LanriRix.Maui;

public sealed record CloudBook(
	string Id,
	string Title,
	string Author,
	string Language,
	string EpubHash,
	string SyncBookId,
	DateTimeOffset? ImportedAtUtc = null)
{
	/// <summary>
	/// Defaults to ".epub" unless an object initializer sets it.
	/// </summary>
	public string DocumentExtension { get; init; } = ".epub";
	public string? ProjectionHash { get; init; }
}
