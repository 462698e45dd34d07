namespace Leggio.Documents;

/// <summary>
/// Reasons an import is refused, carried by DocumentImportException. The app's names stand beside
/// the library's as aliases where they mean the same refusal.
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
    UnsupportedStructure,
    UnsupportedEpubFeature,
    UnsupportedFormat = Unsupported,
    LimitExceeded = Limit,
    ExtractedTextTooLarge = Limit,
    UnsupportedProtection = Encrypted,
    InvalidPackage = InvalidContainer,
    Corrupt = InvalidContainer,
    EmptyDocument = Empty,
    NoExtractableText = Empty,
    ProviderFailed = Extraction,
    ExternalExtractionWarning = Partial,
    UnknownCharset = AmbiguousEncoding,
}
