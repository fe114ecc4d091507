/*
 * Defines the possible route kinds and selection intents, plus a record that carries a route kind,
 * source language, two integer scores and a reason.
 */
namespace RalneLix.Translation;

public enum LanguageRouteKind
{
    SpanishToTarget,
    ForeignToSpanish,
    Ambiguous
}

public sealed record LanguageRoute(LanguageRouteKind Kind, string SourceLanguage, int SpanishScore, int ForeignScore, string Reason);

public enum SelectionIntent
{
    SpanishOutgoing,
    ForeignIncoming,
    Ambiguous
}
