/*
 * Reduces the router's verdict to one code: the detected source language for foreign text,
 * otherwise "es".
 */
namespace RalneLix.Translation;

public static class SimpleLanguageDetector
{
    public static string Detect(string text)
    {
        var route = LanguageRouter.Route(text);
        return route.Kind == LanguageRouteKind.ForeignToSpanish ? route.SourceLanguage : "es";
    }
}
