// Stand-in for the MAUI Windows platform: the person at the window, as lines on the host's
// input. Each command waits (up to 20 s) for what it acts on; see README "Start".
using System.Globalization;
using System.Reflection;

namespace Leggio.Host;

sealed class Commands(UiThread ui)
{
    static readonly TimeSpan Patience = TimeSpan.FromSeconds(20);
    static readonly string[] Clickable = ["button", "tap", "toolbar", "radio", "checkbox", "switch"];
    static readonly string[] Typeable = ["entry", "search", "picker", "slider", "switch", "checkbox"];

    public int Run(TextReader input)
    {
        while (input.ReadLine() is { } line)
        {
            var text = line.Trim();
            if (text.Length == 0 || text.StartsWith('#')) continue;
            var space = text.IndexOf(' ');
            var (verb, rest) = space < 0 ? (text, "") : (text[..space], text[(space + 1)..].Trim());
            try
            {
                if (verb == "quit") return Quit();
                var error = verb switch
                {
                    "click" => Until(() => Click(rest), $"nothing to click named \"{rest}\""),
                    "type" => Until(() => Type(rest), $"nothing to type into for \"{rest}\""),
                    "answer" => Until(() => Dialogs.Answer(rest), $"no open dialog takes \"{rest}\""),
                    "cancel" => Until(() => Dialogs.Answer(null), "no dialog to cancel"),
                    "pick" => ui.Invoke(() => Dialogs.Pick(rest.Length == 0 ? null : rest)),
                    "back" => ui.Invoke(() => ((IWindow)AppHost.Window!).BackButtonClicked() ? null : "nothing to go back from"),
                    "wait" => Until(() => Shown().Contains(rest, StringComparison.OrdinalIgnoreCase) ? "" : null, $"\"{rest}\" not shown"),
                    "screenshot" => Screenshot(rest),
                    "select" => Select(rest),
                    "enter" => Until(() => Enter(rest), $"nothing to press Enter in for \"{rest}\""),
                    "media" => Windows.Media.SystemMediaTransportControls.Press(rest) ? "" : $"no media controls take \"{rest}\"",
                    "activate" => ui.Invoke(() => { AppHost.SwitchAway(); return ""; }),
                    _ => "commands: click <text>, type [<target>=]<text>, answer <text>, cancel, pick [<path>], back, wait <text>, screenshot <path>, select <text>, enter [<field>], media <play|pause|playpause|next|previous>, activate, quit"
                };
                ui.Invoke(() => { Screen.Print(); return 0; });
                Output.Line(string.IsNullOrEmpty(error) ? $"[ok] {text}" : $"[host] {verb}: {error}");
            }
            catch (Exception exception)
            {
                Output.Unhandled(exception);
            }
        }
        ui.Invoke(() => { Dialogs.CloseInput(); return 0; });
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    int Quit()
    {
        Output.Line("[ok] quit");
        try { ui.Invoke(() => { AppHost.Close(); return 0; }); }
        catch (Exception exception) { Output.Unhandled(exception); }
        return 0;
    }

    /// <summary>Tries on the UI thread until the step returns non-null: "" done, other text an error.</summary>
    string Until(Func<string?> step, string timeout)
    {
        var deadline = DateTime.UtcNow + Patience;
        while (true)
        {
            if (ui.Invoke(step) is { } result) return result;
            if (DateTime.UtcNow > deadline) return timeout;
            Thread.Sleep(100);
        }
    }

    /// <summary>screenshot path: a PNG of the web page on screen (the reader's), once its page has loaded.</summary>
    string Screenshot(string path)
    {
        if (path.Length == 0) return "screenshot needs a file path";
        var error = PageOnScreen(out var engine);
        if (error.Length > 0) return error;
        try { engine!.ScreenshotAsync(path).GetAwaiter().GetResult(); }
        catch (Exception exception) { return "screenshot failed: " + exception.Message; }
        Output.Line("[screenshot] " + Path.GetFullPath(path));
        return "";
    }

    /// <summary>select text: selects that text in the web page on screen (the reader's), as a drag over it would.</summary>
    string Select(string text)
    {
        if (text.Length == 0) return "select needs the text to select";
        var error = PageOnScreen(out var engine);
        if (error.Length > 0) return error;
        // Off the UI thread: the page's report of the selection reaches the app on it.
        for (var deadline = DateTime.UtcNow + Patience; !engine!.SelectAsync(text).GetAwaiter().GetResult(); Thread.Sleep(100))
            if (DateTime.UtcNow > deadline) return $"\"{text}\" not on the page, or not selectable there";
        return "";
    }

    /// <summary>The web page on screen once its page has loaded; "" when found, else why not.</summary>
    string PageOnScreen(out BrowserEngine? engine)
    {
        BrowserEngine? found = null;
        var error = Until(() => (found = Screen.Nodes().Select(n => n.Element).OfType<WebView>().Select(WebViews.Engine)
            .FirstOrDefault(e => e is { State: "ready" })) is null ? null : "", "no web page on screen");
        engine = found;
        return error;
    }

    static string Shown() => string.Join("\n", Screen.Nodes().Select(node => node.ToString()).Concat(Dialogs.Open()));

    /// <summary>An exact match (text, or automation id) wins over a partial one; disabled ones wait.</summary>
    static Node? Find(IEnumerable<Node> nodes, string name)
    {
        var candidates = nodes.ToList();
        return candidates.FirstOrDefault(n => string.Equals(n.Text, name, StringComparison.OrdinalIgnoreCase)
                                              || string.Equals(n.Element?.AutomationId, name, StringComparison.OrdinalIgnoreCase))
               ?? candidates.FirstOrDefault(n => n.Text.Contains(name, StringComparison.OrdinalIgnoreCase));
    }

    static string? Click(string name)
    {
        if (Find(Screen.Nodes().Where(n => Clickable.Contains(n.Kind)), name) is not { Enabled: true } node) return null;
        switch (node.Element)
        {
            case IButton button:
                button.Pressed();
                button.Released();
                button.Clicked();
                break;
            case ToolbarItem item:
                ((IMenuItemController)item).Activate();
                break;
            case RadioButton radio:
                radio.IsChecked = true;
                break;
            case CheckBox box:
                box.IsChecked = !box.IsChecked;
                break;
            case Switch toggle:
                toggle.IsToggled = !toggle.IsToggled;
                break;
            case View view:
                var send = typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic)!;
                foreach (var tap in view.GestureRecognizers.OfType<TapGestureRecognizer>().ToArray())
                    send.Invoke(tap, [view, null]);
                break;
        }
        return "";
    }

