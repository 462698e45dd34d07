/*
 * Serves localized UI strings from one embedded resource table, with small helpers that format or
 * adjust text before it is shown. Every named string property calls Get with its own name as the
 * key, so each access does a fresh lookup in the current UI culture and reflects culture changes
 * with no caching. Format and WithSentence build composite messages. WithSentence reads the
 * SentencePosition pattern through the same lookup path, so that resource entry must exist for it
 * to succeed. AuthorName maps blank or placeholder author values to the localized UnknownAuthor
 * text. The only shared state is the static ResourceManager, which is created once when the type
 * is first used.
 */
using System.Resources;

namespace LanriRix.Maui;

/// <summary>
/// Static and holds no mutable state of its own, so any thread can call it. What a caller gets
/// depends only on the resource table and the culture in effect at the time of the call.
/// </summary>
public static class UiText
{
    /// <summary>
    /// The base name must match the manifest name of the embedded resource table in this assembly.
    /// If the table is renamed or moved, every lookup fails at runtime, not at build time.
    /// ResourceManager loads and caches one resource set per culture, falling back from a specific
    /// culture to its parent and then to the neutral resources.
    /// </summary>
    private static readonly ResourceManager Resources = new(
        "LanriRix.Maui.Resources.Localization.AppStrings",
        typeof(UiText).Assembly);

    /// <summary>
    /// When no culture is passed, the current UI culture is used, so a language switch affects the
    /// next call. GetString returns null when the key exists in no culture along the fallback
    /// chain. That null is turned into a MissingManifestResourceException that names the key, so a
    /// missing entry fails loudly instead of showing an empty label. Keys are case-sensitive
    /// because the manager is created with default settings.
    /// </summary>
    public static string Get(string key, System.Globalization.CultureInfo? culture = null) =>
        Resources.GetString(key, culture ?? System.Globalization.CultureInfo.CurrentUICulture)
        ?? throw new MissingManifestResourceException($"Missing UI resource: {key}");

    /// <summary>
    /// Formats with CurrentCulture, the formatting culture, not CurrentUICulture, so number and
    /// date formatting can differ from the language of the pattern text. string.Format throws
    /// FormatException when the pattern refers to a placeholder index that has no matching value.
    /// </summary>
    public static string Format(string format, params object[] values) =>
        string.Format(System.Globalization.CultureInfo.CurrentCulture, format, values);

    /// <summary>
    /// Returns the description unchanged when the index is null or negative. Otherwise it appends a
    /// period, a space, and the SentencePosition pattern filled with a one-based number. For
    /// example, sentenceIndex 0 with description "Paragraph 3" gives "Paragraph 3. " followed by
    /// SentencePosition formatted with 1. The sentence pattern is looked up before formatting, so a
    /// missing SentencePosition entry throws even though the description is valid.
    /// </summary>
    public static string WithSentence(string description, int? sentenceIndex) =>
        sentenceIndex is null or < 0
            ? description
            : description + ". " + Format(SentencePosition, sentenceIndex.Value + 1);

