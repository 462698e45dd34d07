/*
 * Keeps a size-capped UTF-8 log that rotates to ".previous" and starts each file with a header
 * line. Capture returns the bytes tagged with a generation. Acknowledge later drops exactly those
 * bytes and keeps any lines written since, but only if no rotation or acknowledgement came in
 * between. One lock orders all operations.
 */
namespace LanriRix.Maui;

using System;
using System.IO;
using System.Text;

public sealed class SupportLogFile(string path, Func<string> header, long maximumBytes = 4 * 1024 * 1024)
{
    readonly object gate = new();
    long generation;

    void EnsureFile()
    {
        if (!File.Exists(path) || new FileInfo(path).Length == 0)
            File.WriteAllText(path, header() + Environment.NewLine, new UTF8Encoding(false));
    }

    public void Append(string line)
    {
        lock (gate)
        {
            // The size is checked before each append, so the file can pass the maximum by one
            // line; the generation bump invalidates outstanding snapshots.
            if (File.Exists(path) && new FileInfo(path).Length > maximumBytes)
            { File.Move(path, path + ".previous", true); generation++; }
            EnsureFile();
            File.AppendAllText(path, line + Environment.NewLine, new UTF8Encoding(false));
        }
    }

    public Snapshot Capture(long limit)
    {
        lock (gate)
        {
            EnsureFile();
            // An oversized log is left untouched and the caller gets an IOException.
            if (new FileInfo(path).Length > limit)
                throw new IOException("Support log exceeds upload limit; original log retained.");
            return new Snapshot(File.ReadAllBytes(path), generation);
        }
    }

    public void Acknowledge(Snapshot snapshot)
    {
        lock (gate)
        {
            if (generation != snapshot.Generation || !File.Exists(path)) return;
            var current = File.ReadAllBytes(path);
            // Proceeds only when the snapshot is still a prefix of the file.
            if (!current.AsSpan().StartsWith(snapshot.Bytes)) return;
            var next = path + ".support-new";
            try
            {
                // A fresh header plus the bytes written after the snapshot go to a temporary file
                // that then replaces the log, and the sent bytes become ".previous".
                using (var output = new FileStream(next, FileMode.Create, FileAccess.Write))
                {
                    var headerBytes = Encoding.UTF8.GetBytes(header() + Environment.NewLine);
                    output.Write(headerBytes);
                    output.Write(current.AsSpan(snapshot.Bytes.Length));
                    output.Flush(true);
                }
                File.WriteAllBytes(path + ".previous", snapshot.Bytes);
                File.Move(next, path, true);
                generation++;
            }
            finally { if (File.Exists(next)) File.Delete(next); }
        }
    }

    public sealed record Snapshot(byte[] Bytes, long Generation);
}
