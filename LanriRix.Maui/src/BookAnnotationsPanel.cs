/*
 * Shows one kind of book annotation, either bookmarks or notes, as a sorted list with an inline
 * editor that takes the list's place while adding or editing. Toolbar, row and keyboard actions go
 * through Run, which marks the panel busy, runs the work through a shared operation object and
 * sends exceptions to Failure for logging and an alert. The editor records the store's document in
 * observed when editing starts and hands it to the store on save. Enter and Escape are hooked on
 * the platform view while loaded; after Dispose, pending store calls are cancelled and later
 * callbacks return early.
 */
using Microsoft.Maui.Controls;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Input;
using Windows.System;

namespace LanriRix.Maui;

public sealed class BookAnnotationsPanel : ContentView, IDisposable
{
    /// <summary>
    /// Not readonly because SetDialogOwner can replace the page used for delete confirmations and
    /// error alerts.
    /// </summary>
    Page owner;
    readonly BookAnnotationStore store;
    readonly BookAnnotationKind kind;
    /// <summary>
    /// Called only when a bookmark is added, so it gives the reading position at that moment;
    /// selectedText, by contrast, is fixed at construction and becomes the anchor of a new note.
    /// </summary>
    readonly Func<BookTextAnchor?> currentAnchor;
    readonly BookTextAnchor? selectedText;
    readonly Func<BookTextAnchor, Task> navigate;
    readonly Func<Task> close;
    /// <summary>
    /// Its token goes to every store call; Dispose cancels it, and Failure ignores the resulting
    /// OperationCanceledException.
    /// </summary>
    readonly CancellationTokenSource lifetime = new();
    readonly ChapterIndexOperation operation = new();
    readonly CollectionView list = new() { SelectionMode = SelectionMode.None };
    readonly Label status = new() { Margin = new Thickness(12, 4) }, editorTitle = new() { FontAttributes = FontAttributes.Bold };
    readonly Label quote = new() { MaxLines = 3, LineBreakMode = LineBreakMode.TailTruncation };
    readonly Entry name = new() { MaxLength = 100_000 };
    readonly Editor note = new() { AutoSize = EditorAutoSizeOption.TextChanges, MinimumHeightRequest = 120, MaximumHeightRequest = 220, MaxLength = 100_000 };
    readonly Grid editor = new() { Padding = 12, RowSpacing = 8 };
    readonly ScrollView editorScroll;
    readonly ImageButton add, refresh, closeButton;
    readonly Button save, cancel;
    /// <summary>
    /// Null while adding a new entry; otherwise its Id is passed to the store so the existing entry
    /// is updated.
    /// </summary>
    BookAnnotation? editing;
    BookAnnotationKind editingKind;
    BookTextAnchor? editingAnchor;
    /// <summary>
    /// The document as it stood when the edit began, passed back to the store together with the
    /// edited text.
    /// </summary>
    BookAnnotationDocument observed;
    /// <summary>
    /// busy mirrors the last SetBusy call and gates cancel, save, row activation and the keyboard
    /// policy.
    /// </summary>
    bool disposed, busy;
    /// <summary>
    /// Kept so DetachKeyboard unhooks the same element that AttachKeyboard hooked.
    /// </summary>
    Microsoft.UI.Xaml.UIElement? keyboardRoot;

    internal BookAnnotationKind Kind => kind;

    string PanelTitle => kind == BookAnnotationKind.Bookmark ? UiText.Bookmarks : UiText.Notes;