    /// <summary>
    /// Each property passes its own name through nameof, so the property name is the resource key.
    /// Renaming a property without also renaming the resource entry makes that property throw the
    /// first time it is read. Nothing is cached, so each read reflects the current UI culture.
    /// </summary>
    public static string Bookmarks => Get(nameof(Bookmarks));
    public static string Notes => Get(nameof(Notes));
    public static string NoBookmarks => Get(nameof(NoBookmarks));
    public static string NoNotes => Get(nameof(NoNotes));
    public static string RefreshBookmarks => Get(nameof(RefreshBookmarks));
    public static string RefreshNotes => Get(nameof(RefreshNotes));
    public static string LoadingBookmarks => Get(nameof(LoadingBookmarks));
    public static string LoadingNotes => Get(nameof(LoadingNotes));
    public static string BookAnnotations => Get(nameof(BookAnnotations));
    public static string AddAnnotation => Get(nameof(AddAnnotation));
    public static string RefreshAnnotations => Get(nameof(RefreshAnnotations));
    public static string Bookmark => Get(nameof(Bookmark));
    public static string Note => Get(nameof(Note));
    public static string BookmarkName => Get(nameof(BookmarkName));
    public static string NoteText => Get(nameof(NoteText));
    public static string SaveAnnotation => Get(nameof(SaveAnnotation));
    public static string LoadingAnnotations => Get(nameof(LoadingAnnotations));
    public static string NoAnnotations => Get(nameof(NoAnnotations));
    public static string AnnotationSyncPending => Get(nameof(AnnotationSyncPending));
    public static string ConfirmDeleteAnnotation => Get(nameof(ConfirmDeleteAnnotation));
    public static string AnnotationFailed => Get(nameof(AnnotationFailed));
    public static string AnnotationLocation => Get(nameof(AnnotationLocation));
    public static string AnnotationLocationUnavailable => Get(nameof(AnnotationLocationUnavailable));
    public static string TextSelection => Get(nameof(TextSelection));
    public static string SelectTextHint => Get(nameof(SelectTextHint));
    public static string OK => Get(nameof(OK));
    public static string BetaExpiredTitle => Get(nameof(BetaExpiredTitle));
    public static string BetaExpiredMessage => Get(nameof(BetaExpiredMessage));
    public static string UpdateBeta => Get(nameof(UpdateBeta));
    public static string Cancel => Get(nameof(Cancel));
    public static string Close => Get(nameof(Close));
    public static string Error => Get(nameof(Error));
    public static string Remove => Get(nameof(Remove));
    public static string Keep => Get(nameof(Keep));
    public static string Settings => Get(nameof(Settings));
    public static string AppIcon => Get(nameof(AppIcon));
    public static string IconVariant => Get(nameof(IconVariant));
    public static string IconLocalDescription => Get(nameof(IconLocalDescription));
    public static string IconAutomatic => Get(nameof(IconAutomatic));
    public static string IconChangeFailed => Get(nameof(IconChangeFailed));
    public static string SearchBookGoToResult => Get(nameof(SearchBookGoToResult));
    public static string SearchBook => Get(nameof(SearchBook));
    public static string SearchingBook => Get(nameof(SearchingBook));
    public static string SearchBookTimeout => Get(nameof(SearchBookTimeout));
    public static string SearchBookFailed => Get(nameof(SearchBookFailed));
    public static string SearchBookPosition => Get(nameof(SearchBookPosition));
    public static string SearchBookReadResult => Get(nameof(SearchBookReadResult));
    public static string SearchLibrary => Get(nameof(SearchLibrary));
    public static string SearchLibraryHint => Get(nameof(SearchLibraryHint));
    public static string SearchResults => Get(nameof(SearchResults));
    public static string NewBook => Get(nameof(NewBook));
    public static string Library => Get(nameof(Library));
    public static string Reader => Get(nameof(Reader));
    public static string Voices => Get(nameof(Voices));
    public static string Edit => Get(nameof(Edit));
    public static string Done => Get(nameof(Done));
    public static string Delete => Get(nameof(Delete));
    public static string Selected => Get(nameof(Selected));
    public static string NotSelected => Get(nameof(NotSelected));
    public static string ImportDocument => Get(nameof(ImportDocument));
    public static string UnsupportedDocument => Get(nameof(UnsupportedDocument));
    public static string DocumentTooLarge => Get(nameof(DocumentTooLarge));
    public static string DocumentEncodingUnknown => Get(nameof(DocumentEncodingUnknown));
    public static string DocumentNoText => Get(nameof(DocumentNoText));
    public static string DocumentProtected => Get(nameof(DocumentProtected));
    public static string DocumentInvalid => Get(nameof(DocumentInvalid));
    public static string DocumentVerificationFailed => Get(nameof(DocumentVerificationFailed));
    public static string DocumentMissing => Get(nameof(DocumentMissing));
    public static string ImportEpub => Get(nameof(ImportEpub));
    public static string LoadingLibrary => Get(nameof(LoadingLibrary));
    public static string EmptyLibrary => Get(nameof(EmptyLibrary));
    /// <summary>
    /// Like the other properties, this returns the raw resource text. Whether it contains
    /// placeholders is decided by the resource table, and any values are filled in by the caller,
    /// for example through Format.
    /// </summary>
    public static string BookCount => Get(nameof(BookCount));
    public static string SelectionCount => Get(nameof(SelectionCount));
    public static string DeleteSelected => Get(nameof(DeleteSelected));
    public static string DeleteBooks => Get(nameof(DeleteBooks));
    public static string ConfirmDelete => Get(nameof(ConfirmDelete));
    public static string CloudDeleteWarning => Get(nameof(CloudDeleteWarning));
    public static string DeleteFailed => Get(nameof(DeleteFailed));
    public static string DeletePartial => Get(nameof(DeletePartial));
    public static string LibraryLoadFailed => Get(nameof(LibraryLoadFailed));
    public static string BookUnavailable => Get(nameof(BookUnavailable));
    public static string ImportFailed => Get(nameof(ImportFailed));
    public static string OpenBook => Get(nameof(OpenBook));
    public static string SelectBook => Get(nameof(SelectBook));
    public static string DefaultVoice => Get(nameof(DefaultVoice));
    public static string VoiceAndSpeed => Get(nameof(VoiceAndSpeed));
    public static string RefreshCatalog => Get(nameof(RefreshCatalog));
    public static string CloseVoices => Get(nameof(CloseVoices));
    public static string Speed => Get(nameof(Speed));
    /// <summary>
    /// Returned as stored. Callers that fill values into it must pass at least as many arguments as
    /// the pattern's highest placeholder index plus one, or Format throws.
    /// </summary>
    public static string SpeedValue => Get(nameof(SpeedValue));
    public static string ParagraphPause => Get(nameof(ParagraphPause));
    public static string GeneralPause => Get(nameof(GeneralPause));
    public static string PauseValue => Get(nameof(PauseValue));
    public static string Language => Get(nameof(Language));
    public static string ResetBook => Get(nameof(ResetBook));
    public static string ResetBookHint => Get(nameof(ResetBookHint));
    public static string PreviewFailed => Get(nameof(PreviewFailed));
    public static string VoicesUnavailable => Get(nameof(VoicesUnavailable));
    public static string CatalogUnavailable => Get(nameof(CatalogUnavailable));
    public static string VoiceUnavailable => Get(nameof(VoiceUnavailable));
    public static string DownloadableVoices => Get(nameof(DownloadableVoices));
    public static string PocketEngine => Get(nameof(PocketEngine));
    public static string PiperEngine => Get(nameof(PiperEngine));
    public static string KokoroEngine => Get(nameof(KokoroEngine));
    public static string AiVoices => Get(nameof(AiVoices));
    public static string SystemVoices => Get(nameof(SystemVoices));
    public static string SelectVoice => Get(nameof(SelectVoice));
    public static string NotDownloaded => Get(nameof(NotDownloaded));
    public static string Installed => Get(nameof(Installed));
    public static string IncompleteArchive => Get(nameof(IncompleteArchive));
    public static string PreviewVoice => Get(nameof(PreviewVoice));
    public static string DownloadVoice => Get(nameof(DownloadVoice));
    public static string UpdateVoice => Get(nameof(UpdateVoice));
    public static string RetryVoice => Get(nameof(RetryVoice));
    public static string RemoveVoice => Get(nameof(RemoveVoice));
    public static string RemoveIncomplete => Get(nameof(RemoveIncomplete));
    /// <summary>
    /// Returned as stored. Any progress figures are supplied by the caller when it formats the
    /// text, not by this property.
    /// </summary>
    public static string DownloadProgress => Get(nameof(DownloadProgress));
    public static string PreparingVoice => Get(nameof(PreparingVoice));
    public static string CheckingVoicePerformance => Get(nameof(CheckingVoicePerformance));
    public static string VoiceDeviceTooSlow => Get(nameof(VoiceDeviceTooSlow));
    public static string VoicePerformanceFailed => Get(nameof(VoicePerformanceFailed));
    public static string Synchronization => Get(nameof(Synchronization));
    public static string ICloudSync => Get(nameof(ICloudSync));
    public static string Tab => Get(nameof(Tab));
    public static string SelectedTab => Get(nameof(SelectedTab));
    public static string ICloudDescription => Get(nameof(ICloudDescription));
    public static string ICloudUnavailable => Get(nameof(ICloudUnavailable));
    public static string MergingLibraries => Get(nameof(MergingLibraries));
    public static string CopyingLibrary => Get(nameof(CopyingLibrary));
    public static string LocalCopyComplete => Get(nameof(LocalCopyComplete));
    public static string RemoveCloudQuestion => Get(nameof(RemoveCloudQuestion));
    public static string ICloudActive => Get(nameof(ICloudActive));
    public static string LibraryLocal => Get(nameof(LibraryLocal));
    public static string SyncIncomplete => Get(nameof(SyncIncomplete));
    public static string ICloudStillActive => Get(nameof(ICloudStillActive));
    public static string ICloudDisabledCheck => Get(nameof(ICloudDisabledCheck));
    public static string OperationInterrupted => Get(nameof(OperationInterrupted));
    public static string Read => Get(nameof(Read));
    public static string Pause => Get(nameof(Pause));
    public static string ChapterIndex => Get(nameof(ChapterIndex));
    public static string NoChapterIndex => Get(nameof(NoChapterIndex));
    public static string TextSize => Get(nameof(TextSize));
    public static string SmallerText => Get(nameof(SmallerText));
    public static string LargerText => Get(nameof(LargerText));
    public static string TextSizeValue => Get(nameof(TextSizeValue));
    public static string PreviousParagraph => Get(nameof(PreviousParagraph));
    public static string NextParagraph => Get(nameof(NextParagraph));
    public static string ReadFromHere => Get(nameof(ReadFromHere));
    public static string ReadParagraph => Get(nameof(ReadParagraph));
    public static string ReadingInterrupted => Get(nameof(ReadingInterrupted));
    public static string NoReadableText => Get(nameof(NoReadableText));
    public static string ReadingPosition => Get(nameof(ReadingPosition));
    /// <summary>
    /// WithSentence formats this pattern with a single argument, the one-based sentence number. The
    /// resource text may therefore use only placeholder {0}; a higher index makes every
    /// WithSentence call with a valid index throw FormatException.
    /// </summary>
    public static string SentencePosition => Get(nameof(SentencePosition));
    public static string ReadingProgress => Get(nameof(ReadingProgress));
    public static string ProgressHint => Get(nameof(ProgressHint));
    public static string GoToChapter => Get(nameof(GoToChapter));
    public static string ChooseBook => Get(nameof(ChooseBook));
    public static string BookSelected => Get(nameof(BookSelected));
    public static string BookNotSelected => Get(nameof(BookNotSelected));
    public static string InvalidBookData => Get(nameof(InvalidBookData));
    public static string EpubVerificationFailed => Get(nameof(EpubVerificationFailed));
    public static string BookIdConflict => Get(nameof(BookIdConflict));
    public static string CorruptEpub => Get(nameof(CorruptEpub));
    public static string CloudDeleteIncomplete => Get(nameof(CloudDeleteIncomplete));
    public static string LocalCopyFailed => Get(nameof(LocalCopyFailed));
    public static string CloudChanged => Get(nameof(CloudChanged));
    public static string CloudAccountChanged => Get(nameof(CloudAccountChanged));
    public static string CloudAccountMismatch => Get(nameof(CloudAccountMismatch));
    public static string SignInICloud => Get(nameof(SignInICloud));
    public static string CloudUnavailable => Get(nameof(CloudUnavailable));
    public static string CloudConflict => Get(nameof(CloudConflict));
    public static string BookNoLongerCloud => Get(nameof(BookNoLongerCloud));
    public static string CloudTransitionWait => Get(nameof(CloudTransitionWait));
    public static string EmptyBook => Get(nameof(EmptyBook));
    public static string EpubTooLarge => Get(nameof(EpubTooLarge));
    public static string EpubEncrypted => Get(nameof(EpubEncrypted));
    public static string EpubMissing => Get(nameof(EpubMissing));
    public static string InvalidPath => Get(nameof(InvalidPath));
    public static string VoiceFilesMissing => Get(nameof(VoiceFilesMissing));
    public static string SpeechFailed => Get(nameof(SpeechFailed));
    public static string AudioFailed => Get(nameof(AudioFailed));
    public static string VoiceLanguageUnavailable => Get(nameof(VoiceLanguageUnavailable));
    public static string VoiceArchiveInvalid => Get(nameof(VoiceArchiveInvalid));
    public static string VoiceCatalogInvalid => Get(nameof(VoiceCatalogInvalid));
    /// <summary>
    /// Also the replacement value that AuthorName returns, so this entry must exist for any book
    /// whose author is blank or matches one of the two literal placeholder strings.
    /// </summary>
    public static string UnknownAuthor => Get(nameof(UnknownAuthor));

    /// <summary>
    /// Returns the localized UnknownAuthor text when the author is null, empty, whitespace, or
    /// exactly equal to one of the two literal strings below. Otherwise it returns the author
    /// unchanged and untrimmed. The comparison is ordinal and case-sensitive, so "unknown author"
    /// in lowercase is passed through as is. A stored placeholder string is therefore shown in the
    /// user's current language instead of the language it was saved in.
    /// </summary>
    public static string AuthorName(string? author) =>
        string.IsNullOrWhiteSpace(author) || author == "Autore sconosciuto" || author == "Unknown author"
            ? UnknownAuthor
            : author;
}
