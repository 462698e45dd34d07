// Stand-in for the MAUI Windows platform: the terminal the host writes to (one line per event).
namespace Leggio.Host;

static class Output
{
    static readonly object gate = new();
    static TextWriter terminal = Console.Out;

    /// <summary>
    /// The host keeps standard output for itself; what the app writes to the console (which a
    /// WinUI app does not have) goes to standard error.
    /// </summary>
    public static void TakeTerminal()
    {
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        terminal = Console.Out;
        Console.SetOut(Console.Error);
    }

    public static void Line(string text)
    {
        lock (gate)
        {
            terminal.WriteLine(text);
            terminal.Flush();
        }
    }

    /// <summary>Line breaks in shown text become " / " so each event stays on one line.</summary>
    public static string OneLine(string? text) =>
        string.Join(" / ", (text ?? "").Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries));

    /// <summary>What WinUI would raise as an unhandled exception is reported, and the loop goes on.</summary>
    public static void Unhandled(Exception error)
    {
        Line($"[error] {error.GetType().Name}: {OneLine(error.Message)}");
        Console.Error.WriteLine(error);
    }
}
