using System.Text.RegularExpressions;

namespace AldaNo.Core.Helpers;

/// <summary>
/// Takes user-supplied values out of free text before it leaves the machine: e-mail addresses,
/// URLs, file paths and quoted values (names, expressions, literals) are replaced by placeholders.
/// </summary>
public static class TelemetrySanitizer
{
    // Applied in this order, so a URL holding an '@' or a path is replaced whole.
    private static readonly (string Kind, Regex Pattern)[] Rules =
    [
        ("url", new Regex(@"\b[a-zA-Z][a-zA-Z0-9+.-]*://[^\s'""<>]+", RegexOptions.Compiled)),
        ("email", new Regex(@"\b[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}\b", RegexOptions.Compiled)),
        ("path", new Regex(@"(?:\b[A-Za-z]:\\|\\\\)[^\s'""<>|;,]*|(?<![\w.~-])(?:~|/[^\s/'""<>;,]+)(?:/[^\s/'""<>;,]+)+/?", RegexOptions.Compiled)),
    ];

    /// <summary>Text between single or double quotes on one line.</summary>
    private static readonly Regex Quoted = new(@"'(?<v>[^'\r\n]+)'|""(?<v>[^""\r\n]+)""", RegexOptions.Compiled);

    /// <summary>A placeholder an earlier pass already put in, e.g. "table-2"; it is left as it is.</summary>
    private static readonly Regex Placeholder = new(@"^[a-z]+-\d+$", RegexOptions.Compiled);

    /// <summary>Replaces each value with <c>&lt;kind&gt;</c>.</summary>
    public static string Scrub(string text) => Scrub(text, (kind, _) => $"<{kind}>");

    /// <summary>
    /// Replaces each value with what <paramref name="placeholder"/> returns for its kind ("url",
    /// "email", "path", or "redacted" for a quoted value) and the original text. Quotes stay.
    /// </summary>
    public static string Scrub(string text, Func<string, string, string> placeholder)
    {
        if (string.IsNullOrEmpty(text)) return text;
        foreach (var (kind, pattern) in Rules)
            text = pattern.Replace(text, m => placeholder(kind, m.Value));
        return Quoted.Replace(text, m =>
        {
            var value = m.Groups["v"];
            if (Placeholder.IsMatch(value.Value) || value.Value.StartsWith('<')) return m.Value;
            return m.Value[0] + placeholder("redacted", value.Value) + m.Value[^1];
        });
    }
}
