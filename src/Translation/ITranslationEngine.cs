/*
 * Declares one asynchronous, cancellable operation that translates text between two given
 * languages and returns a TranslationResult.
 */
using System.Threading;
using System.Threading.Tasks;

namespace RalneLix.Translation;

public interface ITranslationEngine
{
    Task<TranslationResult> TranslateAsync(
        string text,
        string sourceLanguage,
        string targetLanguage,
        CancellationToken cancellationToken = default);
}
