/*
 * Matches an extracted name against a known list by Jaro-Winkler similarity and accepts a best
 * score of 0.85 or more. FindBest cleans the candidate with NameExtractor and scores it against
 * each known name. It returns the title-cased known name if accepted, otherwise the cleaned
 * candidate, and returns the score either way.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SalonCheckin.NameDetection;

/// <summary>
/// Jaro-Winkler matching for spoken/typed names vs a known name list.
/// </summary>
public static class NameMatcher
{
    public const double AcceptThreshold = 0.85;

    public readonly record struct MatchResult(string Name, double Score, bool Accepted);

    public static MatchResult FindBest(string? candidate, IReadOnlyList<string> knownNames)
    {
        var clean = NameExtractor.Extract(candidate);
        if (string.IsNullOrWhiteSpace(clean) || knownNames.Count == 0)
            return new MatchResult(clean, 0, false);

        var best = clean;
        var bestScore = 0.0;

        foreach (var known in knownNames)
        {
            if (string.IsNullOrWhiteSpace(known)) continue;
            var score = JaroWinkler(clean, known.Trim());
            // Strict greater-than keeps the earlier name on a tie.
            if (score > bestScore)
            {
                bestScore = score;
                best = CultureInfo.CurrentCulture.TextInfo.ToTitleCase(known.Trim().ToLowerInvariant());
            }
        }

        var accepted = bestScore >= AcceptThreshold;
        return new MatchResult(accepted ? best : clean, bestScore, accepted);
    }

    public static double JaroWinkler(string s1, string s2)
    {
        if (string.IsNullOrEmpty(s1) && string.IsNullOrEmpty(s2)) return 1.0;
        if (string.IsNullOrEmpty(s1) || string.IsNullOrEmpty(s2)) return 0.0;

        s1 = s1.Trim().ToLowerInvariant();
        s2 = s2.Trim().ToLowerInvariant();
        if (s1 == s2) return 1.0;

        var jaro = Jaro(s1, s2);
        var prefix = 0;
        var max = Math.Min(4, Math.Min(s1.Length, s2.Length));
        while (prefix < max && s1[prefix] == s2[prefix])
            prefix++;

        // Each shared leading character, up to four, closes a tenth of the remaining gap: Jaro 0.9
        // with a prefix of 2 gives 0.9 + 0.2 × 0.1 = 0.92.
        return jaro + prefix * 0.1 * (1 - jaro);
    }

    private static double Jaro(string s1, string s2)
    {
        // Characters match only within this distance; lengths 5 and 6 give 6 / 2 − 1 = 2.
        var window = Math.Max(s1.Length, s2.Length) / 2 - 1;
        if (window < 0) window = 0;

        var match1 = new bool[s1.Length];
        var match2 = new bool[s2.Length];
        var matches = 0;
        var transpositions = 0;

        for (var i = 0; i < s1.Length; i++)
        {
            var from = Math.Max(0, i - window);
            var until = Math.Min(i + window + 1, s2.Length);
            for (var j = from; j < until; j++)
            {
                // Each s2 character can be matched once, and the first free equal one in the
                // window is taken.
                if (match2[j] || s1[i] != s2[j]) continue;
                match1[i] = true;
                match2[j] = true;
                matches++;
                break;
            }
        }

        if (matches == 0) return 0;

        var k = 0;
        // Walks the matched characters of both strings in order; every position where they differ
        // adds one, and the count is later halved.
        for (var i = 0; i < s1.Length; i++)
        {
            if (!match1[i]) continue;
            while (!match2[k]) k++;
            if (s1[i] != s2[k]) transpositions++;
            k++;
        }

        var m = (double)matches;
        // Averages the two match ratios and the transposition-adjusted ratio. For "martha" vs
        // "marhta" there are 6 matches and 2 differing positions, giving (1 + 1 + 5/6) / 3 ≈
        // 0.944.
        return (m / s1.Length + m / s2.Length + (m - transpositions / 2.0) / m) / 3.0;
    }
}
