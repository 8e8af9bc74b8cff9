namespace AldaNo.Core.Helpers;

/// <summary>
/// Keeps a model's name legal on every filesystem the repository might be opened from.
///
/// The model's name is also its folder name (<c>{Name}/{Name}.bim</c>). Windows rejects a handful of
/// characters, so a model name with <c>: &lt; &gt; " | ? *</c> in it would save but never reopen on Windows.
/// </summary>
public static class ModelFileNameValidator
{
    private static readonly char[] InvalidChars = ['<', '>', ':', '"', '/', '\\', '|', '?', '*'];

    /// <summary>
    /// The message to show when <paramref name="name"/> would produce an unreadable file or
    /// folder name, or <c>null</c> when it is fine. Blank is also null - that one is the caller's
    /// to report, because the two callers word it differently.
    /// </summary>
    public static string? Validate(string? name)
    {
        // Null, empty and whitespace-only names pass here by design.
        if (string.IsNullOrWhiteSpace(name)) return null;
        // Checks run on the trimmed name, so leading or trailing spaces never fail validation.
        var trimmed = name.Trim();

        // Distinct keeps first-seen order, so "a:b:c?" reports "':' '?'".
        var found = trimmed.Where(IsInvalidChar).Distinct().ToArray();
        if (found.Length > 0)
            return "Model name contains characters that aren't allowed in file names: "
                + string.Join(" ", found.Select(c => $"'{c}'"));

        // Windows drops a trailing dot from file and folder names.
        if (trimmed.EndsWith('.'))
            return "Model name can't end with a period.";

        return null;
    }

    /// <summary>
    /// The trimmed name with every invalid character replaced by an underscore - used to turn a
    /// directory name that exists on disk into something that can be named from the UI.
    /// </summary>
    public static string Sanitize(string name)
    {
        // Does not remove a trailing period, so the result can still fail Validate; a blank name
        // gives an empty string.
        return new string(name.Trim().Select(c => IsInvalidChar(c) ? '_' : c).ToArray());
    }

    /// <summary>
    /// <c>\ /</c> are always invalid because a name becomes a filename; the rest are the Windows
    /// reserved set, plus control characters.
    /// </summary>
    public static bool IsInvalidChar(char c) => InvalidChars.Contains(c) || char.IsControl(c);
}
