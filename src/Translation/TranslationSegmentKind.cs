/*
 * Lists the categories a translation segment can have, from plain text to commands.
 */
namespace RalneLix.Translation;

public enum TranslationSegmentKind
{
    Text,
    ProtectedSymbol,
    Hashtag,
    Mention,
    Username,
    SlashCommand
}
