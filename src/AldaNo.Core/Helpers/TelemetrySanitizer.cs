using System.Text.RegularExpressions;

namespace AldaNo.Core.Helpers;

/// <summary>
/// Takes the values a user typed or owns out of free text before it leaves the machine: e-mail
/// addresses, URLs, file paths and quoted values. Each hit is replaced by a placeholder of its kind
/// (<c>email</c>, <c>url</c>, <c>path</c>, <c>redacted</c>); the surrounding words stay readable.
/// </summary>
public static class TelemetrySanitizer
{
    /// <summary>
    /// One pass over the text, so a hit is replaced once and never matched again by a later kind.
    /// A quote counts only outside a word, so the apostrophe in "can't" opens nothing.
    /// </summary>
    private static readonly Regex Values = new(
        @"(?<email>[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,})"
        + @"|(?<url>\b[A-Za-z][A-Za-z0-9+.-]*://[^\s'""<>]+)"
        + @"|(?<path>[A-Za-z]:\\[^\s'""<>|]*|\\\\[^\s'""<>|]+|(?<![\w.:/~])~?/(?:[^\s/'""<>]+/)+[^\s/'""<>]*)"
        + @"|(?<!\w)'(?<redacted>[^'\r\n]+)'(?!\w)|(?<!\w)""(?<redacted>[^""\r\n]+)""(?!\w)",
        RegexOptions.Compiled);

    /// <summary>A placeholder put in earlier, such as measure-1: already clean, left as it is.</summary>
    private static readonly Regex Placeholder = new(@"^[a-z]+-\d+$", RegexOptions.Compiled);

    private static readonly string[] Kinds = ["email", "url", "path", "redacted"];

    /// <summary>Replaces each value with <c>&lt;kind&gt;</c>.</summary>
    public static string Scrub(string text) => Scrub(text, (kind, _) => "<" + kind + ">");

    /// <summary>
    /// Replaces each value with what <paramref name="placeholder"/> returns for its kind and
    /// original text.
    /// </summary>
    public static string Scrub(string text, Func<string, string, string> placeholder)
        => string.IsNullOrEmpty(text) ? text : Values.Replace(text, m =>
        {
            var kind = Kinds.First(k => m.Groups[k].Success);
            var group = m.Groups[kind];
            if (kind == "redacted" && Placeholder.IsMatch(group.Value)) return m.Value;
            // Only the group is replaced, so the quotes around a quoted value stay in place.
            return m.Value[..(group.Index - m.Index)] + placeholder(kind, group.Value)
                + m.Value[(group.Index - m.Index + group.Length)..];
        });
}
