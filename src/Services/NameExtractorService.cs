/*
 * Pulls a spoken name out of recognised speech. The text is normalised, and the learned prefixes,
 * fillers and trailing words in SpeechLearningStoreService are updated from the utterance and then
 * read again. Fillers, repeats and the lead-in are stripped, and trailing words are dropped from
 * the end. NameDetection.NameExtractor makes the final extraction and usability check. Learning
 * runs before stripping, so a pattern first found in this utterance already applies to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SalonCheckin.Services;

public sealed partial class NameExtractorService
{
    private readonly SpeechLearningStoreService _learning;

    public NameExtractorService(SpeechLearningStoreService learning)
    {
        _learning = learning;
    }

    public string ExtractName(string speechText)
    {
        if (string.IsNullOrWhiteSpace(speechText)) return string.Empty;
        if (NameDetection.NameExtractor.LooksLikeKioskPrompt(speechText))
            return string.Empty;

        var text = speechText.Trim().ToLowerInvariant();
        // Only letters, digits, whitespace, hyphens and apostrophes survive, so "Ana-María,
        // please!" becomes "ana-maría please".
        text = PunctuationRegex().Replace(text, " ");
        text = WhitespaceRegex().Replace(text, " ").Trim();
        if (text.Length == 0) return string.Empty;

        var prefixes = _learning.GetPrefixes();
        var fillers = _learning.GetFillers();
        var trailing = _learning.GetTrailing();

        // The lists are read again after learning, so anything just learned is stripped from this
        // same utterance.
        LearnFromUtterance(text, prefixes, fillers, trailing);

        prefixes = _learning.GetPrefixes();
        fillers = _learning.GetFillers();
        trailing = _learning.GetTrailing();

        // Single words are matched as tokens, and multi-word phrases are replaced longest first,
        // so a longer phrase goes before a shorter one inside it.
        var fillerWords = fillers.Where(f => !f.Contains(' ')).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var fillerPhrases = fillers.Where(f => f.Contains(' ')).OrderByDescending(f => f.Length).ToList();
        var trailingWords = trailing.Where(t => !t.Contains(' ')).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var trailingPhrases = trailing.Where(t => t.Contains(' ')).OrderByDescending(t => t.Length).ToList();

        text = RemoveFillers(text, fillerWords, fillerPhrases);
        text = CollapseRepeatedWords(text);
        text = CollapseRepeatedPrefixes(text, prefixes);
        text = StripLeadingPrefixes(text, prefixes);

        var tokens = text.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(t => !fillerWords.Contains(t))
            .ToList();

        StripTrailingPhrases(tokens, trailingPhrases);
        // Trailing single words are popped repeatedly, so several in a row at the end are all
        // removed.
        while (tokens.Count > 0 && trailingWords.Contains(tokens[^1]))
            tokens.RemoveAt(tokens.Count - 1);

        if (tokens.Count == 0) return string.Empty;

        var candidate = NameDetection.NameExtractor.Extract(string.Join(' ', tokens));
        return NameDetection.NameExtractor.IsUsable(candidate)
            ? candidate
            : string.Empty;
    }

    /// <summary>
    /// Looks for a phrase of 4 to 2 tokens said twice; it then learns that phrase as a prefix and
    /// the words between its first two copies as fillers. The break leaves only the inner loop, so
    /// shorter lengths are still tried. For "my name um my name ana", "my name" occurs at offsets 0
    /// and 11 and is learned as a prefix, and "um" as a filler.
    /// </summary>
    private void LearnFromUtterance(
        string text,
        IReadOnlyList<string> knownPrefixes,
        IReadOnlyList<string> knownFillers,
        IReadOnlyList<string> knownTrailing)
    {
        var tokens = text.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (tokens.Length < 2) return;

        for (var phraseLen = 4; phraseLen >= 2; phraseLen--)
        {
            // A phrase can repeat only if the utterance has at least twice its length in tokens.
            if (tokens.Length < phraseLen * 2) continue;

            for (var start = 0; start <= tokens.Length - phraseLen; start++)
            {
                var candidate = string.Join(' ', tokens.Skip(start).Take(phraseLen));
                var occurrences = FindPhraseOccurrences(text, candidate.Split(' '));
                if (occurrences.Count < 2) continue;
                // A whole introduction said twice ("my name is ana my name is ana") repeats the name
                // with it: a phrase with nothing after its last copy, or whose following words also
                // come between the copies, holds the name and teaches no prefix or filler.
                var after = text[(occurrences[^1] + candidate.Length)..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var between = text[Math.Min(occurrences[^2] + candidate.Length, occurrences[^1])..occurrences[^1]].Split(' ');
                if (after.Length == 0 || after.Any(between.Contains)) continue;

                _learning.LearnPrefix(candidate);

                var phraseEnd = start + phraseLen;
                var secondStart = IndexOfPhrase(tokens, candidate.Split(' '), phraseEnd);
                if (secondStart <= phraseEnd) break;

                for (var i = phraseEnd; i < secondStart; i++)
                    _learning.LearnFiller(tokens[i]);
                break;
            }
        }

        // Known fillers and trailing words found in the utterance are passed to the store again,
        // as are known prefixes below.
        foreach (var token in tokens)
        {
            if (knownFillers.Any(f => f.Equals(token, StringComparison.OrdinalIgnoreCase)))
                _learning.LearnFiller(token);
            if (knownTrailing.Any(t => t.Equals(token, StringComparison.OrdinalIgnoreCase)))
                _learning.LearnTrailing(token);
        }

        if (tokens.Length >= 2)
        {
            var lastTwo = $"{tokens[^2]} {tokens[^1]}";
            if (knownTrailing.Any(t => t.Equals(lastTwo, StringComparison.OrdinalIgnoreCase)))
                _learning.LearnTrailing(lastTwo);
        }

        foreach (var prefix in knownPrefixes)
        {
            var parts = prefix.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var occurrences = FindPhraseOccurrences(text, parts);
            if (occurrences.Count > 0)
                _learning.LearnPrefix(prefix);
        }
    }

    /// <summary>
    /// Returns the token index of the first match at or after startAt, or -1.
    /// </summary>
    private static int IndexOfPhrase(string[] tokens, string[] phrase, int startAt)
    {
        for (var i = Math.Max(0, startAt); i <= tokens.Length - phrase.Length; i++)
        {
            var match = true;
            for (var j = 0; j < phrase.Length; j++)
            {
                if (!tokens[i + j].Equals(phrase[j], StringComparison.OrdinalIgnoreCase))
                {
                    match = false;
                    break;
                }
            }
            if (match) return i;
        }
        return -1;
    }

    /// <summary>
    /// Phrases are removed only as whole words, then single filler tokens are dropped and the
    /// result is rejoined with single spaces.
    /// </summary>
    private static string RemoveFillers(string text, HashSet<string> fillerWords, IEnumerable<string> fillerPhrases)
    {
        foreach (var phrase in fillerPhrases)
        {
            text = Regex.Replace(
                text,
                $@"\b{Regex.Escape(phrase)}\b",
                " ",
                RegexOptions.IgnoreCase);
        }

        var tokens = text
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(t => !fillerWords.Contains(t));

        return string.Join(' ', tokens);
    }

    /// <summary>
    /// Only neighbouring duplicates are dropped, case-insensitively, so "ana ana lopez" becomes
    /// "ana lopez" but "ana lopez ana" stays.
    /// </summary>
    private static string CollapseRepeatedWords(string text)
    {
        var tokens = text.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (tokens.Length == 0) return string.Empty;

        var deduped = new List<string> { tokens[0] };
        for (var i = 1; i < tokens.Length; i++)
        {
            if (!tokens[i].Equals(tokens[i - 1], StringComparison.OrdinalIgnoreCase))
                deduped.Add(tokens[i]);
        }

        return string.Join(' ', deduped);
    }

    /// <summary>
    /// The first prefix in store order that appears twice cuts the text to start at its last copy;
    /// then each prefix's back-to-back runs are collapsed to one copy.
    /// </summary>
    private static string CollapseRepeatedPrefixes(string text, IReadOnlyList<string> prefixes)
    {
        foreach (var prefix in prefixes)
        {
            var parts = prefix.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) continue;

            var occurrences = FindPhraseOccurrences(text, parts);
            if (occurrences.Count < 2) continue;

            var lastOccurrence = occurrences[^1];
            text = text[lastOccurrence..].Trim();
            break;
        }

        foreach (var prefix in prefixes)
        {
            var escaped = Regex.Escape(prefix);
            var repeatPattern = $@"(?:{escaped}\s+)+";
            text = Regex.Replace(text, repeatPattern, prefix + " ", RegexOptions.IgnoreCase);
        }

        return Regex.Replace(text, @"\s+", " ").Trim();
    }

    /// <summary>
    /// Offsets are character positions computed as if tokens were joined by single spaces, which
    /// holds for the normalised text passed in.
    /// </summary>
    private static List<int> FindPhraseOccurrences(string text, string[] parts)
    {
        var result = new List<int>();
        var tokens = text.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (tokens.Length < parts.Length) return result;

        for (var i = 0; i <= tokens.Length - parts.Length; i++)
        {
            var match = true;
            for (var j = 0; j < parts.Length; j++)
            {
                if (!tokens[i + j].Equals(parts[j], StringComparison.OrdinalIgnoreCase))
                {
                    match = false;
                    break;
                }
            }

            if (!match) continue;

            var startIndex = 0;
            for (var k = 0; k < i; k++)
                startIndex += tokens[k].Length + 1;

            result.Add(startIndex);
        }

        return result;
    }

    /// <summary>
    /// Prefixes are tried longest first, and the first one found ends the search.
    /// </summary>
    private static string StripLeadingPrefixes(string text, IEnumerable<string> prefixes)
    {
        var ordered = prefixes.OrderByDescending(p => p.Length).ToList();

        foreach (var prefix in ordered)
        {
            var token = prefix + " ";
            // The last prefix occurrence is used, so everything before the final lead-in is
            // dropped; a text equal to a prefix yields empty. The prefix must start a word, so
            // "tsoy" in a name is no "soy".
            var lastStart = (" " + text).LastIndexOf(" " + token, StringComparison.Ordinal);
            if (lastStart >= 0)
                return text[(lastStart + token.Length)..].Trim();

            if (text.Equals(prefix, StringComparison.Ordinal))
                return string.Empty;
        }

        foreach (var prefix in ordered)
        {
            if (!text.StartsWith(prefix + " ", StringComparison.Ordinal) &&
                !text.Equals(prefix, StringComparison.Ordinal))
                continue;

            text = text[prefix.Length..].Trim();
            break;
        }

        return text;
    }

    /// <summary>
    /// Each phrase is checked once against the current tail, longest first, so removing one can
    /// expose a shorter phrase that is checked later.
    /// </summary>
    private static void StripTrailingPhrases(List<string> tokens, IEnumerable<string> phrases)
    {
        foreach (var phrase in phrases)
        {
            var parts = phrase.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || tokens.Count < parts.Length) continue;

            var matchesTail = true;
            for (var i = 0; i < parts.Length; i++)
            {
                if (!tokens[tokens.Count - parts.Length + i].Equals(parts[i], StringComparison.OrdinalIgnoreCase))
                {
                    matchesTail = false;
                    break;
                }
            }

            if (matchesTail)
                tokens.RemoveRange(tokens.Count - parts.Length, parts.Length);
        }
    }

    [GeneratedRegex(@"[^\p{L}\p{N}\s\-']")]
    private static partial Regex PunctuationRegex();

    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespaceRegex();
}
