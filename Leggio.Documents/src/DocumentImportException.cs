namespace Leggio.Documents;

/// <summary>
/// A document the library refuses to import, and why.
/// </summary>
public sealed class DocumentImportException(DocumentImportFailure failure, Exception? inner = null)
    : Exception($"Document import failed: {failure}", inner)
{
    public DocumentImportFailure Failure { get; } = failure;
}
