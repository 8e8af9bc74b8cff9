using System.Text;

namespace SemanticScript.Core.Editing;

/// <summary>Plain-text search and replace helpers for the editor's find bar.</summary>
public static class TextSearcher
{
    /// <summary>All non-overlapping match start offsets, in document order.</summary>
    public static IReadOnlyList<int> FindMatches(string text, string query, bool caseSensitive)
    {
        // An empty query would match at every index without advancing, so it yields no matches.
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(query)) return Array.Empty<int>();
        StringComparison comparison = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        var matches = new List<int>();
        int index = 0;
        // The search stops once the remaining text is shorter than the query.
        while (index <= text.Length - query.Length)
        {
            int found = text.IndexOf(query, index, comparison);
            if (found < 0) break;
            matches.Add(found);
            // Skipping past the whole match keeps matches from overlapping. Searching "aaaa" for
            // "aa" gives 0 and 2.
            index = found + query.Length;
        }
        return matches;
    }

    /// <summary>Index into <paramref name="matches"/> of the next match at or past the caret (forward) or before it (backward).</summary>
    public static int NextMatchIndex(IReadOnlyList<int> matches, int caret, bool forward)
    {
        if (matches.Count == 0) return -1;
        if (forward)
        {
            for (int i = 0; i < matches.Count; i++)
            {
                // A match exactly at the caret counts as next going forward, while going backward
                // needs a match strictly before the caret.
                if (matches[i] >= caret) return i;
            }
            // With no match after the caret, it wraps to the first match. Backward search wraps to
            // the last.
            return 0;
        }
        for (int i = matches.Count - 1; i >= 0; i--)
        {
            if (matches[i] < caret) return i;
        }
        return matches.Count - 1;
    }

    /// <summary>Replaces the span starting at <paramref name="start"/> with <paramref name="replacement"/>.</summary>
    public static string ReplaceAt(string text, int start, int length, string replacement)
    {
        start = Math.Clamp(start, 0, text.Length);
        // A negative length is clamped to zero, so the call becomes a pure insertion.
        int end = Math.Clamp(start + length, start, text.Length);
        return text[..start] + replacement + text[end..];
    }

    /// <summary>Replaces every non-overlapping match; returns the new text and the replacement count.</summary>
    public static (string Text, int Count) ReplaceAll(string text, string query, string replacement, bool caseSensitive)
    {
        IReadOnlyList<int> matches = FindMatches(text, query, caseSensitive);
        // With no matches, the original string instance is returned with a count of 0.
        if (matches.Count == 0) return (text, 0);
        var result = new StringBuilder(text.Length);
        int cursor = 0;
        foreach (int match in matches)
        {
            // This copies the gap between the previous match's end and this match.
            result.Append(text, cursor, match - cursor);
            result.Append(replacement);
            cursor = match + query.Length;
        }
        result.Append(text, cursor, text.Length - cursor);
        return (result.ToString(), matches.Count);
    }
}
