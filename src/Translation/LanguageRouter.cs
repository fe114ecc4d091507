/*
 * Sorts a chat message into Spanish text to send out, foreign text to translate into Spanish, or
 * ambiguous, and returns a LanguageRoute with the kind, a source language code, the Spanish score,
 * the best foreign score and a reason tag. Route normalizes the text and then tries fixed signals
 * in order (English contractions, Spanish marks, German letters, Portuguese tilde vowels), and the
 * first one that matches decides the result. Otherwise it splits the text into lowercase words and
 * adds three scores for each language: exact hits in Strong (4 each), hits in Weak (1 each), and 2
 * for each word that is one edit away from a Strong word of a single language.
 */
using System.Text.RegularExpressions;

namespace RalneLix.Translation;

public static class LanguageRouter
{
    /// <summary>
    /// Words that point clearly to one language. Each occurrence adds 4, and words of four or more
    /// letters also serve as targets for the one-edit fuzzy match. A word in both tables counts in
    /// both: "good" scores 4 + 1 = 5 for "en". The repeated "private" does no harm, because
    /// HashSet.Add ignores a duplicate.
    /// </summary>
    private static readonly Dictionary<string, HashSet<string>> Strong = new(StringComparer.OrdinalIgnoreCase)
    {
        ["es"] = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "hola", "gracias", "bienvenido", "bienvenida", "ven", "aqui", "aquí", "conmigo", "espera", "regreso", "quiero", "quieres", "encantas", "encanta", "gustas", "rapido", "rápido", "despacio", "papi", "mami", "sala", "privado", "fichas", "propina", "chorros", "corrida", "mamada", "leche", "ojos", "increibles", "increíbles", "esta", "esa", "esto", "eres", "estoy", "estás", "estas", "tienes", "tengo", "hacer", "hago", "puedes", "puedo", "dame", "dime", "mira", "mueve", "rico", "rica", "delicia", "amor", "cariño", "guapo", "guapa", "tranquilo", "tranquila", "siempre", "estaré", "estare", "tengas", "buen", "día", "dia", "trabajo", "mando", "muchos", "besos", "sábado", "sabado", "frotar", "frota", "frotalo", "frótalo"
        },
        ["en"] = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "hello", "hi", "hey", "thanks", "thank", "please", "yes", "yeah", "yep", "love", "gorgeous", "beautiful", "welcome", "room", "private", "tokens", "tip", "daddy", "baby", "babe", "wanna", "gonna", "come", "closer", "look", "amazing", "feet", "pussy", "girl", "girls", "friend", "best", "fuck", "fucking", "cock", "dick", "cum", "boobs", "tits", "ass", "horny", "show", "touch", "kiss", "smile", "pretty", "sexy", "hot", "nice", "good", "great", "awesome", "perfect", "inside", "outside", "hard", "faster", "slower", "stay", "leave", "watch", "play", "toy", "never", "see", "darling", "cute", "little", "nipples", "click", "button", "under", "camera", "everything", "change", "private", "recording", "posting", "porn", "gif", "gifs", "jerk", "sit", "sits", "next", "body", "face", "those", "some", "literally", "woman", "women", "tool", "hotness", "crazy", "sorry", "think", "menu", "sent", "rate", "rating", "loud", "top", "titty", "titfuck", "that's", "thats", "don't", "dont", "absolute", "absolutely", "stunning", "really", "very", "want", "need", "maybe", "sure", "seems", "looks", "looking", "tonight", "tomorrow", "later", "again", "still", "already", "ready", "tell", "say", "said", "send", "sending", "work", "working", "minutes", "minute", "token", "gifs", "stretch", "panties", "panty", "give", "bit", "heaven", "slow", "move", "cam", "side", "ways", "sideways", "head", "stick", "tongue", "out", "incredible", "wow", "nasty", "squirt", "squirting"
        },
        ["fr"] = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "bonjour", "salut", "merci", "oui", "non", "tres", "très", "veux", "voulez", "amour", "maintenant", "viens", "regarde", "belle", "beau" },
        ["de"] = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "hallo", "danke", "bitte", "ja", "nein", "liebe", "sehr", "heute", "komm", "schön", "schoen", "wunderschön", "wunderschoen" },
        ["pt"] = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "ola", "olá", "oi", "obrigado", "obrigada", "voce", "você", "voces", "vocês", "quero", "muito", "vem", "linda", "lindo", "gostosa", "gostoso" },
        ["it"] = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "ciao", "grazie", "buongiorno", "buonasera", "voglio", "molto", "amore", "vieni", "bella", "bello" }
    };

    /// <summary>
    /// Short function words worth 1 each. Many appear under several languages ("tu", "a", "para"),
    /// so such a word raises each of those languages equally and barely moves the comparison
    /// between them.
    /// </summary>
    private static readonly Dictionary<string, HashSet<string>> Weak = new(StringComparer.OrdinalIgnoreCase)
    {
        ["es"] = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "el", "la", "los", "las", "de", "del", "que", "para", "por", "con", "sin", "me", "te", "mi", "tu", "un", "una", "más", "mas", "muy", "como", "cómo", "donde", "dónde", "qué", "que", "si", "sí", "no", "hoy", "noche", "a", "en", "y", "o", "pero", "porque", "cuando", "cuándo", "eso", "esa", "ese"
        },
        ["en"] = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "the", "of", "to", "and", "for", "with", "you", "your", "are", "is", "am", "do", "doing", "what", "how", "where", "when", "why", "can", "could", "would", "good", "very", "more", "tonight", "today", "in", "on", "at", "a", "an", "this", "that", "it", "i", "im", "i'm", "my", "me", "we", "us", "her", "his", "she", "he", "they", "them", "from", "here", "there", "be", "so"
        },
        ["fr"] = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "le", "les", "une", "des", "du", "et", "pour", "avec", "vous", "est", "comment", "ou", "où", "quand", "bien", "je", "tu", "il", "elle", "nous" },
        ["de"] = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "der", "die", "das", "ein", "eine", "und", "für", "fur", "mit", "ist", "bist", "was", "wie", "wo", "wann", "gut", "ich", "du", "er", "sie", "wir" },
        ["pt"] = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "os", "as", "uma", "do", "da", "para", "por", "com", "sem", "estou", "onde", "quando", "bem", "eu", "tu", "ele", "ela", "nos", "nós" },
        ["it"] = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "il", "lo", "gli", "le", "una", "di", "del", "che", "per", "con", "sono", "sei", "dove", "quando", "bene", "io", "tu", "lui", "lei", "noi" }
    };

    /// <summary>
    /// The third and fourth numbers in every returned route are the Spanish and foreign scores. The
    /// fixed-signal shortcuts report a score of 20 on the side they choose.
    /// </summary>
    public static LanguageRoute Route(string text)
    {
        // Null, empty or whitespace input defaults to Ambiguous with "es" and zero scores.
        if (string.IsNullOrWhiteSpace(text)) return new(LanguageRouteKind.Ambiguous, "es", 0, 0, "empty");
        var normalized = Normalize(text);

        // Matches straight or curly apostrophes. For the "n't" forms the apostrophe is optional,
        // so "dont" and "cant" also match. This check runs before the Spanish-mark check, so
        // "¿that's ok?" is still routed as English.
        if (Regex.IsMatch(normalized, @"\b(?:that['’]s|it['’]s|i['’]m|you['’]re|we['’]re|they['’]re|don['’]?t|doesn['’]?t|isn['’]?t|aren['’]?t|can['’]?t|won['’]?t)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            return new(LanguageRouteKind.ForeignToSpanish, "en", 0, 20, "english-contraction");

        if (normalized.IndexOfAny(new[] { '¿', '¡', 'ñ', 'Ñ' }) >= 0)
            return new(LanguageRouteKind.SpanishToTarget, "es", 20, 0, "spanish-char");

        if (normalized.IndexOfAny(new[] { 'ß', 'ä', 'ö', 'ü', 'Ä', 'Ö', 'Ü' }) >= 0)
            return new(LanguageRouteKind.ForeignToSpanish, "de", 0, 20, "german-char");

        if (normalized.IndexOfAny(new[] { 'ã', 'õ', 'Ã', 'Õ' }) >= 0)
            return new(LanguageRouteKind.ForeignToSpanish, "pt", 0, 20, "portuguese-char");

        // Words are runs of letters and apostrophes, so digits, emoji and punctuation split them
        // or are dropped: "hola, baby 123!" gives ["hola", "baby"].
        var words = Regex.Matches(normalized.ToLowerInvariant(), @"[\p{L}']+")
            .Select(m => m.Value)
            .ToArray();
        // Text made only of digits, symbols or emoji ends here.
        if (words.Length == 0) return new(LanguageRouteKind.Ambiguous, "es", 0, 0, "no-words");

        var strong = Score(Strong, words, 4);
        var weak = Score(Weak, words, 1);
        var fuzzyStrong = ApproximateStrongScore(words);
        var scores = Strong.Keys.ToDictionary(lang => lang, lang => strong[lang] + weak[lang] + fuzzyStrong[lang], StringComparer.OrdinalIgnoreCase);
        var spanish = scores["es"];
        // The top non-Spanish language. A tie on score goes to the alphabetically first code, so
        // "de" and "en" at 4 each gives "de".
        var foreign = scores.Where(x => x.Key != "es").OrderByDescending(x => x.Value).ThenBy(x => x.Key).First();
        // True only when the leading foreign language has at least one exact Strong hit. Fuzzy and
        // weak points alone never make it true.
        var strongForeign = strong[foreign.Key] >= 4;

        // A foreign language wins with a strong hit or at least 2 points, and only if it beats
        // Spanish outright. For "you are so beautiful", "beautiful" scores 4 and "you", "are" and
        // "so" add 1 each, giving en 7 against es 0, reason "foreign-strong".
        if ((strongForeign || foreign.Value >= 2) && foreign.Value > spanish)
            return new(LanguageRouteKind.ForeignToSpanish, foreign.Key, spanish, foreign.Value, strongForeign ? "foreign-strong" : "foreign-weak");

        // Spanish needs an exact strong hit and a lead of at least 2. For "hola mi amor", hola +
        // amor = 8 and mi = 1, so es 9 against 0 gives "spanish-strong".
        if (strong["es"] >= 4 && spanish >= foreign.Value + 2)
            return new(LanguageRouteKind.SpanishToTarget, "es", spanish, foreign.Value, "spanish-strong");

        // Everything else is ambiguous. For "que tal" only the weak "que" scores (es 1, foreign
        // 0), so the reason is "spanish-needs-provider-confirmation".
        return new(LanguageRouteKind.Ambiguous, "es", spanish, foreign.Value, spanish > foreign.Value ? "spanish-needs-provider-confirmation" : "ambiguous");
    }

    /// <summary>
    /// Counts occurrences, not distinct words, so "hola hola" scores 8 for "es".
    /// </summary>
    private static Dictionary<string, int> Score(Dictionary<string, HashSet<string>> dictionary, string[] words, int weight)
        => dictionary.ToDictionary(pair => pair.Key, pair => words.Count(pair.Value.Contains) * weight, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Gives 2 points to a language when a word of four or more letters is one edit away from
    /// Strong words of that language only. For example "halo" is one insertion from the German
    /// "hallo" but two edits from "hola" and "hello", so "de" gets 2.
    /// </summary>
    private static Dictionary<string, int> ApproximateStrongScore(string[] words)
    {
        var scores = Strong.Keys.ToDictionary(lang => lang, _ => 0, StringComparer.OrdinalIgnoreCase);
        foreach (var word in words)
        {
            // Exact Strong words are skipped because Score already counted them. Words under four
            // letters are skipped because one edit changes too much of them.
            if (word.Length < 4 || Strong.Values.Any(set => set.Contains(word))) continue;
            string? best = null;
            // Starting at 2 means only matches at distance 0 or 1 can become best. Exact words
            // were skipped above, so in practice the match found is at distance 1.
            var bestDistance = 2;
            var ambiguous = false;
            foreach (var pair in Strong)
            {
                foreach (var candidate in pair.Value)
                {
                    // A length gap above 1 already rules out distance 1, so those candidates are
                    // skipped before the character walk.
                    if (candidate.Length < 4 || Math.Abs(candidate.Length - word.Length) > 1) continue;
                    var distance = EditDistanceAtMostOne(word, candidate);
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        best = pair.Key;
                        // A strictly closer match clears an earlier tie.
                        ambiguous = false;
                    }
                    else if (distance == bestDistance && distance <= 1 && best is not null && !best.Equals(pair.Key, StringComparison.OrdinalIgnoreCase))
                    {
                        ambiguous = true;
                    }
                }
            }
            // An ambiguous word, or one with no near match, adds nothing.
            if (!ambiguous && best is not null && bestDistance <= 1) scores[best] += 2;
        }
        return scores;
    }

    /// <summary>
    /// Returns 0 for equal, 1 for one substitution, insertion or deletion, and 2 for anything
    /// farther. It never computes distances above 2.
    /// </summary>
    private static int EditDistanceAtMostOne(string a, string b)
    {
        a = a.ToLowerInvariant();
        b = b.ToLowerInvariant();
        if (a == b) return 0;
        if (Math.Abs(a.Length - b.Length) > 1) return 2;
        if (a.Length == b.Length)
        {
            var diff = 0;
            // Stops at the second mismatch.
            for (var i = 0; i < a.Length; i++) if (a[i] != b[i] && ++diff > 1) return 2;
            return diff;
        }
        var shorter = a.Length < b.Length ? a : b;
        var longer = a.Length < b.Length ? b : a;
        var i0 = 0;
        var j0 = 0;
        var skipped = false;
        // Walks both strings and lets the longer one skip a single character. A second mismatch
        // after that skip means two edits.
        while (i0 < shorter.Length && j0 < longer.Length)
        {
            if (shorter[i0] == longer[j0]) { i0++; j0++; continue; }
            if (skipped) return 2;
            skipped = true; j0++;
        }
        // An extra character left at the end of the longer string is the single insertion:
        // "gracia" against "gracias" matches to the end of "gracia" and returns 1.
        return 1;
    }

    /// <summary>
    /// NFC merges a base letter and its combining accent into one character, so the
    /// single-character checks for ñ, ü or ã also find decomposed input. No-break, narrow no-break
    /// and figure spaces become plain spaces.
    /// </summary>
    private static string Normalize(string input)
        => input.Normalize(System.Text.NormalizationForm.FormC).Replace('\u00A0', ' ').Replace('\u202F', ' ').Replace('\u2007', ' ').Trim();
}
