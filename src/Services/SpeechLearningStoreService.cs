using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using SalonCheckin.Models;

namespace SalonCheckin.Services;

/// <summary>
/// Persists learned speech phrases (prefixes such as "me llamo" / "soy", fillers and
/// trailing words) in a per-user JSON file and merges them with the built-in defaults,
/// so new phrasings can be added without a code change.
/// </summary>
public sealed class SpeechLearningStoreService
{
    /// <summary>
    /// Property names in the file depend on this policy. Deserialization is case-sensitive by
    /// default, so changing it would leave existing files' lists unread.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private readonly object _sync = new();
    private readonly string _filePath;
    private SpeechLearningStore _store;
    /// <summary>Set when the existing file could not be read; it is then never written over.</summary>
    private bool _unreadable;

    public SpeechLearningStoreService()
    {
        // Per-user store so each kiosk Windows account learns its own phrases
        var appFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SalonCheckin");
        // Must run before LoadOrCreate so the first write has a folder to go into. It does nothing
        // if the folder already exists.
        Directory.CreateDirectory(appFolder);
        _filePath = Path.Combine(appFolder, "SpeechLearningStore.json");
        _store = LoadOrCreate();
    }

    public string FilePath => _filePath;

    /// <summary>Built-in prefixes merged with learned ones from disk.</summary>
    public IReadOnlyList<string> GetPrefixes()
    {
        // Returns a new list on each call, so callers can keep it after the lock is released.
        lock (_sync) return Merge(SpeechLearningDefaults.Prefixes, _store.Prefixes);
    }

    public IReadOnlyList<string> GetFillers()
    {
        lock (_sync) return Merge(SpeechLearningDefaults.Fillers, _store.Fillers);
    }

    public IReadOnlyList<string> GetTrailing()
    {
        lock (_sync) return Merge(SpeechLearningDefaults.Trailing, _store.Trailing);
    }

    /// <summary>
    /// Records a spoken phrase as a prefix ("me llamo", "soy", …).
    /// Thread-safe; no-ops if it doesn't look like a prefix or is already known.
    /// </summary>
    public bool LearnPrefix(string phrase)
    {
        // Normalizing is pure and static, so it runs outside the lock. The Looks* checks rely on
        // it having lowercased the text and collapsed the spaces.
        phrase = NormalizePhrase(phrase);
        if (!LooksLikePrefix(phrase)) return false;

        lock (_sync)
        {
            if (ContainsIgnoreCase(_store.Prefixes, phrase)) return false;
            if (ContainsIgnoreCase(SpeechLearningDefaults.Prefixes, phrase)) return false;
            _store.Prefixes.Add(phrase);
            // Returns true even when the write fails, because PersistUnlocked swallows errors. The
            // phrase then lives only in memory until the next successful write.
            PersistUnlocked();
            return true;
        }
    }

    public bool LearnFiller(string phrase)
    {
        phrase = NormalizePhrase(phrase);
        if (!LooksLikeFiller(phrase)) return false;

        lock (_sync)
        {
            if (ContainsIgnoreCase(_store.Fillers, phrase)) return false;
            if (ContainsIgnoreCase(SpeechLearningDefaults.Fillers, phrase)) return false;
            _store.Fillers.Add(phrase);
            PersistUnlocked();
            return true;
        }
    }

    public bool LearnTrailing(string phrase)
    {
        phrase = NormalizePhrase(phrase);
        if (!LooksLikeTrailing(phrase)) return false;

        lock (_sync)
        {
            if (ContainsIgnoreCase(_store.Trailing, phrase)) return false;
            if (ContainsIgnoreCase(SpeechLearningDefaults.Trailing, phrase)) return false;
            _store.Trailing.Add(phrase);
            PersistUnlocked();
            return true;
        }
    }

