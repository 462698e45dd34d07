// Stand-in for the MAUI Windows platform: what the window shows, as text. Collection views get
// their item views from their templates (the platform's part), and the visible tree is printed
// whenever its text changes.
using System.Collections;
using System.Globalization;
using System.Runtime.CompilerServices;
using Microsoft.Maui.Controls.Internals;

namespace Leggio.Host;

/// <summary>One printed line: its kind ("page", "label", "button", ...), its text and its element.</summary>
sealed record Node(string Kind, string Text, Element? Element, bool Enabled, int Depth)
{
    public override string ToString() => Kind.StartsWith('[')
        ? $"{Kind} {Text}"
        : $"{new string(' ', 2 * Depth)}{Kind}{(Text.Length > 0 ? ": " + Text : "")}{(Enabled ? "" : " (disabled)")}";
}

static class Screen
{
    static string shown = "";

    public static void Start(UiThread ui)
    {
        // The tree is printed from a 200 ms poll here, not drawn by the platform as elements
        // change, so a change shows up on the next tick that finds the text different.
        var timer = ui.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(200);
        timer.Tick += (_, _) => Print();
        ui.Invoke(() => { timer.Start(); return 0; });
    }

    /// <summary>Prints the visible tree if its text changed; on the UI thread.</summary>
    public static void Print()
    {
        WebViews.Sweep();
        var text = string.Join("\n", Nodes().Select(node => node.ToString()));
        if (text == shown) return;
        shown = text;
        Output.Line(text + "\n[end]");
    }

    /// <summary>The visible tree, flattened; call on the UI thread.</summary>
    public static List<Node> Nodes()
    {
        var nodes = new List<Node>();
        if (AppHost.Window is not { } window) return nodes;
        var icon = (window.Handler?.PlatformView as Microsoft.UI.Xaml.Window)?.AppWindow.IconPath;
        nodes.Add(new("[screen]", window.Title + (icon is null ? "" : $" (icon {Path.GetFileName(icon)})"), window, true, 0));
        if (window.Page is { } root) AddPage(nodes, root, "", null);
        foreach (var modal in window.Navigation.ModalStack) AddPage(nodes, modal, ":modal", null);
        return nodes;
    }

    /// <summary>A page without a title of its own goes by its navigation page's (the caption the platform shows).</summary>
    static void AddPage(List<Node> nodes, Page page, string role, string? caption)
    {
        switch (page)
        {
            case FlyoutPage split:
                // The flyout is listed whenever it is presented or the layout is one of the split
                // ones. Under Popover it is listed only while presented, which approximates how
                // the platform shows it.
                if (split.IsPresented || split.FlyoutLayoutBehavior is FlyoutLayoutBehavior.Default or FlyoutLayoutBehavior.Split
                    or FlyoutLayoutBehavior.SplitOnLandscape or FlyoutLayoutBehavior.SplitOnPortrait)
                    AddPage(nodes, split.Flyout, role + ":flyout", null);
                AddPage(nodes, split.Detail, role + ":detail", null);
                return;
            case NavigationPage navigation when navigation.CurrentPage is { } current:
                AddPage(nodes, current, role + (navigation.Navigation.NavigationStack.Count > 1 ? ":pushed" : ""), navigation.Title);
                return;
            case TabbedPage tabs when tabs.CurrentPage is { } tab:
                AddPage(nodes, tab, role, null);
                return;
            case Shell shell when shell.CurrentPage is { } shellPage:
                AddPage(nodes, shellPage, role, null);
                return;
        }
        var title = new[] { page.Title, caption, SemanticProperties.GetDescription(page) }.FirstOrDefault(t => !string.IsNullOrEmpty(t))
                    ?? page.GetType().Name;
        nodes.Add(new($"[page{role}]", Output.OneLine(title), page, page.IsEnabled, 0));
        foreach (var item in page.ToolbarItems)
            nodes.Add(new("toolbar", Output.OneLine(item.Text), item, item.IsEnabled, 1));
        if (NavigationPage.GetTitleView(page) is { } titleView) AddView(nodes, titleView, 1);
        if (page is ContentPage { Content: { } content }) AddView(nodes, content, 1);
    }

    static void AddView(List<Node> nodes, Element element, int depth)
    {
        if (element is VisualElement { IsVisible: false }) return;
        if (element is WebView web) WebViews.Attach(web);
        var children = element is ItemsView items ? Realize(items) : Children(element);
        var hidden = children.Count == 0 && AutomationProperties.GetIsInAccessibleTree(element) == false;
        if (!hidden && Describe(element) is ({ } kind, { } text))
            nodes.Add(new(kind, text, element, element is not VisualElement { IsEnabled: false }, depth));
        if (!hidden && element is WebView shown)
            foreach (var line in WebViews.Describe(shown).Text) nodes.Add(new("text", line, shown, true, depth + 1));
        foreach (var child in children) AddView(nodes, child, depth);
    }

