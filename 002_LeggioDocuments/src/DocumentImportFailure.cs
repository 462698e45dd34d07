namespace Leggio.Documents;

/// <summary>
/// Reasons an import is refused, carried by DocumentImportException.
/// </summary>
public enum DocumentImportFailure
{
    Unsupported,
    Limit,
    Encrypted,
    InvalidContainer,
    Partial,
    Empty,
    Extraction,
    AmbiguousEncoding,
}
