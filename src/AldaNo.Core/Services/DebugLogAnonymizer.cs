using System.Text.RegularExpressions;
using AldaNo.Core.Helpers;

namespace AldaNo.Core.Services;

/// <summary>
/// One identifier an anonymized log replaces. <paramref name="Kind"/> labels the placeholder
/// (measure, table, column, name, server, ...).
/// </summary>
public sealed record KnownName(string Kind, string Value);

/// <param name="Names">Placeholder -> original, for the user's LOCAL copy only.</param>
public sealed record AnonymizedLog(string Text, IReadOnlyList<KeyValuePair<string, string>> Names);

/// <summary>
/// Replaces model and project identifiers in a debug log with stable placeholders so the log can be
/// uploaded without the model going with it.
///
/// <para><b>Replace, never strip:</b> a placeholder is far more useful to support than a blank.
/// The upload gets the placeholders; the name list that maps them back stays local.</para>
///
/// <para>Values are redacted by composing <see cref="TelemetrySanitizer"/>, whose placeholders go
/// through the same ledger as the known names.</para>
/// </summary>
public static class DebugLogAnonymizer
{
    /// <remarks>
    /// Names shorter than this are skipped: they would match too much ordinary text.
    /// </remarks>
    private const int MinimumNameLength = 3;

    /// <summary>
    /// Placeholder numbering follows the order of first appearance in the text, so the same log and
    /// names always give the same placeholders.
    /// </summary>
    public static AnonymizedLog Anonymize(string text, IEnumerable<KnownName> knownNames)
    {
        // Lookup ignores case, so "Sales" and "SALES" share one placeholder, and the name list
        // records whichever spelling appeared first.
        var placeholders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Counters are per kind, giving "measure-1", "table-1", "measure-2" rather than one global
        // sequence.
        var counters = new Dictionary<string, int>();
        var names = new List<KeyValuePair<string, string>>();

        string Placeholder(string kind, string original)
        {
            // Reusing the existing placeholder keeps a repeated name stable across the whole log,
            // including hits from the sanitizer.
            if (placeholders.TryGetValue(original, out var existing)) return existing;
            counters[kind] = counters.GetValueOrDefault(kind) + 1;
            var placeholder = $"{kind}-{counters[kind]}";
            placeholders[original] = placeholder;
            names.Add(new KeyValuePair<string, string>(placeholder, original));
            return placeholder;
        }

        var kindByValue = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var known in knownNames)
        {
            // Surrounding whitespace and trailing slashes are removed so "C:\Models\" matches the
            // same text as "C:\Models".
            var value = known.Value?.Trim().TrimEnd('/', '\\');
            if (string.IsNullOrEmpty(value) || value.Length < MinimumNameLength) continue;
            // When the same value is given under two kinds, only the first kind is kept; later
            // duplicates are ignored.
            kindByValue.TryAdd(value, known.Kind);
        }

        var redacted = text;

        // With no usable names the alternation would be empty and match everywhere, so the regex
        // is built only when there is something to match.
        if (kindByValue.Count > 0)
        {
            // Longest names go first so that "Sales Amount" wins over "Sales" where both could
            // match at the same position.
            var alternation = string.Join("|",
                kindByValue.Keys.OrderByDescending(v => v.Length).Select(Regex.Escape));

            // Whole-identifier matching, so a name inside a longer identifier ("RevenueStream") does not match.
            var identifierRegex = new Regex(
                @"(?<![A-Za-z0-9_])(?:" + alternation + @")(?![A-Za-z0-9_])",
                RegexOptions.IgnoreCase);

            // The match text is used as the key, which works because kindByValue ignores case just
            // as the regex does.
            redacted = identifierRegex.Replace(
                redacted,
                m => Placeholder(kindByValue[m.Value], m.Value));
        }

        // Value and path redaction last. Its placeholders go through the same ledger as the names.
        redacted = TelemetrySanitizer.Scrub(
            redacted,
            (kind, original) => Placeholder(
                kind == "redacted" ? "name" : kind, original));

        // Names holds the placeholder-to-original pairs for the local copy only; only the text is
        // meant for upload.
        return new AnonymizedLog(redacted, names);
    }

    /// <summary>The user's LOCAL name list.</summary>
    public static string FormatNameList(AnonymizedLog log)
        => "AldaNo debug log upload: placeholder names"
           + Environment.NewLine
           + "Keep this file. It is not uploaded. Brightwell Labs support may ask what a placeholder stands for."
           + Environment.NewLine + Environment.NewLine
           + string.Join(Environment.NewLine, log.Names.Select(n => n.Key + " = " + n.Value));
}