    /// <summary>The enabled field whose placeholder or name contains target (#n: the n-th field; "": the first).</summary>
    static Node? Field(string target)
    {
        var fields = Screen.Nodes().Where(n => Typeable.Contains(n.Kind)).ToList();
        var node = target.Length == 0 ? fields.FirstOrDefault()
            : target.StartsWith('#') && int.TryParse(target[1..], out var index) ? fields.ElementAtOrDefault(index - 1)
            : Find(fields, target);
        return node is { Enabled: true } ? node : null;
    }

    /// <summary>enter [field]: the Enter key in the field; a search box searches, an entry completes.</summary>
    static string? Enter(string target)
    {
        switch (Field(target)?.Element)
        {
            case null: return null;
            case SearchBar bar: ((ISearchBar)bar).SearchButtonPressed(); break;
            case Entry entry: entry.SendCompleted(); break;
            default: return "Enter does nothing there";
        }
        return "";
    }

    /// <summary>type target=text, or type text for the first field; a picker takes an item, a slider a number, a switch on/off.</summary>
    static string? Type(string command)
    {
        var equals = command.IndexOf('=');
        var (target, text) = equals < 0 ? ("", command) : (command[..equals].Trim(), command[(equals + 1)..]);
        if (Field(target) is not { } node) return null;
        var on = text.Trim().ToLowerInvariant() is "on" or "true" or "1" or "si" or "sì";
        switch (node.Element)
        {
            case InputView input: input.Text = text; break;
            case Slider slider: slider.Value = double.Parse(text, CultureInfo.InvariantCulture); break;
            case Switch toggle: toggle.IsToggled = on; break;
            case CheckBox box: box.IsChecked = on; break;
            case Picker picker:
                var items = Enumerable.Range(0, picker.Items.Count).Where(i => picker.Items[i].Contains(text.Trim(), StringComparison.OrdinalIgnoreCase));
                if (!items.Any()) return $"no item \"{text}\" in {string.Join(" / ", picker.Items)}";
                picker.SelectedIndex = items.First();
                break;
        }
        return "";
    }
}
