namespace LanriRix.Maui;

/// <summary>Modal keyboard state for annotation editing, independent of platform key events.</summary>
internal static class AnnotationKeyboardPolicy
{
    internal static AnnotationKeyboardAction Resolve(bool escape, bool editing, bool busy, bool canSave)
    {
        // While busy, every key is swallowed, so nothing can start a second save or close.
        if (busy) return AnnotationKeyboardAction.Consume;
        if (escape) return editing ? AnnotationKeyboardAction.CancelEdit : AnnotationKeyboardAction.Close;
        if (!editing) return AnnotationKeyboardAction.None;
        // Enter with nothing to save is consumed rather than passed on.
        return canSave ? AnnotationKeyboardAction.Save : AnnotationKeyboardAction.Consume;
    }
}

/// <summary>What a key press does to the annotation editor.</summary>
internal enum AnnotationKeyboardAction
{
    None,
    Consume,
    Save,
    CancelEdit,
    Close,
}
