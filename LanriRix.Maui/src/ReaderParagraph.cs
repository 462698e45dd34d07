/*
 * Holds one paragraph for binding in the reader view: its text, its chapter, paragraph and
 * playback indexes, and whether it is the current paragraph. It builds a FormattedString that
 * underlines one highlighted range of the text. Changing the current state or the highlight raises
 * PropertyChanged so that bound views rebuild their spans.
 */
using System.ComponentModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace LanriRix.Maui;

public sealed class ReaderParagraph : INotifyPropertyChanged
{
    private bool current;
    private int start;
    private int length;

    public ReaderParagraph(string text, int chapterIndex, int paragraphIndex, int playbackIndex)
    {
        Text = text;
        ChapterIndex = chapterIndex;
        ParagraphIndex = paragraphIndex;
        PlaybackIndex = playbackIndex;
        // A value of -1 means no session has been recorded yet, and PresentCurrent replaces it
        // only when given a session of zero or more.
        PresentationSession = -1;
    }

    public string Text { get; }
    public int ChapterIndex { get; }
    public int ParagraphIndex { get; }
    public int PlaybackIndex { get; }
    public long PresentationSession { get; private set; }

    public bool Current
    {
        get => current;
        set => PresentCurrent(value, false);
    }

    public bool PresentCurrent(bool value, bool forceNotification, long presentationSession = -1)
    {
        // Returns false and raises no events when the value is unchanged, unless forceNotification
        // asks for the notifications to be raised again.
        if (current == value && !forceNotification) return false;
        if (presentationSession >= 0)
            PresentationSession = presentationSession;
        current = value;
        // Any change of current state clears the highlight, so an underline from an earlier word
        // never carries over.
        start = length = 0;
        Changed(nameof(Current));
        Changed(nameof(Background));
        Changed(nameof(Formatted));
        if (presentationSession >= 0)
            PlaybackLog.Write("PCM-UI-DIAG.model.current", presentationSession, PlaybackIndex, null,
                $"current={value};notified={forceNotification};chapter={ChapterIndex};paragraph={ParagraphIndex}");
        return true;
    }
    public Color Background => Colors.Transparent;
    public FormattedString Formatted
    {
        get
        {
            FormattedString value = new();
            if (length <= 0)
            {
                value.Spans.Add(new Span { Text = Text });
                return value;
            }
            // For example, with Text "hello world", start 6 and length 5, this gives "hello ",
            // then an underlined "world", then an empty span.
            value.Spans.Add(new Span { Text = Text[..start] });
            value.Spans.Add(new Span { Text = Text.Substring(start, length), TextDecorations = TextDecorations.Underline });
            value.Spans.Add(new Span { Text = Text[(start + length)..] });
            return value;
        }
    }

    public void Highlight(int offset, int count)
    {
        // Clamping keeps Formatted's slicing in range; with a 10-character text, Highlight(8, 5)
        // gives start 8 and length 2, and a negative offset becomes 0.
        start = Math.Clamp(offset, 0, Text.Length);
        // A count of zero or less leaves length at 0, so Formatted returns the whole text as one
        // plain span.
        length = Math.Clamp(count, 0, Text.Length - start);
        Changed(nameof(Formatted));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Changed(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
