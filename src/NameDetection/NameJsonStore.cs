using System.IO;
using System.Text.Json;

namespace SalonCheckin.NameDetection;

/// <summary>
/// Stored names drive recognition — add names in Data/names.json.
/// </summary>
public sealed class NameJsonStore
{
    public static NameJsonStore Instance { get; } = new();

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private readonly object _sync = new();
    private readonly string _primaryPath;
    private readonly string _writablePath;
    private List<string> _names = new();
    /// <summary>Files the last Reload could not read; they are not written over.</summary>
    private readonly HashSet<string> _unreadable = new();

    private NameJsonStore()
    {
        var baseDir = AppContext.BaseDirectory;
        _primaryPath = Path.Combine(baseDir, "Data", "names.json");
        var writableDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SalonCheckin");
        Directory.CreateDirectory(writableDir);
        _writablePath = Path.Combine(writableDir, "names.json");
        Reload();
    }

    /// <summary>
    /// The per-user copy takes precedence once it exists.
    /// </summary>
    public string PreferredPath => File.Exists(_writablePath) ? _writablePath : _primaryPath;

    public IReadOnlyList<string> GetNames()
    {
        lock (_sync)
            return _names.ToList();
    }

    /// <summary>
    /// Compares the extracted form, so "my name is John" matches a stored "John".
    /// </summary>
    public bool Contains(string? name)
    {
        var clean = NameExtractor.Extract(name);
        if (string.IsNullOrWhiteSpace(clean)) return false;

        lock (_sync)
            return _names.Any(n => n.Equals(clean, StringComparison.OrdinalIgnoreCase));
    }

    public bool TryAdd(string? name)
    {
        var clean = NameExtractor.Extract(name);
        if (!NameExtractor.IsUsable(clean)) return false;

        lock (_sync)
        {
            if (_names.Any(n => n.Equals(clean, StringComparison.OrdinalIgnoreCase)))
                return false;

            _names.Add(clean);
            // Re-normalizing keeps the list sorted and deduplicated after every add.
            _names = Normalize(_names);
            PersistUnlocked();
            return true;
        }
    }

    public void Reload()
    {
        lock (_sync)
        {
            var merged = new List<string>();
            _unreadable.Clear();
            // Entries from both files are merged; duplicates collapse in Normalize, so neither
            // file overrides the other.
            merged.AddRange(ParseNamesFile(_primaryPath));
            merged.AddRange(ParseNamesFile(_writablePath));

            _names = Normalize(merged);
            // An empty result, including from missing or unreadable files, reseeds the defaults
            // and persists them; a file that could not be read keeps its names.
            if (_names.Count == 0)
            {
                _names = Normalize(SeedDefaults());
                PersistUnlocked();
            }
            else
            {
                // Writing back even when loaded rewrites both files in their normalized form.
                PersistUnlocked();
            }
        }
    }

    /// <summary>
    /// Accepts a bare JSON array or an object with a "names" property; any read or parse error
    /// gives an empty list and marks the file unreadable.
    /// </summary>
    private List<string> ParseNamesFile(string path)
    {
        try
        {
            if (!File.Exists(path)) return new List<string>();
            var text = File.ReadAllText(path).TrimStart();
            if (text.Length == 0) return new List<string>();

            if (text[0] == '[')
                return Clean(JsonSerializer.Deserialize<List<string>>(text, JsonOptions));

            var file = JsonSerializer.Deserialize<NamesFile>(text, JsonOptions);
            return Clean(file?.Names);
        }
        catch
        {
            _unreadable.Add(path);
            return new List<string>();
        }
    }

    private static List<string> Clean(IEnumerable<string>? raw) =>
        (raw ?? Array.Empty<string>())
           .Select(NameExtractor.Extract)
           .Where(NameExtractor.IsUsable)
           .ToList();

    private static List<string> Normalize(IEnumerable<string> raw) =>
        raw.Select(NameExtractor.Extract)
           .Where(NameExtractor.IsUsable)
           .Distinct(StringComparer.OrdinalIgnoreCase)
           .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
           .ToList();

    /// <summary>
    /// Callers must hold _sync. Each target is written on its own, so a failure on one still lets
    /// the other save; a file the last Reload could not read is skipped.
    /// </summary>
    private void PersistUnlocked()
    {
        var json = JsonSerializer.Serialize(_names.ToList(), JsonOptions);

        try
        {
            var writableDir = Path.GetDirectoryName(_writablePath);
            if (!string.IsNullOrEmpty(writableDir))
                Directory.CreateDirectory(writableDir);
            if (!_unreadable.Contains(_writablePath))
                File.WriteAllText(_writablePath, json);
        }
        catch
        {
            // ignore
        }

        try
        {
            var primaryDir = Path.GetDirectoryName(_primaryPath);
            if (!string.IsNullOrEmpty(primaryDir))
                Directory.CreateDirectory(primaryDir);
            if (!_unreadable.Contains(_primaryPath))
                File.WriteAllText(_primaryPath, json);
        }
        catch
        {
            // ignore — primary path may be read-only
        }
    }

    private static List<string> SeedDefaults() =>
        new() { "David", "Mary", "John", "Sarah", "Michael", "Jennifer", "Maria Garcia", "Carlos Rivera", "Sofia Martinez", "Diego Hernandez" };

    private sealed class NamesFile
    {
        public List<string> Names { get; set; } = new();
    }
}