    private SpeechLearningStore LoadOrCreate()
    {
        try
        {
            if (File.Exists(_filePath))
            {
                var json = File.ReadAllText(_filePath);
                var loaded = JsonSerializer.Deserialize<SpeechLearningStore>(json, JsonOptions);
                if (loaded != null)
                {
                    // A JSON literal null gives loaded == null. A file with missing or null lists
                    // is repaired here so the Learn methods never add to null.
                    loaded.Prefixes ??= new List<string>();
                    loaded.Fillers ??= new List<string>();
                    loaded.Trailing ??= new List<string>();
                    return loaded;
                }
            }
        }
        catch
        {
            // Corrupt, partial or locked file — fall through to a fresh store kept in memory only
            _unreadable = true;
        }

        // A fresh file is seeded with copies of the defaults, so the seeds appear in both lists.
        // Merge's Distinct and the Learn checks against both sources keep that harmless.
        var fresh = new SpeechLearningStore
        {
            Prefixes = SpeechLearningDefaults.Prefixes.ToList(),
            Fillers = SpeechLearningDefaults.Fillers.ToList(),
            Trailing = SpeechLearningDefaults.Trailing.ToList()
        };
        try
        {
            if (!_unreadable)
                File.WriteAllText(_filePath, JsonSerializer.Serialize(fresh, JsonOptions));
        }
        catch
        {
            // If we can't write (e.g. read-only profile), keep the fresh object in memory only
        }
        return fresh;
    }

    /// <summary>
    /// Must only be called while holding _sync, since it serializes _store as it stands.
    /// </summary>
    private void PersistUnlocked()
    {
        // Caller already holds _sync; just rewrite the whole document, unless it could not be read
        if (_unreadable) return;
        try
        {
            File.WriteAllText(_filePath, JsonSerializer.Serialize(_store, JsonOptions));
        }
        catch
        {
            // Best-effort persistence
        }
    }

    /// <summary>
    /// Longest-first lets the longer phrase match before any shorter phrase it contains, e.g. "mi
    /// nombre es" (12 chars) is tried before "soy" (3). The sort is stable, so equal lengths keep
    /// seeds ahead of learned entries.
    /// </summary>
    private static List<string> Merge(IEnumerable<string> seeds, IEnumerable<string> learned) =>
        seeds.Concat(learned)
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(NormalizePhrase)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(s => s.Length) // longest-first
            .ToList();

    /// <summary>
    /// Splits only on the space character, so tabs stay inside a word. "  Me   LLAMO " becomes "me
    /// llamo"; null or blank input becomes "".
    /// </summary>
    private static string NormalizePhrase(string? phrase) =>
        string.Join(' ',
            (phrase ?? string.Empty).Trim().ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

    private static bool ContainsIgnoreCase(IEnumerable<string> items, string phrase) =>
        items.Any(i => i.Equals(phrase, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Keep learned prefixes conservative — only accept up to five words that mention
    /// a name or end in a verb that introduces the name.
    /// </summary>
    private static bool LooksLikePrefix(string phrase)
    {
        var parts = phrase.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length is < 1 or > 5) return false;

        var lower = phrase;
        // Matching is ordinal against already-lowercased text. "call me" works because runs of
        // spaces were collapsed to one.
        if (lower.Contains("name", StringComparison.Ordinal) ||
            lower.Contains("nombre", StringComparison.Ordinal) ||
            lower.Contains("llamo", StringComparison.Ordinal) ||
            lower.Contains("llamarme", StringComparison.Ordinal) ||
            lower.Contains("call me", StringComparison.Ordinal))
            return true;

        // Trailing copula / auxiliary verbs right before the name ("soy", "is")
        var last = parts[^1];
        return last is "is" or "es" or "soy" or "am" or "i'm" or "im";
    }

    /// <summary>Keep whole-phrase fillers conservative — short filler words and common two-word hesitations.</summary>
    private static bool LooksLikeFiller(string phrase)
    {
        var parts = phrase.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Blank input normalizes to zero words and is rejected here.
        if (parts.Length is 0 or > 2) return false;

        if (parts.Length == 1)
        {
            // Allow short ack-like words and common hesitations; reject long sentences
            var single = parts[0];
            return single.Length <= 4 ||
                   single is "okay" or "yeah" or "pues" or "bueno" or "este";
        }

        return phrase is "o sea" or "you know" or "i mean";
    }

    /// <summary>
    /// Trailing is only for honorific tails or short closings that follow the stripped name.
    /// </summary>
    private static bool LooksLikeTrailing(string phrase)
    {
        var parts = phrase.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length is 0 or > 2) return false;

        if (parts.Length == 2)
            return phrase == "right now";

        // The StartsWith checks also accept any word that begins with señor or senor, such as
        // "señores".
        return parts[0] is "señor" or "senor" or "ma'am" or "señora" or "senora"
            or "mister" or "señorita" or "senorita" or "speaking" or "miss"
            or "maam" or "here" or "okay" or "yeah" or "ok" or "yes"
            || parts[0].StartsWith("señor", StringComparison.Ordinal)
            || parts[0].StartsWith("senor", StringComparison.Ordinal);
    }
}
