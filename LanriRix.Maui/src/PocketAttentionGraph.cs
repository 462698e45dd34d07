/*
 * Rewrites a Pocket ONNX model so that the self-attention tensors of chosen transformer layers
 * become extra graph outputs, and caches the result in the temp folder. Prepare accepts a model
 * only when its SHA-256 matches a known hash for the language, picks the (layer, head) pairs and
 * derives the layer list. Expose then streams the protobuf model. It copies every top-level field
 * except the graph unchanged, scans the graph's nodes and outputs, and re-emits the graph with new
 * output entries appended. Small protobuf readers and writers do the parsing and encoding.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace LanriRix.Maui;

// Adds the self-attention outputs of selected layers of a hash-pinned Pocket ONNX graph as extra graph outputs.
internal static class PocketAttentionGraph
{
    /// <summary>
    /// Maps a language code to its (layer, head) pairs; any other code yields an empty array.
    /// </summary>
    internal static (int Layer, int Head)[] Heads(string language) => language switch
    {
        "en" => [(3, 8), (2, 0)], "fr" => [(3, 9)], "de" => [(3, 14), (2, 0)],
        "it" => [(3, 9), (4, 5), (3, 14), (3, 0)], "es" => [(3, 9), (3, 14), (4, 5)],
        "pt" => [(3, 9), (4, 2), (4, 5), (3, 10)], "nl" => [(3, 14), (4, 5), (5, 4)],
        _ => []
    };
    /// <summary>
    /// Expose requires this tensor name to appear among the node outputs before it can be exposed
    /// as a graph output.
    /// </summary>
    internal static string Query(int layer) =>
        $"/transformer/layers.{layer}/self_attn/Transpose_output_0";

    /// <summary>
    /// Lowercase hex SHA-256 of the accepted model file for each language; Prepare compares its
    /// hash against this.
    /// </summary>
    static string ExpectedGraph(string language) => language switch
    {
        "en" => "c9328891492caaa7580284d81d47d01679f570f297023d68fc4c7ce503113dc8",
        "fr" => "1c6611cc3d524843e990e3abfdc15ce84f16f7a9250b5970b0255df4759fe70b",
        "de" => "96cb9a628438ca4b26d7ed3160d79bd8ad2e0f097d08a8faea95e00c944ea84e",
        "it" => "80c1ebae13a0033f7746f2b7a886e3d7fa3523c9d7be2122bec9412ad82c46b8",
        "es" => "f37c8b4a2409de010f638529daf947b863396a78b8b659a77ed6e35362174629",
        "pt" => "15357eb39cbd574bc4193fef960d6b332a861c84bfcf99e9417316bac129d1d8",
        "nl" => "b6ae39189f6881ec0d87fa50ac690db239c6759c110e179714752b8b5d36e75c",
        _ => ""
    };

    /// <summary>
    /// Returns the path of the rewritten model and reports through heads which attention heads the
    /// caller should read. Every rejection path throws InvalidDataException.
    /// </summary>
    internal static string Prepare(string original, string language, out (int Layer, int Head)[] heads)
    {
        // The same open stream is hashed and then rewound for rewriting, so the bytes written are
        // the bytes that were hashed.
        using var source = File.OpenRead(original);
        string hash = Convert.ToHexString(SHA256.HashData(source)).ToLowerInvariant();
        // For four further accepted hashes of the Italian model, a different head set replaces the
        // one from Heads.
        if (language == "it" && (hash is "44bc9b132d54a01ee53bacfadd60d79bc61b2911af978cadeffbb2db3bffc81e" or "8b18bfdd28f35930f1c6b97b750c0492c54a97c27be4f0e5d57734b885d4efde" or "de2a1952e480347e253217ea954e0f20c80bbde03ed40fdb4374db953efdaf62" or "629656915e683232a71284fa764016c2c1c1adedb16f516c7423fe847595b115"))
            heads = [(3, 9), (4, 5), (3, 10)];
        else if (hash == ExpectedGraph(language))
            heads = Heads(language);
        else throw new InvalidDataException("Pocket timing graph not qualified.");
        // Example: English heads (3, 8) and (2, 0) give layers [2, 3]; each layer gets one output
        // no matter how many heads use it.
        var layers = heads.Select(h => h.Layer).Distinct().Order().ToArray();
        if (layers.Length == 0) throw new InvalidDataException("Pocket word timing checkpoint not supported.");
        // The cache path includes the source hash and the language, so different accepted models
        // never share a cached file.
        string file = Path.Combine(Path.GetTempPath(), "leggio-pocket-attention-v1", hash, language + ".onnx");
        // An existing cached file is returned without being checked again.
        if (File.Exists(file)) return file;
        source.Position = 0;
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // A unique temporary name keeps concurrent preparers from writing into the same file.
        var temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // The inner using closes the output before the move, so the file is complete and
            // unlocked when it is renamed.
            using (var result = File.Create(temporary)) Expose(source, result, layers);
            // The move does not overwrite; if another writer finished first, its file is kept and
            // the IOException is ignored.
            try { File.Move(temporary, file, false); }
            catch (IOException) when (File.Exists(file)) { }
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
        return file;
    }

    /// <summary>
    /// Needs a seekable model stream, because the graph payload is read twice: first to collect
    /// names, then to copy.
    /// </summary>
    internal static void Expose(Stream model, Stream result, int[] layers)
    {
        // Ensures there is exactly one graph field; a second one or a missing one throws.
        bool graph = false;
        while (model.Position < model.Length)
        {
            var field = ReadField(model, model.Length);
            // Rewinds to the field start so the tag and length bytes are copied along with the
            // payload.
            if (field.Number != 7) { model.Position = field.Start; Copy(model, result, field.End - field.Start); continue; }
            if (graph || field.Wire != 2) throw new InvalidDataException("Invalid ONNX graph envelope.");
            graph = true;
            var existing = new HashSet<string>(StringComparer.Ordinal);
            var possible = new HashSet<string>(StringComparer.Ordinal);
            // Collects node output names into possible and graph output names into existing; all
            // other graph fields are skipped.
            while (model.Position < field.End)
            {
                var item = ReadField(model, field.End);
                bool node = item.Number is 1 or 12;
                if (!node || item.Wire != 2) { model.Position = item.End; continue; }
                long length = item.End - item.Payload;
                // Bounds each buffered node or output to 1 MiB before it is loaded into memory.
                if (length > 1048576) throw new InvalidDataException("Pocket metadata node exceeds bound.");
                var nodeBytes = new byte[checked((int) length)];
                model.ReadExactly(nodeBytes);
                // Picks NodeProto field 2 (output names) and ValueInfoProto field 1 (name), both
                // length-delimited strings.
                foreach (var element in Fields(nodeBytes))
                    if (element.Wire == 2 && ((item.Number == 1 && element.Number == 2) || (item.Number == 12 && element.Number == 1)))
                        (item.Number == 1 ? possible : existing).Add(Encoding.UTF8.GetString(nodeBytes, element.Payload, element.Size));
            }
            using var nodes = new MemoryStream();
            foreach (int layer in layers.Distinct())
            {
                string name = Query(layer);
                // Only layers 0 to 5 are accepted, and only when the graph really produces the
                // query tensor.
                if (layer is < 0 or > 5 || !possible.Contains(name)) throw new InvalidDataException("Pocket query output not found.");
                // A tensor that is already a graph output is skipped so that no duplicate output
                // is added.
                if (existing.Contains(name)) continue;
                using var shape = new MemoryStream();
                // Numeric entries become dim_value (field 1) and the others become symbolic
                // dim_param (field 2).
                foreach (string dim in new[] { "batch", "16", "query", "64" })
                {
                    using var entry = new MemoryStream();
                    if (int.TryParse(dim, out int value)) Scalar(entry, 1, (ulong) value);
                    else Bytes(entry, 2, Encoding.UTF8.GetBytes(dim));
                    Bytes(shape, 1, entry.ToArray());
                }
                using var tensor = new MemoryStream();
                // Sets tensor elem_type to 1, which ONNX defines as float.
                Scalar(tensor, 1, 1);
                Bytes(tensor, 2, shape.ToArray());
                using var type = new MemoryStream();
                Bytes(type, 1, tensor.ToArray());
                using var output = new MemoryStream();
                Bytes(output, 1, Encoding.UTF8.GetBytes(name));
                Bytes(output, 2, type.ToArray());
                // Each new ValueInfoProto is buffered as a graph output field 12, to be appended
                // after the existing graph content.
                Bytes(nodes, 12, output.ToArray());
            }
            // 58 is (7 << 3) | 2: graph field 7 with the length-delimited wire type.
            WriteVarint(result, 58);
            // The new graph length is the original payload length plus the appended outputs,
            // because repeated protobuf fields may be appended at the end.
            WriteVarint(result, checked((ulong) (field.End - field.Payload + nodes.Length)));
            // The first pass consumed the payload, so the stream is rewound to copy it unchanged.
            model.Position = field.Payload;
            Copy(model, result, field.End - field.Payload);
            nodes.Position = 0;
            nodes.CopyTo(result);
        }
        if (!graph) throw new InvalidDataException("Missing ONNX graph.");
    }

    /// <summary>
    /// Positions are absolute stream offsets: Start at the tag, Payload after the length, and End
    /// after the value.
    /// </summary>
    readonly record struct StreamField(int Number, int Wire, long Start, long Payload, long End);

    /// <summary>
    /// Reads one tag and its length without reading the payload, except for varints, whose value it
    /// consumes to find End; end bounds every read.
    /// </summary>
    static StreamField ReadField(Stream input, long end)
    {
        long start = input.Position;
        ulong tag = Varint(input, end);
        int wire = (int) (tag & 7), number = checked((int) (tag >> 3));
        if (number == 0) throw new InvalidDataException("Invalid protobuf field.");
        long length = wire switch { 0 => 0, 1 => 8, 2 => checked((long) Varint(input, end)), 5 => 4, _ => throw new InvalidDataException("Unsupported protobuf wire type.") };
        long payload = input.Position;
        if (wire == 0) { Varint(input, end); return new(number, wire, start, payload, input.Position); }
        // Rejects a field that would extend past the enclosing message.
        if (length > end - payload) throw new InvalidDataException("Truncated protobuf field.");
        return new(number, wire, start, payload, payload + length);
    }

    /// <summary>
    /// Decodes a little-endian base-128 varint; example: bytes 0xAC 0x02 give 44 + (2 &lt;&lt; 7) =
    /// 300. The tenth byte may carry only one bit.
    /// </summary>
    static ulong Varint(Stream stream, long end)
    {
        ulong result = 0;
        for (int shift = 0; shift < 64; shift += 7)
        {
            if (stream.Position >= end) throw new InvalidDataException("Truncated protobuf varint.");
            int b = stream.ReadByte();
            if (b < 0 || (shift == 63 && b > 1)) throw new InvalidDataException("Invalid protobuf varint.");
            result |= ((ulong) b & 127) << shift;
            if (b < 128) return result;
        }
        throw new InvalidDataException("Invalid protobuf varint.");
    }

    /// <summary>
    /// Loops because Read may return fewer bytes than requested; an early end of stream throws.
    /// </summary>
    static void Copy(Stream source, Stream destination, long count)
    {
        var buffer = new byte[65536];
        while (count > 0)
        {
            int n = source.Read(buffer, 0, (int) Math.Min(buffer.Length, count));
            if (n == 0) throw new InvalidDataException("Truncated ONNX model.");
            destination.Write(buffer, 0, n);
            count -= n;
        }
    }

    /// <summary>
    /// Offsets are within the node buffer: Length spans the whole field and Size spans only its
    /// payload.
    /// </summary>
    readonly record struct Field(int Number, int Wire, int Start, int Length, int Payload, int Size);

    /// <summary>
    /// A lazy iterator, so malformed bytes throw only while the caller enumerates.
    /// </summary>
    static IEnumerable<Field> Fields(byte[] bytes)
    {
        int offset = 0;
        while (offset < bytes.Length)
        {
            int start = offset;
            ulong tag = Varint(bytes, ref offset);
            int wire = (int) (tag & 7), number = checked((int) (tag >> 3));
            if (number == 0) throw new InvalidDataException("Invalid protobuf field.");
            int length = wire switch { 0 => 0, 1 => 8, 2 => checked((int) Varint(bytes, ref offset)), 5 => 4, _ => throw new InvalidDataException("Unsupported protobuf wire type.") };
            int payload = offset;
            if (wire == 0) Varint(bytes, ref offset);
            else { if (length > bytes.Length - offset) throw new InvalidDataException("Truncated protobuf field."); offset += length; }
            yield return new(number, wire, start, offset - start, payload, length);
        }
    }

    /// <summary>
    /// The array counterpart of the stream Varint; it advances offset past the bytes it consumes.
    /// </summary>
    static ulong Varint(byte[] bytes, ref int offset)
    {
        ulong result = 0;
        for (int shift = 0; shift < 64; shift += 7)
        {
            if (offset >= bytes.Length) throw new InvalidDataException("Truncated protobuf varint.");
            byte b = bytes[offset++];
            if (shift == 63 && b > 1) throw new InvalidDataException("Protobuf varint overflow.");
            result |= ((ulong) b & 127) << shift;
            if (b < 128) return result;
        }
        throw new InvalidDataException("Invalid protobuf varint.");
    }

    /// <summary>
    /// Example: 300 is written as 0xAC 0x02, seven bits per byte, low bits first.
    /// </summary>
    static void WriteVarint(Stream stream, ulong value)
    {
        for (; value >= 128; value >>= 7) stream.WriteByte((byte) (value | 128));
        stream.WriteByte((byte) value);
    }

    /// <summary>
    /// Writes a wire-type-0 field: the tag number &lt;&lt; 3, then the value as a varint.
    /// </summary>
    static void Scalar(Stream stream, int number, ulong value)
    {
        WriteVarint(stream, ((ulong) number) << 3);
        WriteVarint(stream, value);
    }

    /// <summary>
    /// Writes a length-delimited field: the tag with wire type 2, then the byte count, then the
    /// bytes.
    /// </summary>
    static void Bytes(Stream stream, int number, byte[] value)
    {
        WriteVarint(stream, ((ulong) number << 3) | 2);
        WriteVarint(stream, (ulong) value.Length);
        stream.Write(value);
    }
}