    public BookAnnotationsPanel(Page owner, BookAnnotationStore store, BookAnnotationKind kind,
        Func<BookTextAnchor?> currentAnchor, BookTextAnchor? selectedText,
        Func<BookTextAnchor, Task> navigate, Func<Task> close)
    {
        this.owner = owner; this.store = store; this.kind = kind; this.currentAnchor = currentAnchor;
        this.selectedText = selectedText; this.navigate = navigate; this.close = close;
        observed = store.Document;
        var title = Ui.Heading(PanelTitle, 19);
        title.Margin = new Thickness(8, 0);
        // Add and refresh go through Run. The close button calls close directly with its own
        // catch, and SetBusy never disables it, so it stays usable while busy.
        add = Ui.Icon("plus", $"{UiText.AddAnnotation}. {PanelTitle}", () => Run(AddAsync));
        refresh = Ui.Icon("arrow.clockwise", kind == BookAnnotationKind.Bookmark
            ? UiText.RefreshBookmarks : UiText.RefreshNotes, () => Run(RefreshAsync));
        closeButton = Ui.Icon("xmark", UiText.Close, async () =>
        {
            try { await close(); }
            catch (Exception error) { PlaybackLog.WriteException("BookAnnotationsPanel.caught", error); await Failure(error); }
        });
        var header = new Grid
        {
            ColumnDefinitions = { new(GridLength.Star), new(GridLength.Auto), new(GridLength.Auto), new(GridLength.Auto) }
        };
        header.Add(title);
        header.Add(add, 1); header.Add(refresh, 2); header.Add(closeButton, 3);
        // Each row gets the three callbacks and resolves its annotation from BindingContext at
        // click time, so recycled rows act on the item currently bound.
        list.ItemTemplate = new DataTemplate(() => new AnnotationRow(Activate, Edit, Remove));
        editor.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        editor.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        editor.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        editor.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        name.Placeholder = UiText.BookmarkName; SemanticProperties.SetDescription(name, UiText.BookmarkName);
        note.Placeholder = UiText.NoteText; SemanticProperties.SetDescription(note, UiText.NoteText);
        name.TextChanged += (_, _) => UpdateSave(); note.TextChanged += (_, _) => UpdateSave();
        save = EditorAction("✓", UiText.SaveAnnotation);
        SemanticProperties.SetDescription(save, $"{UiText.SaveAnnotation}. {(kind == BookAnnotationKind.Bookmark ? UiText.Bookmark : UiText.Note)}");
        save.Clicked += (_, _) => Run(SaveAsync);
        cancel = EditorAction("×", UiText.Cancel);
        cancel.Clicked += (_, _) => { if (!busy) FinishEdit(); };
        var actions = new HorizontalStackLayout { Spacing = 8, Children = { save, cancel } };
        editor.Add(editorTitle);
        // Name and note share row 2; BeginEdit makes exactly one of them visible, depending on the
        // kind being edited.
        editor.Add(quote, 0, 1); editor.Add(name, 0, 2); editor.Add(note, 0, 2); editor.Add(actions, 0, 3);
        editor.IsVisible = false;
        // Shares row 2 of the root with the list; BeginEdit and FinishEdit swap the two so that
        // only one is shown.
        editorScroll = new ScrollView { Content = editor, IsVisible = false };
        var root = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star)
            }
        };
        root.Add(header); root.Add(status, 0, 1); root.Add(list, 0, 2); root.Add(editorScroll, 0, 2);
        Content = root;
        ConfigureEditorKeyboardAccessories();
        name.ReturnType = ReturnType.Next;
        // Return in the name entry is handled like a plain Enter key, which the keyboard policy
        // can turn into a save.
        name.Completed += (_, _) => HandleKeyboard(false);
        // The platform view exists only once the control is loaded, so key hooking waits for
        // Loaded and is undone on Unloaded.
        Loaded += (_, _) => AttachKeyboard();
        Unloaded += (_, _) => DetachKeyboard();
        // Shows whatever the store already holds; LoadAsync fetches fresh data afterwards.
        Render();
    }

    internal void SetDialogOwner(Page page) => owner = page;

    /// <summary>
    /// Unlike Run, this returns the task so the caller can await the first refresh.
    /// </summary>
    public Task LoadAsync() => operation.RunAsync(async () =>
    {
        SetBusy(true);
        try { await RefreshAsync(); }
        finally { if (!disposed) SetBusy(false); }
    }, Failure);

    /// <summary>
    /// The task is discarded; errors reach the user through Failure rather than through the caller.
    /// Once disposed, nothing is started.
    /// </summary>
    void Run(Func<Task> action) =>
        _ = disposed ? Task.CompletedTask : operation.RunAsync(async () =>
        {
            SetBusy(true);
            try { await action(); }
            finally { if (!disposed) SetBusy(false); }
        }, Failure);

    /// <summary>
    /// Checking editor.IsVisible keeps add, refresh and the list disabled for the whole edit, even
    /// after busy clears. Save needs non-blank text in the field that matches editingKind, so a
    /// bookmark name of three spaces leaves it disabled.
    /// </summary>
    void SetBusy(bool busy)
    {
        this.busy = busy;
        add.IsEnabled = refresh.IsEnabled = list.IsEnabled = !busy && !editor.IsVisible;
        name.IsEnabled = note.IsEnabled = cancel.IsEnabled = !busy;
        save.IsEnabled = !busy && !string.IsNullOrWhiteSpace(
            editingKind == BookAnnotationKind.Bookmark ? name.Text : note.Text);
    }

    async Task RefreshAsync()
    {
        if (disposed) return;
        // The loading text stays visible until Render replaces or hides it after the store
        // returns.
        status.Text = kind == BookAnnotationKind.Bookmark ? UiText.LoadingBookmarks : UiText.LoadingNotes;
        status.IsVisible = true;
        await store.RefreshAsync(lifetime.Token);
        if (!disposed) Render();
    }

    void Render()
    {
        // Unanchored entries sort last because their paragraph counts as int.MaxValue. Within a
        // paragraph, entries order by offset, then creation time, then ordinal Id for a stable
        // order: paragraph 3 offset 2 comes before paragraph 3 offset 10.
        var values = store.Document.Entries.Where(e => !e.Deleted && e.Kind == kind)
            .OrderBy(e => e.Anchor?.Paragraph ?? int.MaxValue)
            .ThenBy(e => e.Anchor?.Offset ?? 0).ThenBy(e => e.CreatedAt)
            .ThenBy(e => e.Id, StringComparer.Ordinal).ToArray();
        list.ItemsSource = values;
        // A pending sync message takes priority over the empty-list message; with neither, the
        // status line is hidden.
        status.Text = store.SyncPending ? UiText.AnnotationSyncPending
            : values.Length == 0 ? kind == BookAnnotationKind.Bookmark ? UiText.NoBookmarks : UiText.NoNotes
            : string.Empty;
        status.IsVisible = status.Text.Length > 0;
    }

    Task AddAsync()
    {
        if (disposed) return Task.CompletedTask;
        editing = null;
        editingKind = kind;
        // A note may start without an anchor. A bookmark with no current position returns without
        // opening the editor.
        editingAnchor = kind == BookAnnotationKind.Bookmark ? currentAnchor() : selectedText;
        if (kind == BookAnnotationKind.Bookmark && editingAnchor is null) return Task.CompletedTask;
        // A bookmark starts with a name built from the current time. A note starts empty, so save
        // stays disabled until text is typed.
        BeginEdit(kind == BookAnnotationKind.Bookmark ? BookAnnotations.DefaultBookmarkName(DateTimeOffset.Now) : string.Empty);
        return Task.CompletedTask;
    }

    void BeginEdit(string value)
    {
        // Taken again here so that a save refers to the document as it looked when this edit
        // opened.
        observed = store.Document;
        editorTitle.Text = editingKind == BookAnnotationKind.Bookmark ? UiText.Bookmark : UiText.Note;
        name.IsVisible = editingKind == BookAnnotationKind.Bookmark; note.IsVisible = !name.IsVisible;
        name.Text = name.IsVisible ? value : string.Empty; note.Text = note.IsVisible ? value : string.Empty;
        quote.Text = editingAnchor?.Quote ?? string.Empty; quote.IsVisible = quote.Text.Length > 0;
        editor.IsVisible = editorScroll.IsVisible = true;
        list.IsVisible = false;
        list.IsEnabled = add.IsEnabled = refresh.IsEnabled = false;
        UpdateSave();
        // Focus is deferred through the dispatcher; by the time it runs the panel may be disposed,
        // hence the check.
        Dispatcher.Dispatch(() =>
        {
            if (!disposed) (name.IsVisible ? (VisualElement)name : note).Focus();
        });
    }

    void UpdateSave()
    {
        // The TextChanged handlers are attached before save is created, so the null check covers
        // events raised in between.
        if (save is not null) save.IsEnabled = !busy && !string.IsNullOrWhiteSpace(
            editingKind == BookAnnotationKind.Bookmark ? name.Text : note.Text);
    }

    async Task SaveAsync()
    {
        // A null Id tells the store to create an entry; null field text is sent as an empty
        // string.
        await store.SaveAsync(editingKind, editingKind == BookAnnotationKind.Bookmark
            ? name.Text ?? "" : note.Text ?? "", editingAnchor, editing?.Id, observed,
            lifetime.Token);
        // The panel may have been disposed while the store call was awaited.
        if (disposed) return;
        FinishEdit();
        Render();
    }

    /// <summary>
    /// editingKind and editingAnchor are left unchanged; AddAsync and Edit both set them before the
    /// next BeginEdit.
    /// </summary>
    void FinishEdit()
    {
        editor.IsVisible = editorScroll.IsVisible = false;
        list.IsVisible = true;
        editing = null;
        name.Unfocus(); note.Unfocus();
        list.IsEnabled = add.IsEnabled = refresh.IsEnabled = true;
        Ui.Focus(add);
        FocusKeyboardScope();
    }

    void Edit(BookAnnotation value)
    {
        // Ignored while the editor is open, so another row cannot replace an edit in progress.
        if (disposed || editor.IsVisible) return;
        editing = value;
        editingKind = value.Kind;
        editingAnchor = value.Anchor;
        BeginEdit(value.Text);
    }

    void Activate(BookAnnotation value)
    {
        // Logged before the guard so that ignored activations are recorded too.
        PlaybackLog.WriteDeferred("book.annotations.activate", 0L, value.Anchor?.Paragraph ?? -1, null,
            $"kind={value.Kind};disposed={disposed};busy={busy};hasAnchor={value.Anchor is not null}");
        if (disposed || busy) return;
        // Anchored entries navigate to their position; unanchored ones open in the editor instead.
        if (value.Anchor is { } anchor) Run(() => navigate(anchor));
        else Edit(value);
    }

    void Remove(BookAnnotation value) => Run(async () =>
    {
        // Stops if the user declines or if the panel was disposed while the dialog was open.
        if (!await owner!.DisplayAlertAsync(UiText.Delete, UiText.ConfirmDeleteAnnotation,
            UiText.Delete, UiText.Cancel) || disposed) return;
        await store.DeleteAsync(value.Id, lifetime.Token);
        if (disposed) return;
        Render();
        Ui.Focus(add);
    });

    async Task Failure(Exception error)
    {
        // Alert failures are logged here rather than rethrown, so reporting an error cannot raise
        // a second one.
        if (disposed || error is OperationCanceledException) return;
        PlaybackLog.WriteDeferred("book.annotations.ui.failed", 0L, -1, error.GetType().FullName, ExceptionDiagnostic.Describe(error));
        try { await ErrorAlert.DisplayErrorAsync(owner, PanelTitle, UiText.AnnotationFailed, UiText.OK); }
        catch (Exception alertError) { PlaybackLog.WriteDeferred("book.annotations.alert.failed", 0L, -1, alertError.GetType().FullName, ExceptionDiagnostic.Describe(alertError)); }
    }

    public void Dispose()
    {
        // Repeated calls do nothing after the first.
        if (disposed) return;
        disposed = true;
        DetachKeyboard();
        // Cancelled before disposal so that store calls still awaiting observe the cancellation.
        lifetime.Cancel(); lifetime.Dispose();
    }

    static Button EditorAction(string symbol, string label)
    {
        // The symbol appears only in the visible text; the tooltip and screen reader description
        // use the label alone.
        var action = new Button { Text = symbol + "  " + label, MinimumWidthRequest = 48 };
        Ui.TextAction(action);
        SemanticProperties.SetDescription(action, label);
        ToolTipProperties.SetText(action, label);
        return action;
    }

    /// <summary>
    /// Returns true when the key was consumed. The policy decides from the Escape flag, editor
    /// visibility, busy state and whether save is enabled.
    /// </summary>
    internal bool HandleKeyboard(bool escape)
    {
        if (disposed || !IsVisible) return false;
        switch (AnnotationKeyboardPolicy.Resolve(escape, editor.IsVisible, busy, save.IsEnabled))
        {
            case AnnotationKeyboardAction.Save:
                Run(SaveAsync);
                return true;
            case AnnotationKeyboardAction.CancelEdit:
                FinishEdit();
                return true;
            case AnnotationKeyboardAction.Close:
                Run(close);
                return true;
            case AnnotationKeyboardAction.Consume:
                return true;
            default:
                return false;
        }
    }

    void ConfigureEditorKeyboardAccessories()
    {
    }

    void AttachKeyboard()
    {
        // Detaching first stops a repeated Loaded event from hooking the handler twice.
        DetachKeyboard();
        keyboardRoot = Handler?.PlatformView as Microsoft.UI.Xaml.UIElement;
        if (keyboardRoot is null) return;
        keyboardRoot.PreviewKeyDown += PreviewKeyDown;
        FocusKeyboardScope();
    }

    void DetachKeyboard()
    {
        if (keyboardRoot is not null)
            keyboardRoot.PreviewKeyDown -= PreviewKeyDown;
        keyboardRoot = null;
    }

    /// <summary>
    /// Returns focus to the add button only while the panel is loaded and the editor is hidden.
    /// </summary>
    void FocusKeyboardScope() => Dispatcher.Dispatch(() =>
    {
        if (disposed || !IsLoaded || editor.IsVisible) return;
        add.Focus();
        Ui.Focus(add);
    });

    void PreviewKeyDown(object sender, KeyRoutedEventArgs args)
    {
        // Only Enter and Escape that nothing else has handled are considered.
        if (args.Handled || args.Key is not (VirtualKey.Enter or VirtualKey.Escape)) return;
        // If Shift, Control, Alt (Menu) or either Windows key is down, the key is passed through
        // untouched.
        foreach (var key in new[] { VirtualKey.Shift, VirtualKey.Control, VirtualKey.Menu, VirtualKey.LeftWindows, VirtualKey.RightWindows })
            if ((InputKeyboardSource.GetKeyStateForCurrentThread(key) & Windows.UI.Core.CoreVirtualKeyStates.Down) != 0) return;
        // Handled is set only when the panel actually consumed the key.
        args.Handled = HandleKeyboard(args.Key == VirtualKey.Escape);
    }

    /// <summary>
    /// One list item: annotation text covered by a transparent full-height button, plus edit and
    /// delete icons.
    /// </summary>
    sealed class AnnotationRow : Grid
    {
        readonly Label title = new() { FontSize = 18, MaxLines = 2, LineBreakMode = LineBreakMode.TailTruncation, InputTransparent = true };
        readonly Label context = new() { FontSize = 13, MaxLines = 2, LineBreakMode = LineBreakMode.TailTruncation, InputTransparent = true };

        public AnnotationRow(Action<BookAnnotation> activate, Action<BookAnnotation> edit, Action<BookAnnotation> remove)
        {
            ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto)); ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            Padding = new Thickness(12, 10); ColumnSpacing = 4;
            var labels = new VerticalStackLayout { InputTransparent = true, Children = { title, context } };
            // An empty Style replaces any implicit Button style, so the transparent look is not
            // overridden.
            Button open = new()
            {
                Style = new Style(typeof(Button)),
                Text = string.Empty,
                BackgroundColor = Colors.Transparent,
                BorderWidth = 0,
                MinimumHeightRequest = 48
            };
            var change = Ui.Icon("pencil", UiText.Edit, () => { if (BindingContext is BookAnnotation value) edit(value); });
            var delete = Ui.Icon("trash", UiText.Delete, () => { if (BindingContext is BookAnnotation value) remove(value); });
            // Labels and open share column 0; open sits on top and takes the taps, since the
            // labels are input-transparent.
            Add(labels); Add(open); this.Add(change, 1, 0); this.Add(delete, 2, 0);
            // Hidden from assistive technology because open's description already reads out the
            // same text.
            AutomationProperties.SetIsInAccessibleTree(labels, false);
            AutomationProperties.SetIsInAccessibleTree(title, false);
            AutomationProperties.SetIsInAccessibleTree(context, false);
            // Button.Clicked is the authoritative activation path. The separate
            // tap recognizer also calls the same handler only for double-tap.
            open.Clicked += (_, _) => HandleInput("click");
            var doubleTap = new TapGestureRecognizer { NumberOfTapsRequired = 2 };
            doubleTap.Tapped += (_, _) => HandleInput("double-tap");
            open.GestureRecognizers.Add(doubleTap);
            void HandleInput(string gesture)
            {
                var bound = BindingContext as BookAnnotation;
                PlaybackLog.WriteDeferred("book.annotations.row.input", 0L,
                    bound?.Anchor?.Paragraph ?? -1, null, $"gesture={gesture};bound={bound is not null}");
                if (bound is not null) activate(bound);
            }
            // Rows are reused. A context that is not an annotation returns early and leaves the
            // previous text in place.
            BindingContextChanged += (_, _) =>
            {
                if (BindingContext is not BookAnnotation value) return;
                var prefix = value.Kind == BookAnnotationKind.Bookmark ? UiText.Bookmark : UiText.Note;
                title.Text = value.Text;
                // Paragraph numbers are zero-based, so paragraph 0 is shown as location 1.
                context.Text = prefix + (value.Anchor is { } a
                    ? " · " + UiText.Format(UiText.AnnotationLocation, a.Paragraph + 1) : string.Empty);
                SemanticProperties.SetDescription(open, $"{context.Text}. {value.Text}");
                SemanticProperties.SetHint(open, value.Anchor is null ? UiText.Edit : UiText.SearchBookGoToResult);
                SemanticProperties.SetDescription(change, $"{UiText.Edit}. {prefix}. {value.Text}");
                SemanticProperties.SetDescription(delete, $"{UiText.Delete}. {prefix}. {value.Text}");
            };
        }
    }
}
