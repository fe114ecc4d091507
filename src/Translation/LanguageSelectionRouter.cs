namespace RalneLix.Translation;

public enum LanguageRouteKind
{
    /// <summary>
    /// Spanish source text is translated into the chosen target.
    /// </summary>
    SpanishToTarget,
    ForeignToSpanish,
    /// <summary>
    /// Direction could not be decided from the text.
    /// </summary>
    Ambiguous
}

public enum SelectionIntent
{
    SpanishOutgoing,
    ForeignIncoming,
    Ambiguous
}
