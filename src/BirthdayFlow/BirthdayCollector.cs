/*
 * Stores guests' birthdays as month and day in a JSON file and turns spoken or typed phrases into
 * a month and day. The file maps "id:<id>" and "phone:<digits>" keys to "M-D" strings, so TryGet
 * can find a guest by either key. The question flow in the other part of the class calls
 * HasBirthday before asking, TryParseMonthDay on spoken answers and Save with the result. TryGet
 * and Save both go through Load, which rereads the whole file on every call.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using SalonCheckin.SalonCheckinApi;

namespace SalonCheckin.BirthdayFlow;

/// <summary>
/// Optional birthday (month and day) for a known guest: asks by voice or on the birthday page and
/// keeps the answers in ClientBirthdays.json, where the desk app's client list (LanClientStore) reads
/// them under the same phone key.
/// </summary>
public sealed partial class BirthdayCollector
{
    public static BirthdayCollector Instance { get; } = new();

    /// <summary>
    /// Month names are in calendar order, so index + 1 is the month number, and MonthOf also
    /// accepts the first three letters of each English name.
    /// </summary>
    private static readonly string[] Months =
        { "january", "february", "march", "april", "may", "june", "july", "august", "september", "october", "november", "december" };
    private static readonly string[] MonthsEs =
        { "enero", "febrero", "marzo", "abril", "mayo", "junio", "julio", "agosto", "septiembre", "octubre", "noviembre", "diciembre" };
    /// <summary>
    /// The index equals the number, so index 0 is an empty placeholder that UnitOf treats as no
    /// match; Ordinals follows the same rule.
    /// </summary>
    private static readonly string[] Units =
    {
        "", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten", "eleven", "twelve", "thirteen",
        "fourteen", "fifteen", "sixteen", "seventeen", "eighteen", "nineteen",
    };
    private static readonly string[] Ordinals =
    {
        "", "first", "second", "third", "fourth", "fifth", "sixth", "seventh", "eighth", "ninth", "tenth", "eleventh", "twelfth",
        "thirteenth", "fourteenth", "fifteenth", "sixteenth", "seventeenth", "eighteenth", "nineteenth",
    };

    /// <summary>
    /// Serialises file access within this process; Save holds it while Load takes it again, which
    /// works because a C# lock is reentrant on the same thread.
    /// </summary>
    private readonly object _fileGate = new();

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SalonCheckin", "ClientBirthdays.json");

    public bool HasBirthday(int customerId, string phone) => TryGet(customerId, phone, out _, out _);

    /// <summary>The stored birthday, found by customer id or by phone.</summary>
    public bool TryGet(int customerId, string phone, out int month, out int day)
    {
        month = day = 0;
        var map = Load();
        string? value = null;
        // The id key is tried first; the phone key is used only when the id is not positive or not
        // stored, and the phone key has at least 7 digits.
        var found = (customerId > 0 && map.TryGetValue(IdKey(customerId), out value))
            || (LanClientStore.PhoneKey(phone) is { Length: >= 7 } digits && map.TryGetValue("phone:" + digits, out value));
        // A stored "3-5" splits into month 3 and day 5; a value without exactly one dash, or with
        // a part that is not a number, counts as not found.
        var parts = found ? value!.Split('-') : [];
        return parts.Length == 2 && int.TryParse(parts[0], out month) && int.TryParse(parts[1], out day);
    }

    /// <summary>Stored under the customer id and the phone ("M-D"); out-of-range dates are ignored.</summary>
    public void Save(int id, string phone, int month, int day)
    {
        if (!IsValidDate(month, day))
        {
            return;
        }

        // The read, change and write all happen under one lock, so two saves in this process
        // cannot drop each other's entry.
        lock (_fileGate)
        {
            var map = Load();
            var value = $"{month}-{day}";
            if (id > 0)
            {
                map[IdKey(id)] = value;
            }

            if (LanClientStore.PhoneKey(phone) is { Length: >= 7 } digits)
            {
                map["phone:" + digits] = value;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(map, new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    /// <summary>"March fifth", "march 5th", "3/5", "5 de marzo" → month and day.</summary>
    public static bool TryParseMonthDay(string text, out int month, out int day)
    {
        month = 0;
        day = 0;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var t = StripAccents(text.ToLowerInvariant());
        // Numbers joined by /, - or . are read month first, so "12/25" gives 12 and 25, while
        // "25/12" fails and does not fall back to the word search below.
        var numeric = Regex.Match(t, @"\b(\d{1,2})\s*[/\-.]\s*(\d{1,2})\b");
        if (numeric.Success)
        {
            month = int.Parse(numeric.Groups[1].Value, CultureInfo.InvariantCulture);
            day = int.Parse(numeric.Groups[2].Value, CultureInfo.InvariantCulture);
            return IsValidDate(month, day);
        }

        // For "5 de marzo" the words are 5, de and marzo; marzo gives month 3 and is removed, and
        // DayOf reads 5 from the words that remain.
        var words = Regex.Split(t, @"[^a-z0-9]+").Where(w => w.Length > 0).ToList();
        var monthAt = words.FindIndex(w => MonthOf(w) > 0);
        if (monthAt < 0)
        {
            return false;
        }

        month = MonthOf(words[monthAt]);
        words.RemoveAt(monthAt);
        day = DayOf(words);
        return IsValidDate(month, day);
    }

    private static int MonthOf(string word)
    {
        for (var i = 0; i < 12; i++)
        {
            // The i == 8 branch adds September spellings that are neither a full name nor the
            // first three letters.
            if (word == Months[i] || word == MonthsEs[i] || (word.Length >= 3 && word == Months[i][..3]) || (i == 8 && word is "sept" or "setiembre"))
            {
                return i + 1;
            }
        }

        return 0;
    }

    /// <summary>The first day number in the words: "5", "5th", "fifth", "twenty first", "primero".</summary>
    private static int DayOf(List<string> words)
    {
        for (var i = 0; i < words.Count; i++)
        {
            var w = words[i];
            var digits = Regex.Match(w, @"^(\d{1,2})(st|nd|rd|th)?$");
            if (digits.Success)
            {
                return int.Parse(digits.Groups[1].Value, CultureInfo.InvariantCulture);
            }

            if (w is "primero")
            {
                return 1;
            }

            // Negative values mark the ordinal tens, which end the number. "twenty first" gives 20
            // plus UnitOf("first") = 1, which is 21; "twenty" followed by a word that is not a
            // unit gives 20.
            var tens = w switch { "twenty" => 20, "thirty" => 30, "twentieth" => -20, "thirtieth" => -30, _ => 0 };
            if (tens < 0)
            {
                return -tens;
            }

            if (tens > 0)
            {
                var next = i + 1 < words.Count ? UnitOf(words[i + 1]) : 0;
                return tens + (next is > 0 and < 10 ? next : 0);
            }

            if (UnitOf(w) is > 0 and var unit)
            {
                return unit;
            }
        }

        return 0;
    }

    private static int UnitOf(string word)
    {
        var i = Array.IndexOf(Units, word);
        // A match in Units wins. Otherwise the word's Ordinals index is used, and a word found in
        // neither gives Math.Max(0, -1) = 0.
        return i > 0 ? i : Math.Max(0, Array.IndexOf(Ordinals, word));
    }

    /// <summary>
    /// Year 2000 is a leap year, so February 29 counts as a valid birthday.
    /// </summary>
    private static bool IsValidDate(int month, int day) =>
        month is >= 1 and <= 12 && day >= 1 && day <= DateTime.DaysInMonth(2000, month);

    private static string IdKey(int id) => "id:" + id.ToString(CultureInfo.InvariantCulture);

    private static string StripAccents(string s) =>
        new(s.Normalize(NormalizationForm.FormD).Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark).ToArray());

    private Dictionary<string, string> Load()
    {
        lock (_fileGate)
        {
            try
            {
                if (File.Exists(FilePath)
                    && JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) is { } map)
                {
                    return map;
                }
            }
            catch (JsonException)
            {
                // A damaged file reads as empty; the next save rewrites it.
            }

            // A missing or unparsable file gives an empty case-insensitive map, which Save then
            // fills and writes out.
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
    }
}
