using System.Diagnostics;

namespace Leggio.Tests;

/// <summary>
/// The app started the way a user starts it: the host (stubs/Host) as a child process, with its
/// own data folder, driven through its input and read through its output.
/// </summary>
internal sealed class HostProcess : IDisposable
{
    static readonly TimeSpan Patience = TimeSpan.FromSeconds(60);
    readonly Process process;
    readonly List<string> lines = new();

    public HostProcess(string data, params string[] arguments) : this(data, new Dictionary<string, string>(), arguments) { }

    /// <summary>The host with these environment variables set as well.</summary>
    public HostProcess(string data, IReadOnlyDictionary<string, string> environment, params string[] arguments)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8,
        };
        start.ArgumentList.Add(typeof(Leggio.Host.Program).Assembly.Location);
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        start.Environment["LEGGIO_DATA"] = data;
        foreach (var (name, value) in environment) start.Environment[name] = value;
        process = Process.Start(start)!;
        process.OutputDataReceived += (_, e) => { lock (lines) { if (e.Data is not null) lines.Add(e.Data); Monitor.PulseAll(lines); } };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    /// <summary>A fresh data folder for one test.</summary>
    public static string NewData() => Directory.CreateTempSubdirectory("leggio-host-").FullName;

    public void Send(string command) => process.StandardInput.WriteLine(command);

    /// <summary>The first output line that matches; fails after a minute.</summary>
    public string Line(Func<string, bool> match) => Wait(all => all.FirstOrDefault(match));

    /// <summary>The latest printed screen (from [screen] to [end]) once one matches.</summary>
    public string Screen(Func<string, bool> match) => Wait(all =>
    {
        var end = all.FindLastIndex(line => line == "[end]");
        var start = end < 0 ? -1 : all.FindLastIndex(end, line => line.StartsWith("[screen]"));
        var screen = start < 0 ? null : string.Join("\n", all.Skip(start).Take(end - start));
        return screen is not null && match(screen) ? screen : null;
    });

    string Wait(Func<List<string>, string?> find)
    {
        var deadline = DateTime.UtcNow + Patience;
        lock (lines)
        {
            while (true)
            {
                if (find(lines) is { } found) return found;
                var left = deadline - DateTime.UtcNow;
                if (left <= TimeSpan.Zero || process.HasExited && !Monitor.Wait(lines, 500))
                    throw new TimeoutException("Host output so far:\n" + string.Join("\n", lines.TakeLast(60)));
                Monitor.Wait(lines, left);
            }
        }
    }

    public void Dispose()
    {
        try
        {
            Send("quit");
            if (!process.WaitForExit(10_000)) process.Kill(entireProcessTree: true);
        }
        catch (Exception) when (process.HasExited) { }
        process.Dispose();
    }
}
