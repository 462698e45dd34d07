/*
 * Shows the book library as a searchable list and lets the user import documents, open a book in a
 * reader, change settings, and select and delete books in an edit mode. Every reload goes through
 * LoadAsync, which allows one run at a time through a one-slot semaphore and libraryLoad.TryBegin.
 * It builds a progress summary for each book, stores the result in catalog, and filters it through
 * ApplySearch into visibleCatalog, which is the list's ItemsSource. UpdateEditPresentation
 * recomputes button states and status text, and reapplies UpdateRow to every row view that is
 * still alive. Progress, cloud and cache events are subscribed in OnAppearing and removed in
 * OnDisappearing, and each one triggers a reload on the main thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Storage;
using HtmlAgilityPack;
using Microsoft.Maui.Media;
using Microsoft.Maui.Graphics;
using Leggio.Documents;
namespace LanriRix.Maui;

public sealed class MainPage : ContentPage
{
    readonly CollectionView books = new() { SelectionMode = SelectionMode.None };
    readonly Label status = new();
    readonly LibrarySearchBar search = new LibrarySearchBar { HorizontalOptions = LayoutOptions.Fill, MinimumHeightRequest = 48 };
    /// <summary>
    /// The filtered subset of catalog currently bound to the list. ApplySearch compares new filter
    /// results against it so the list is only rebound when the contents differ.
    /// </summary>
    IReadOnlyList<CatalogBook> visibleCatalog = Array.Empty<CatalogBook>();
    /// <summary>
    /// Optional host callbacks. When openBook is null the page pushes ReaderPage itself and places
    /// the search bar in the Shell title view.
    /// </summary>
    readonly Func<BookContent, Task>? openBook;
    readonly Func<string, Task>? closeBookBeforeDelete;
    readonly Func<bool, Task>? benchmarkReader;
    readonly LibraryLoadState libraryLoad = new();
    readonly LibraryStartupLoad startupLoad = new();
    bool loading => libraryLoad.IsLoading;
    Exception? startupError;
    readonly LibraryRefreshDispatcher cloudRefresh;
    /// <summary>
    /// Admits one LoadAsync at a time. Each path through LoadAsync releases it exactly once: either
    /// the early skip or the finally block.
    /// </summary>
    readonly SemaphoreSlim presentationLoadGate = new SemaphoreSlim(1, 1);
    readonly LibraryEditState editing = new();
    readonly ImageButton edit, delete;
    /// <summary>
    /// Maps a book id to the last row bound to it. The reference is weak, so discarded rows can be
    /// collected; dead entries are skipped in UpdateEditPresentation.
    /// </summary>
    readonly Dictionary<string, WeakReference<LibraryRow>> rowViews = new();
    /// <summary>
    /// Keeps the cloud generation that was current when a book was opened. LoadAsync reuses the
    /// content only while that generation still matches LibraryCloudService.Generation.
    /// </summary>
    readonly Dictionary<string, (long Generation, WeakReference<BookContent> Content)> openedContents = new();
    IReadOnlyList<CatalogBook> catalog = Array.Empty<CatalogBook>();
    ImageButton? importButton, settingsButton;
    /// <summary>
    /// Set before opening settings so OnAppearing can move focus back to that button when the modal
    /// closes.
    /// </summary>
    View? returnFocus;
    /// <summary>
    /// Id of the book that was opened from this page. Once loading ends, UpdateRow focuses that row
    /// and LoadAsync scrolls it into view.
    /// </summary>
    string? returnBook;
    public MainPage(Func<BookContent, Task>? openBook = null, Func<string, Task>? closeBookBeforeDelete = null, Func<bool, Task>? benchmarkReader = null)
    {
        // Refresh requests are dispatched onto the main thread and run LoadCloudAsync.
        cloudRefresh = new LibraryRefreshDispatcher(
            action => MainThread.BeginInvokeOnMainThread(async () => await action()),
            LoadCloudAsync);
        this.openBook = openBook;
        this.benchmarkReader = benchmarkReader;
        this.closeBookBeforeDelete = closeBookBeforeDelete;
        Title = "Leggio Voice Reader";
        search.Placeholder = UiText.SearchLibrary;
        SemanticProperties.SetDescription(search, UiText.SearchLibrary);
        SemanticProperties.SetHint(search, UiText.SearchLibraryHint);
        search.TextChanged += (_, _) =>
        {
            ApplySearch();
            UpdateEditPresentation();
        };
        search.SearchButtonPressed += (_, _) =>
        {
            search.Unfocus();
            Ui.Announce(UiText.Format(UiText.SearchResults, visibleCatalog.Count));
        };
        // A hosted page (openBook supplied) uses NavigationPage's title view; otherwise the Shell
        // title view is used.
        if (openBook is null) Shell.SetTitleView(this, search); else NavigationPage.SetTitleView(this, search);
        delete = Ui.Icon("trash", UiText.Delete, async () => await DeleteSelectedAsync());
        // Each templated row registers itself in rowViews whenever its binding context becomes a
        // book. Because rows are recycled, an older id's entry may still point to a row now
        // showing another book. UpdateEditPresentation reads the row's current binding context, so
        // it still updates the row with the right book.
        books.ItemTemplate = new DataTemplate(() =>
        {
            var row = new LibraryRow();
            // UpdateRow only moves focus once the button has a Handler, so the update is retried
            // when the handler arrives.
            row.Activation.HandlerChanged += (_, _) =>
            {
                if (row.BindingContext is CatalogBook book) UpdateRow(row, book);
            };
            row.BindingContextChanged += (_, _) =>
            {
                if (row.BindingContext is CatalogBook book)
                {
                    rowViews[book.Id] = new(row);
                    UpdateRow(row, book);
                }
            };
            row.Activation.Clicked += async (_, _) =>
            {
                // Clicks are ignored while a load or a deletion is running. In edit mode a click
                // toggles the book's selection instead of opening it.
                if (row.BindingContext is CatalogBook book && !loading && !editing.IsDeleting)
                {
                    if (editing.IsEditing)
                    {
                        editing.Toggle(book.Id);
                        UpdateEditPresentation();
                        Ui.Announce(UiText.Format(UiText.SelectionCount, editing.Selected.Count));
                    }
                    else try
                    {
                        // returnBook is only recorded when this page navigates to the reader
                        // itself.
                        if (openBook is null) returnBook = book.Id;
                        await OpenBookAsync(await LibraryStore.Current.ReadAsync(book));
                    }
                    catch (Exception ex)
                    {
                        PlaybackLog.WriteException("MainPage.caught", ex);
                        await ErrorAlert.DisplayErrorAsync(this, UiText.BookUnavailable, ex.Message, UiText.OK, ex);
                    }
                }
            };
            return row;
        });
        edit = Ui.Icon("pencil", UiText.Edit, () =>
        {
            if (editing.IsEditing) editing.End();
            else editing.Begin();
            UpdateEditPresentation();
        });
        var toolbar = new Grid
        {
            Padding = new(8, 6),
            ColumnSpacing = 8,
            HorizontalOptions = LayoutOptions.Start
        };
        // Four fixed 48-unit columns, one per button. The loop below assigns columns by insertion
        // order: import, settings, edit, delete.
        foreach (var width in new[] { 48.0, 48.0, 48.0, 48.0 }) toolbar.ColumnDefinitions.Add(new(width));
        importButton = Ui.Icon("plus", UiText.ImportDocument, async () => await PickAndImportAsync());
        toolbar.Children.Add(importButton);
        settingsButton = Ui.Icon("gearshape", UiText.Settings, async () =>
        {
            returnFocus = settingsButton;
            await OpenSettingsAsync();
        });
        toolbar.Children.Add(settingsButton);
        toolbar.Children.Add(edit);
        toolbar.Children.Add(delete);
        for (int index = 0; index < toolbar.Children.Count; index++) Grid.SetColumn((BindableObject)toolbar.Children[index], index);
        // Runs after all toolbar buttons exist, so the first enabled and visible states are set
        // before the page is shown.
        UpdateEditPresentation();
        var layout = new Grid
        {
            Padding = 16,
            MaximumWidthRequest = 800,
            HorizontalOptions = LayoutOptions.Fill,

            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto)
            }
        };
        layout.Add(status);
        layout.Add(books, 0, 1);
        layout.Add(toolbar, 0, 2);
        Content = layout;
    }
    /// <summary>
    /// Subscribes to change events first, so updates that arrive during the initial load still
    /// trigger reloads. When cloud sync is enabled, a second load runs without refreshing the
    /// cloud.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        ReaderSettings.ReadingProgressChanged += OnReadingProgressChanged;
        LibraryCloudService.Changed += OnCloudChanged;
        LibraryStore.Current.CacheUpdated += OnCatalogCacheUpdated;
        await startupLoad.AppearAsync(() => LoadAsync());
        if (LibraryCloudService.Enabled) await LoadAsync(refreshCloud: false);
        // A failure recorded during PrepareForStartupAsync is shown once, now that the page is
        // visible, and then cleared.
        if (startupError is { } startupFailure)
        {
            startupError = null;
            await ErrorAlert.DisplayErrorAsync(this, UiText.Error, startupFailure.Message, UiText.OK, startupFailure);
        }
        if (returnFocus is not null)
        {
            Ui.Focus(returnFocus);
            returnFocus = null;
        }
        // Any startup file import runs last, after focus has been restored.
        await WindowsOpenDocument.ImportStartupFileAsync(this);
    }
    protected override void OnDisappearing()
    {
        // Pending cloud refreshes are cancelled before the handlers are detached.
        cloudRefresh.Cancel();
        ReaderSettings.ReadingProgressChanged -= OnReadingProgressChanged;
        LibraryCloudService.Changed -= OnCloudChanged;
        LibraryStore.Current.CacheUpdated -= OnCatalogCacheUpdated;
        base.OnDisappearing();
    }
    void OnCloudChanged()
    {
        // Change notifications that arrive while the cloud service reports a transition are
        // ignored.
        if (!LibraryCloudService.Transitioning) cloudRefresh.Request();
    }
    /// <summary>
    /// Cache updates are marshalled onto the main thread and reload without asking the store to
    /// refresh the cloud.
    /// </summary>
    void OnCatalogCacheUpdated() =>
        MainThread.BeginInvokeOnMainThread(async () => await LoadAsync(refreshCloud: false));
    /// <summary>
    /// The dispatcher's CanPresent is checked before the load starts, again after the summaries are
    /// built, and on failure. When it returns false the results are discarded.
    /// </summary>
    Task LoadCloudAsync() => LoadAsync(() => cloudRefresh.CanPresent);
    /// <summary>
    /// Passing the book id lets a cloud-stored book get a fresh summary from its already-opened
    /// content.
    /// </summary>
    void OnReadingProgressChanged(string bookId) =>
        MainThread.BeginInvokeOnMainThread(async () => await LoadAsync(refreshCloud: false, localProgressBook: bookId));
    internal Task PrepareForStartupAsync() => startupLoad.PrepareAsync(() => LoadAsync(prepareForStartup: true));
    async Task LoadAsync(Func<bool>? canPresent = null, bool prepareForStartup = false, bool refreshCloud = true, string? localProgressBook = null)
    {
        // The diagnostics label tells plain loads apart from cloud-refresh loads.
        using var diagnostics = new LibraryLoadDiagnostics(canPresent is null ? "presentation" : "presentation.cloud-refresh");
        await diagnostics.MeasureAsync("presentation.gate.wait", () => presentationLoadGate.WaitAsync());
        // Skips when presentation is refused or libraryLoad reports a load already running. The
        // gate is released here because the finally block is never reached on this path.
        if (canPresent?.Invoke() == false || !libraryLoad.TryBegin())
        {
            diagnostics.Skip();
            presentationLoadGate.Release();
            return;
        }
        // Plain loads refresh the controls immediately, so the buttons reflect the loading state
        // while the store is read.
        if (canPresent is null) UpdateEditPresentation();
        try
        {
            var store = await diagnostics.MeasureAsync("store.load", () => LibraryStore.Current.LoadForPresentationAsync(refreshCloud));
            var display = new List<CatalogBook>(store.Count);
            await diagnostics.MeasureAsync("presentation.progress-summaries", async () =>
            {
                ReadingTimeEstimator progressEstimator = new(new PreferencesReadingTimeProfileStore());
                foreach (CatalogBook entry in store)
                {
                    BookContent content;
                    // Entries marked "icloud" are not read from the store. They get a new summary
                    // only when the book is the one whose progress just changed and its opened
                    // content is still alive from the current cloud generation. Otherwise the
                    // entry is added unchanged.
                    if (entry.JsonResource == "icloud")
                    {
                        if (entry.Id == localProgressBook
                            && openedContents.TryGetValue(entry.Id, out var opened)
                            && opened.Generation == LibraryCloudService.Generation
                            && opened.Content.TryGetTarget(out var openContent))
                        {
                            content = openContent;
                        }
                        else
                        {
                            display.Add(entry);
                            continue;
                        }
                    }
                    else
                    {
                        content = await LibraryStore.Current.ReadContentAsync(entry);
                    }
                    var progressLanguage = ReaderSettings.Language(content);
                    var progressVoice = ReaderSettings.Voice(content.Id, progressLanguage);
                    ReadingTimeProfileKey timingProfile = ReadingTimeProfileKey.Create(
                        ReaderPlaybackFactory.EngineId(progressVoice),
                        progressVoice,
                        ReaderSettings.VoiceRate(progressVoice, content.Id, progressLanguage));
                    // Saved position per book id. It defaults to 0 when none is stored.
                    int position = Preferences.Get("reading-progress." + content.Id, 0);
                    LibraryReadingProgressSummary summary = LibraryReadingProgress.Create(
                        content,
                        position,
                        timingProfile,
                        progressEstimator,
                        ReaderSettings.ParagraphPause(progressVoice),
                        position > 0 || ReaderSettings.ReadingSentence(content.Id, position).HasValue);
                    // A copy of the entry carries the summary text; the store's entry is not
                    // modified.
                    display.Add(entry with { ProgressSummary = summary.Text });
                }
            });
            // The load may have taken a while, so presentation is checked again before the results
            // are committed.
            if (canPresent?.Invoke() == false)
            {
                diagnostics.Skip();
                return;
            }
            catalog = display;
            // Selection is pruned to ids that still exist before the search filter is reapplied.
            editing.Reconcile(display.Select(book => book.Id));
            ApplySearch();
            // After returning from the reader, the book it showed is scrolled into view if the
            // current search still shows it.
            if (returnBook is { } previousBook
                && visibleCatalog.FirstOrDefault(book => book.Id == previousBook) is { } restoredBook)
                books.ScrollTo(restoredBook, position: ScrollToPosition.MakeVisible, animate: true);
            libraryLoad.Complete();
            diagnostics.Complete(display.Count);
        }
        catch (Exception ex)
        {
            PlaybackLog.WriteException("MainPage.caught", ex);
            diagnostics.Fail(ex);
            if (canPresent?.Invoke() == false)
            {
                diagnostics.Skip();
                return;
            }
            // With cloud sync enabled, a failed load empties the list and the selection. A
            // local-only failure keeps the previous catalog.
            if (LibraryCloudService.Enabled)
            {
                books.ItemsSource = null;
                catalog = Array.Empty<CatalogBook>();
                visibleCatalog = Array.Empty<CatalogBook>();
                editing.Reconcile(Array.Empty<string>());
            }
            libraryLoad.Fail();
            UpdateEditPresentation();
            diagnostics.Dispose();
            // During startup preparation the error is kept for OnAppearing, because the page may
            // not be visible yet to show an alert.
            if (prepareForStartup) startupError = ex;
            else await ErrorAlert.DisplayErrorAsync(this, UiText.Error, ex.Message, UiText.OK, ex);
        }
        finally
        {
            libraryLoad.Finish();
            // The finally block refreshes the controls unless canPresent returns false. A null
            // canPresent counts as allowed.
            if (canPresent?.Invoke() ?? true) UpdateEditPresentation();
            presentationLoadGate.Release();
        }
    }
    void ApplySearch()
    {
        // CatalogBook supports `with`, so SequenceEqual compares by value. For example, a changed
        // ProgressSummary counts as a change and rebinds the list, while an identical result
        // leaves ItemsSource untouched.
        var filtered = LibrarySearch.Filter(catalog, search.Text);
        var changed = !visibleCatalog.SequenceEqual(filtered);
        visibleCatalog = filtered;
        // Books hidden by the search are removed from the selection.
        editing.Reconcile(visibleCatalog.Select(book => book.Id));
        if (changed) books.ItemsSource = visibleCatalog;
    }
    void UpdateRow(LibraryRow row, CatalogBook entry)
    {
        // The accessible name joins the non-blank title, author and progress text with newlines.
        // With no progress summary, it has two lines.
        var name = string.Join("\n", new[] { entry.Title, UiText.AuthorName(entry.Author), entry.ProgressSummary }.Where(s => !string.IsNullOrWhiteSpace(s)));
        Button button = row.Activation;
        SemanticProperties.SetDescription(button, editing.IsEditing ? $"{name}. {(editing.Contains(entry.Id) ? UiText.BookSelected : UiText.BookNotSelected)}" : name);
        SemanticProperties.SetHint(button, editing.IsEditing ? UiText.SelectBook : UiText.OpenBook);
        Ui.SetSelected(button, editing.IsEditing && editing.Contains(entry.Id));
        button.IsEnabled = !loading && !editing.IsDeleting;
        row.Present(
            entry.Title,
            UiText.AuthorName(entry.Author),
            entry.ProgressSummary,
            editing.IsEditing,
            editing.Contains(entry.Id));
        // Focus returns to the opened book's row only once loading is over and the button has a
        // Handler. returnBook is cleared so this happens once.
        if (!loading && returnBook == entry.Id && button.Handler is not null)
        {
            returnBook = null;
            Ui.Focus(button);
        }
    }
    void UpdateEditPresentation()
    {
        edit.Source = Ui.Symbol(editing.IsEditing ? "checkmark" : "pencil");
        var text = editing.IsEditing ? UiText.Done : UiText.Edit;
        SemanticProperties.SetDescription(edit, text);
        ToolTipProperties.SetText(edit, text);
        // After a failed load, edit and delete stay disabled while import and settings stay
        // available.
        edit.IsEnabled = !loading && !libraryLoad.HasFailed && !editing.IsDeleting;
        if (importButton is not null) importButton.IsEnabled = !loading && !editing.IsDeleting;
        if (settingsButton is not null) settingsButton.IsEnabled = !loading && !editing.IsDeleting;
        delete.IsVisible = editing.IsEditing;
        delete.IsEnabled = !loading && !libraryLoad.HasFailed && editing.CanDelete;
        SemanticProperties.SetDescription(delete, UiText.Format(UiText.DeleteSelected, editing.Selected.Count));
        search.IsEnabled = !editing.IsDeleting;
        // The search-result count is shown only when idle, loaded, not editing and with search
        // text. Otherwise libraryLoad describes the state from the catalog size and selection
        // count.
        status.Text = !loading
            && !libraryLoad.HasFailed
            && !editing.IsEditing
            && !string.IsNullOrWhiteSpace(search.Text)
                ? UiText.Format(UiText.SearchResults, visibleCatalog.Count)
                : libraryLoad.Description(catalog.Count, editing.IsEditing, editing.Selected.Count);
        // Runs over a snapshot of the tracked rows. Collected rows and rows without a book binding
        // are skipped.
        foreach (var view in rowViews.Values.ToArray())
            if (view.TryGetTarget(out var row) && row.BindingContext is CatalogBook book) UpdateRow(row, book);
    }
    async Task DeleteSelectedAsync()
    {
        if (!editing.CanDelete || loading) return;
        // Selected books are taken from the full catalog, in catalog order.
        var selected = catalog.Where(b => editing.Contains(b.Id)).ToArray();
        var message = UiText.Format(UiText.ConfirmDelete, string.Join("\n", selected.Select(b => b.Title)));
        // The cloud warning is added only if at least one selected book is not bundled.
        if (LibraryCloudService.Enabled
            && selected.Any(book => !LibraryStore.IsBundledBook(book.Id)))
            message = $"{message}\n{UiText.CloudDeleteWarning}";
        // On cancel, focus goes back to the delete button.
        if (!await DisplayAlertAsync(UiText.DeleteBooks, message, UiText.Delete, UiText.Cancel)) { Ui.Focus(delete); return; }
        // The deletion task is started first and awaited only after UpdateEditPresentation, so the
        // controls reflect the deletion state editing reports once it has begun.
        var deletion = editing.DeleteAsync(
            async id =>
            {
                try
                {
                    // Single requires exactly one selected book with this id, which holds because
                    // the ids come from the same selection.
                    await LibraryStore.Current.RemoveAsync(selected.Single(b => b.Id == id));
                }
                catch (Exception exception)
                {
                    PlaybackLog.WriteException("MainPage.caught", exception);
                    PlaybackLog.Write(
                        "library.batch.delete.failed",
                        errorCategory: exception.GetType().Name,
                        detail: "bookId=" + id);
                    // Rethrown after logging, so the failure reaches editing.DeleteAsync instead
                    // of being swallowed here.
                    throw;
                }
            },
            CloseBookBeforeDeleteAsync);
        UpdateEditPresentation();
        var result = await deletion;
        // The library reloads with a cloud refresh whether or not some deletions failed.
        await LoadAsync(refreshCloud: true);
        // A partial failure reports both counts and lists the titles of the books that could not
        // be deleted.
        if (result.Failed.Count > 0) await ErrorAlert.DisplayErrorAsync(this, UiText.DeleteFailed, UiText.Format(UiText.DeletePartial, result.Deleted.Count, result.Failed.Count) + "\n" + string.Join("\n", selected.Where(b => result.Failed.Contains(b.Id)).Select(b => b.Title)), UiText.OK);
        Ui.Focus(edit);
    }
    /// <summary>
    /// Calls the host callback first, then closes and removes every ReaderPage on the stack showing
    /// this book. The stack is copied with ToArray because RemovePage changes it.
    /// </summary>
    async Task CloseBookBeforeDeleteAsync(string id)
    {
        if (closeBookBeforeDelete is not null) await closeBookBeforeDelete(id);
        foreach (var reader in Navigation.NavigationStack.OfType<ReaderPage>().Where(reader => reader.BookId == id).ToArray())
        {
            await reader.CloseBeforeDeletionAsync();
            Navigation.RemovePage(reader);
        }
    }
    /// <summary>
    /// Imports the stream, reloads the library, then opens the new book. Any failure in these steps
    /// is logged and shown as an import error.
    /// </summary>
    public async Task ImportAsync(Stream input, string filename)
    {
        PlaybackLog.Write("document.import.request", detail: "source=picker-or-share;extension=" + Path.GetExtension(filename).ToLowerInvariant());
        try
        {
            var book = await LibraryStore.Current.ImportAsync(input, filename);
            PlaybackLog.Write("document.import.complete", detail: $"bookId={book.Id};chapters={book.Chapters.Count}");
            await LoadAsync();
            await OpenBookAsync(book);
        }
        catch (Exception error)
        {
            PlaybackLog.WriteException("MainPage.caught", error);
            PlaybackLog.Write("document.import.failed", errorCategory: error.GetType().Name, detail: error.Message);
            await ErrorAlert.DisplayErrorAsync(this, UiText.ImportFailed, error.Message, UiText.OK, error);
        }
    }
    public async Task PickAndImportAsync()
    {
        PlaybackLog.Write("document.picker.request");
        try
        {
            // Each platform filters the picker by its own kind of type identifier: Apple content
            // types, MIME types, or file extensions.
            var file = await FilePicker.PickAsync(new PickOptions
        {
            PickerTitle = UiText.ImportDocument,
            FileTypes = new(new Dictionary<DevicePlatform, IEnumerable<string>>
            {
                [DevicePlatform.iOS] = SupportedDocumentTypes.AppleContentTypes,
                [DevicePlatform.MacCatalyst] = SupportedDocumentTypes.AppleContentTypes,
                [DevicePlatform.Android] = SupportedDocumentTypes.MimeTypes,
                [DevicePlatform.WinUI] = SupportedDocumentTypes.Extensions
            })
        });
            if (file is null)
            {
                PlaybackLog.Write("document.picker.cancelled");
                return;
            }
            PlaybackLog.Write("document.picker.selected", detail: "extension=" + Path.GetExtension(file.FileName).ToLowerInvariant());
            // The picked file's stream stays open until ImportAsync completes and is disposed
            // afterwards.
            await using var input = await file.OpenReadAsync();
            await ImportAsync(input, file.FileName);
        }
        catch (Exception error)
        {
            PlaybackLog.WriteException("MainPage.caught", error);
            PlaybackLog.Write("document.picker.failed", errorCategory: error.GetType().Name, detail: error.Message);
            await ErrorAlert.DisplayErrorAsync(this, UiText.ImportFailed, error.Message, UiText.OK, error);
        }
    }
    async Task OpenSettingsAsync()
    {
        await Navigation.PushModalAsync(new AppSettingsPage(benchmarkReader));
    }
    async Task OpenBookAsync(BookContent book)
    {
        // Records the book with the current cloud generation so later progress reloads can reuse
        // this content.
        openedContents[book.Id] = (LibraryCloudService.Generation, new WeakReference<BookContent>(book));
        if (openBook is not null)
        {
            await openBook(book);
            return;
        }
        // Without a host callback, open readers are closed and popped without animation, so only
        // one ReaderPage sits above the library.
        var readers = Navigation.NavigationStack.OfType<ReaderPage>().ToArray();
        foreach (var reader in readers) reader.CloseReader();
        if (readers.Length > 0) await Navigation.PopToRootAsync(false);
        await Navigation.PushAsync(new ReaderPage(book));
    }
}
