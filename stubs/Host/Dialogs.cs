// Stand-in for the MAUI Windows platform: alerts, prompts, action sheets and the file picker,
// printed and answered from the host's input; with the input closed each takes its cancel answer.
using Microsoft.Maui.Controls.Internals;

namespace Leggio.Host;

static class Dialogs
{
    /// <summary>A shown dialog: its buttons (none for a prompt or the picker, which take any text).</summary>
    sealed record Request(string Line, string[]? Buttons, Func<string, string?> Answer, Action Cancel);

    static readonly object gate = new();
    static readonly List<Request> pending = new();
    static readonly Queue<string?> picks = new();
    static bool inputClosed;

    /// <summary>The keyed services MAUI's alert manager asks the window's services for.</summary>
    public static object? Service(Type type, object? key) => key switch
    {
        "Microsoft.Maui.Controls.DisplayAlert" when type == typeof(Func<Page, AlertArguments, Task<bool>>) =>
            (Func<Page, AlertArguments, Task<bool>>)AlertAsync,
        "Microsoft.Maui.Controls.DisplayActionSheet" when type == typeof(Func<Page, ActionSheetArguments, Task<string>>) =>
            (Func<Page, ActionSheetArguments, Task<string>>)ActionSheetAsync,
        "Microsoft.Maui.Controls.DisplayPrompt" when type == typeof(Func<Page, PromptArguments, Task<string>>) =>
            (Func<Page, PromptArguments, Task<string>>)PromptAsync,
        _ => null
    };

    static Task<bool> AlertAsync(Page page, AlertArguments alert)
    {
        var result = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        string[] buttons = alert.Accept is null ? [alert.Cancel] : [alert.Accept, alert.Cancel];
        Show($"[alert] {Output.OneLine(alert.Title)}: {Output.OneLine(alert.Message)}", buttons,
            answer => { result.TrySetResult(alert.Accept is not null && Same(answer, alert.Accept)); return null; },
            () => result.TrySetResult(false));
        return result.Task;
    }

    static Task<string> ActionSheetAsync(Page page, ActionSheetArguments sheet)
    {
        var result = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var buttons = sheet.Buttons.Append(sheet.Destruction).Append(sheet.Cancel).OfType<string>().ToArray();
        Show($"[actionsheet] {Output.OneLine(sheet.Title)}", buttons,
            answer => { result.TrySetResult(buttons.First(b => Same(answer, b))); return null; },
            () => result.TrySetResult(sheet.Cancel));
        return result.Task;
    }

    static Task<string> PromptAsync(Page page, PromptArguments prompt)
    {
        var result = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        Show($"[prompt] {Output.OneLine(prompt.Title)}: {Output.OneLine(prompt.Message)} " +
             $"(\"{prompt.InitialValue}\", {prompt.Placeholder}) [{prompt.Accept} / {prompt.Cancel}]", null,
            answer => { result.TrySetResult(answer); return null; },
            () => result.TrySetResult(null!));
        return result.Task;
    }

    /// <summary>The picker takes a path given before it opened (pick), else waits for one.</summary>
    public static Task<string?> PickFileAsync(string? title, string types)
    {
        var line = $"[picker] {title} ({types})";
        lock (gate)
        {
            if (picks.TryDequeue(out var queued))
            {
                Output.Line(line);
                return Task.FromResult(Picked(queued));
            }
        }
        var result = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        Show(line, null,
            answer =>
            {
                var path = Path.GetFullPath(answer);
                if (!File.Exists(path)) return "no such file: " + path;
                result.TrySetResult(Picked(path));
                return null;
            },
            () => result.TrySetResult(Picked(null)));
        return result.Task;
    }

    static string? Picked(string? path)
    {
        Output.Line("[picked] " + (path ?? "(cancel)"));
        return path;
    }

    static void Show(string line, string[]? buttons, Func<string, string?> answer, Action cancel)
    {
        Output.Line(buttons is null ? line : $"{line} [{string.Join(" / ", buttons)}]");
        lock (gate)
        {
            if (!inputClosed) { pending.Add(new(line, buttons, answer, cancel)); return; }
        }
        Output.Line("[answer] (cancel: no input)");
        cancel();
    }

    static bool Same(string a, string? b) => string.Equals(a.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>The open dialogs' lines, oldest first.</summary>
    public static string[] Open()
    {
        lock (gate) return pending.Select(request => request.Line).ToArray();
    }

    /// <summary>
    /// Answers the oldest open dialog with a button of that text, else the oldest that takes
    /// text (prompt, picker); null cancels the oldest. Returns "" when done, null when no open
    /// dialog takes the answer (yet), else why not.
    /// </summary>
    public static string? Answer(string? text)
    {
        Request? request;
        lock (gate)
        {
            request = text is null ? pending.FirstOrDefault()
                : pending.FirstOrDefault(r => r.Buttons?.Any(b => Same(text, b)) == true)
                  ?? pending.FirstOrDefault(r => r.Buttons is null);
        }
        return request is null ? null : Complete(request, text);
    }

    static string Complete(Request request, string? text)
    {
        if (text is null) request.Cancel();
        else if (request.Answer(text) is { } error) return error;
        lock (gate) pending.Remove(request);
        if (!request.Line.StartsWith("[picker]")) Output.Line("[answer] " + (text ?? "(cancel)"));
        return "";
    }

    /// <summary>pick: an open picker takes the path (none: cancel) now, otherwise the next picker to open does.</summary>
    public static string Pick(string? path)
    {
        Request? picker;
        lock (gate)
        {
            picker = pending.FirstOrDefault(r => r.Line.StartsWith("[picker]"));
            if (picker is null) picks.Enqueue(path is null ? null : Path.GetFullPath(path));
        }
        return picker is null ? "" : Complete(picker, path);
    }

    /// <summary>With the input closed every open and later dialog takes its cancel answer.</summary>
    public static void CloseInput()
    {
        lock (gate) inputClosed = true;
        while (Answer(null) is not null) { }
    }
}
