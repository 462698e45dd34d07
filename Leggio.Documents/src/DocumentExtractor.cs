using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;

namespace Leggio.Documents;

/// <summary>A document's reading text, one paragraph per non-blank line, and its metadata.</summary>
public sealed record ExtractedDocument(IReadOnlyList<string> Paragraphs, IReadOnlyDictionary<string, string> Metadata);

/// <summary>
/// Reads docx, odt, html and txt files into paragraphs, and checks EPUB packages before the app
/// reads them; every refusal is a <see cref="DocumentImportException"/>.
/// </summary>
public sealed class DocumentExtractor
{
    /// <summary>The same 10,000,000-character cap the app puts on extracted e-book text.</summary>
    private const int MaximumTextLength = 10_000_000;
    private static readonly byte[] CompoundFileSignature = [0xd0, 0xcf, 0x11, 0xe0, 0xa1, 0xb1, 0x1a, 0xe1];
    // Font obfuscation uses the EPUB encryption file without protecting the text.
    private static readonly string[] FontObfuscation = ["http://www.idpf.org/2008/embedding", "http://ns.adobe.com/pdf/enc#RC"];

    public ExtractedDocument Read(string path, CancellationToken ct = default)
    {
        var extension = DocumentFormats.Extension(path);
        Func<byte[], CancellationToken, (string Text, IReadOnlyDictionary<string, string> Metadata)> reader = extension switch
        {
            ".docx" => StructuredDocumentText.Docx,
            ".odt" => StructuredDocumentText.Odt,
            ".html" or ".htm" => StructuredDocumentText.Html,
            ".txt" => TxtDecoder.Read,
            _ => throw new DocumentImportException(DocumentImportFailure.Unsupported),
        };
        var bytes = File.ReadAllBytes(path);
        // Office files saved with a password are compound files holding the encrypted package.
        if (extension is ".docx" or ".odt" && bytes.AsSpan().StartsWith(CompoundFileSignature))
            throw new DocumentImportException(DocumentImportFailure.Encrypted);
        if (extension == ".odt" && OdtEncrypted(bytes))
            throw new DocumentImportException(DocumentImportFailure.Encrypted);
        (string Text, IReadOnlyDictionary<string, string> Metadata) extracted;
        try
        {
            extracted = reader(bytes, ct);
        }
        catch (Exception error) when (error is InvalidDataException or OpenXmlPackageException or XmlException
            or FileFormatException)
        {
            throw new DocumentImportException(DocumentImportFailure.InvalidContainer, error);
        }
        if (extracted.Text.Length > MaximumTextLength)
            throw new DocumentImportException(DocumentImportFailure.Limit);
        var paragraphs = extracted.Text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n')
            .Select(line => line.Trim()).Where(line => line.Length > 0).ToArray();
        if (paragraphs.Length == 0)
            throw new DocumentImportException(DocumentImportFailure.Empty);
        return new ExtractedDocument(paragraphs, extracted.Metadata);
    }

    /// <summary>
    /// Refuses an EPUB that is no ZIP package, has no container naming its package document, or
    /// protects its content with encryption or rights management.
    /// </summary>
    public void ValidateEpub(string path)
    {
        try
        {
            using var zip = ZipFile.OpenRead(path);
            var container = zip.GetEntry("META-INF/container.xml")
                ?? throw new DocumentImportException(DocumentImportFailure.InvalidContainer);
            if (zip.GetEntry("META-INF/rights.xml") is not null)
                throw new DocumentImportException(DocumentImportFailure.Encrypted);
            if (zip.GetEntry("META-INF/encryption.xml") is { } encryption && Load(encryption).Descendants()
                    .Where(element => element.Name.LocalName == "EncryptionMethod")
                    .Any(method => !FontObfuscation.Contains((string?)method.Attribute("Algorithm"))))
                throw new DocumentImportException(DocumentImportFailure.Encrypted);
            var rootPath = Load(container).Descendants().FirstOrDefault(element => element.Name.LocalName == "rootfile")
                ?.Attribute("full-path")?.Value;
            if (string.IsNullOrEmpty(rootPath) || zip.GetEntry(rootPath) is null)
                throw new DocumentImportException(DocumentImportFailure.UnsupportedStructure);
        }
        catch (Exception error) when (error is InvalidDataException or XmlException)
        {
            throw new DocumentImportException(DocumentImportFailure.InvalidContainer, error);
        }
    }

    private static bool OdtEncrypted(byte[] bytes)
    {
        try
        {
            using var zip = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read);
            return zip.GetEntry("META-INF/manifest.xml") is { } manifest
                && Load(manifest).Descendants().Any(element => element.Name.LocalName == "encryption-data");
        }
        catch (Exception error) when (error is InvalidDataException or XmlException)
        {
            throw new DocumentImportException(DocumentImportFailure.InvalidContainer, error);
        }
    }

    private static XDocument Load(ZipArchiveEntry entry)
    {
        using var stream = entry.Open();
        return XDocument.Load(XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit }));
    }
}
