/*
 * Guesses whether an utterance is English or Spanish by counting marker hits in an
 * accent-stripped, lowercased copy, with a bonus for Spanish punctuation and accented letters.
 * Ties and blank input fall back to the caller's previous language, then English, so the answer
 * stays stable between turns. One shared instance is exposed because the detector keeps no
 * per-call state.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace SalonCheckin.SpeechEngine.Language;

/// <summary>Deterministic en/es detection.</summary>
public sealed class LanguageDetector
{
    public static LanguageDetector Instance { get; } = new();

    public const string English = "en";
    public const string Spanish = "es";

    private LanguageDetector()
    {
    }

    private static readonly string[] SpanishMarkers =
    {
        "pedicura", "manicura", "precio", "cuesta", "cuánto", "cuanto", "incluye", "incluyen", "tipos",
        "nombre", "cumpleaños", "cumpleanos", "teléfono", "telefono", "número", "numero", "repetir", "repíte", "repite",
        "editar", "cambiar", "puedes", "puedo", "quiero", "hola", "gracias", "por favor", "porfavor",
        "registro", "cita", "cuántos", "cuantos", "cuál", "cual", "qué", "que incluye", "dime",
        "mi nombre", "mi telefono", "fecha de nacimiento", "claro", "bien", "sí", "si",
        "español", "espanol",
    };

    private static readonly string[] EnglishMarkers =
    {
        "pedicure", "manicure", "price", "how much", "include", "includes", "types", "repeat", "edit",
        "change", "phone", "birthday", "name", "please", "switch", "check in", "check-in",
    };

    public string Detect(string? text, string? previous = null)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            // Blank input keeps the prior language rather than resetting to English.
            return !string.IsNullOrWhiteSpace(previous) ? previous : English;
        }

        var t = Normalize(text);
        // Spanish markers count as whole words, so "si" does not hit inside "size". After
        // Normalize, "cumpleaños" and "teléfono" no longer match; only their unaccented forms do.
        var spanishScore = SpanishMarkers.Count(m => Regex.IsMatch(t, $@"\b{Regex.Escape(m)}\b"));
        // English markers match as plain substrings, so "editar" also scores the English "edit".
        var englishScore = EnglishMarkers.Count(m => t.Contains(m, StringComparison.Ordinal));

        // Checked on the raw text because Normalize strips these characters; the bonus is added
        // once however many appear. E.g. "¿Cuánto cuesta?" scores cuanto and cuesta plus 2, giving
        // 4 to 0 and "es".
        if (text.Contains('¿') || text.Contains('¡') || text.Contains('á') || text.Contains('é') ||
            text.Contains('í') || text.Contains('ó') || text.Contains('ú') || text.Contains('ñ'))
        {
            spanishScore += 2;
        }

        if (spanishScore > englishScore)
        {
            return Spanish;
        }

        if (englishScore > spanishScore)
        {
            return English;
        }

        return !string.IsNullOrWhiteSpace(previous) ? previous : English;
    }

    public bool IsSpanish(string? text, string? previous = null)
        => Detect(text, previous) == Spanish;

    private static string Normalize(string s)
    {
        var sb = new StringBuilder(s.Length);
        // FormD splits accented letters into a base letter plus a combining mark; the marks and
        // all punctuation are then dropped, so "teléfono" becomes "telefono".
        foreach (var ch in s.ToLowerInvariant().Normalize(NormalizationForm.FormD))
        {
            if (char.IsLetterOrDigit(ch) || ch == ' ')
            {
                sb.Append(ch);
            }
        }

        return sb.ToString().Trim();
    }
}