    static List<Element> Children(Element element) => element is IVisualTreeElement tree
        ? tree.GetVisualChildren().OfType<Element>().ToList()
        : new();

    /// <summary>What a person sees of an element, or nulls when it shows no text of its own.</summary>
    static (string?, string?) Describe(Element element) => element switch
    {
        Label label => ("label", Text(label.FormattedText?.ToString() ?? label.Text)),
        Button button => ("button", Text(button.Text) ?? Name(button)),
        ImageButton button => ("button", Name(button)),
        SearchBar bar => ("search", $"{Name(bar) ?? bar.Placeholder} = \"{bar.Text}\""),
        InputView input => ("entry", $"{Name(input) ?? Placeholder(input)} = \"{input.Text}\""),
        Picker picker => ("picker", $"{Name(picker) ?? picker.Title} = {picker.SelectedItem}"),
        Switch toggle => ("switch", $"{Name(toggle)} = {(toggle.IsToggled ? "on" : "off")}"),
        CheckBox box => ("checkbox", $"{Name(box)} = {(box.IsChecked ? "on" : "off")}"),
        RadioButton radio => ("radio", $"{Text(radio.Content?.ToString()) ?? Name(radio)} = {(radio.IsChecked ? "on" : "off")}"),
        Slider slider => ("slider", $"{Name(slider)} = {slider.Value.ToString("0.##", CultureInfo.InvariantCulture)}"),
        ProgressBar bar => ("progress", $"{Name(bar)} = {bar.Progress.ToString("0.##", CultureInfo.InvariantCulture)}"),
        ActivityIndicator { IsRunning: true } busy => ("busy", Name(busy) ?? ""),
        WebView web => ("webview", (Name(web) is { } name ? name + " " : "") + WebViews.Describe(web).Line),
        View view when view.GestureRecognizers.OfType<TapGestureRecognizer>().Any() =>
            ("tap", Name(view) ?? Text(Children(view).OfType<Label>().FirstOrDefault()?.Text) ?? view.AutomationId ?? ""),
        _ => (null, null)
    };

    static string? Text(string? text) => string.IsNullOrWhiteSpace(text) ? null : Output.OneLine(text);

    static string? Name(Element element) =>
        Text(SemanticProperties.GetDescription(element)) ?? Text(AutomationProperties.GetName(element))
        ?? Text(ToolTipProperties.GetText(element)?.ToString()) ?? Text(element.AutomationId);

    static string? Placeholder(InputView input) => input switch
    {
        Entry entry => entry.Placeholder,
        Editor editor => editor.Placeholder,
        _ => null
    };

    static readonly ConditionalWeakTable<ItemsView, List<(object? Item, DataTemplate? Template, Element View)>> realized = new();

    /// <summary>
    /// The item views a collection shows: one per item from its template (or the item's text),
    /// recycled by position and bound to the item, as the platform's item containers are.
    /// </summary>
    static List<Element> Realize(ItemsView items)
    {
        // Every item gets a view here, where the platform's collection views create views only for
        // the items scrolled into view.
        var rows = realized.GetOrCreateValue(items);
        var source = items.ItemsSource?.Cast<object?>().ToList() ?? new();
        for (int index = 0; index < source.Count; index++)
        {
            var item = source[index];
            var template = items.ItemTemplate is DataTemplateSelector selector ? selector.SelectTemplate(item, items) : items.ItemTemplate;
            if (index < rows.Count && Equals(rows[index].Item, item) && rows[index].Template == template) continue;
            if (index >= rows.Count || rows[index].Template != template)
            {
                var view = (Element?)template?.CreateContent() ?? new Label { Text = item?.ToString() };
                if (index < rows.Count) items.RemoveLogicalChild(rows[index].View);
                items.AddLogicalChild(view);
                if (index < rows.Count) rows[index] = (item, template, view);
                else rows.Add((item, template, view));
            }
            rows[index] = (item, template, rows[index].View);
            rows[index].View.BindingContext = item;
        }
        while (rows.Count > source.Count)
        {
            items.RemoveLogicalChild(rows[^1].View);
            rows.RemoveAt(rows.Count - 1);
        }
        var shown = rows.Select(row => row.View).ToList();
        if (source.Count == 0 && items.EmptyView is { } empty)
            shown.Add(empty as Element ?? new Label { Text = empty.ToString() });
        if (items is StructuredItemsView structured)
        {
            if (structured.Header is { } header) shown.Insert(0, header as Element ?? new Label { Text = header.ToString() });
            if (structured.Footer is { } footer) shown.Add(footer as Element ?? new Label { Text = footer.ToString() });
        }
        return shown;
    }
}
