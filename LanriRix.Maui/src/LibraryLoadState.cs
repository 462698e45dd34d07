/*
 * Keeps library loads from overlapping and chooses the library status line. TryBegin refuses while
 * a load runs and clears an earlier failure. Fail does not end the load, so callers still call
 * Finish.
 */
namespace LanriRix.Maui;

public sealed class LibraryLoadState
{
    public bool IsLoading { get; private set; }
    public bool HasFailed { get; private set; }

    public bool TryBegin()
    {
        if (IsLoading) return false;
        IsLoading = true;
        HasFailed = false;
        return true;
    }

    public void Complete()
    {
        IsLoading = false;
        HasFailed = false;
    }

    public void Fail() => HasFailed = true;

    public void Finish() => IsLoading = false;

    public string Description(int bookCount, bool editing, int selectedCount)
    {
        // Failure outranks loading and editing, so it stays shown until the next TryBegin or
        // Complete.
        if (HasFailed) return UiText.LibraryLoadFailed;
        if (IsLoading) return UiText.LoadingLibrary;
        if (editing) return UiText.Format(UiText.SelectionCount, selectedCount);
        return bookCount == 0 ? UiText.EmptyLibrary : UiText.Format(UiText.BookCount, bookCount);
    }
}
