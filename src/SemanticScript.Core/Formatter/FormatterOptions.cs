namespace SemanticScript.Core.Formatter;

/// <summary>
/// Configuration for all formatters.
/// </summary>
public record FormatterOptions
{
    /// <summary>
    /// Default options — keyword casing normalisation on, whitespace trimming on.
    /// </summary>
    public static readonly FormatterOptions Default = new();

    /// <summary>
    /// When <c>true</c>, all DAX keywords and functions are normalised to their
    /// canonical ALLCAPS spelling.  Defaults to <c>true</c>.
    /// </summary>
    public bool NormalizeCase { get; init; } = true;

    /// <summary>
    /// When <c>true</c>, trailing horizontal whitespace is silently removed from
    /// every line.  Defaults to <c>true</c>.
    /// </summary>
    public bool TrimTrailingWhitespace { get; init; } = true;

    /// <summary>
    /// When <c>true</c>, the structural DAX pretty-printer is used instead of
    /// the flat token-walk. It re-shapes function-argument structure (breaking a
    /// long argument list one-argument-per-line while keeping short groups
    /// inline) — which the flat mode cannot do.
    /// </summary>
    public bool StructuralFormat { get; init; } = true;

    /// <summary>
    /// The longest inline rendering an argument of a two-argument group may have
    /// before the structural formatter explodes that group across lines.
    /// Defaults to <c>7</c>.
    /// </summary>
    public int InlineArgMaxLength { get; init; } = 7;

    /// <summary>
    /// Which end the comma goes on when a function's arguments are broken
    /// one-per-line. See <see cref="DaxCommaStyle"/>. Defaults to
    /// <see cref="DaxCommaStyle.Trailing"/>.
    /// </summary>
    public DaxCommaStyle CommaStyle { get; init; } = DaxCommaStyle.Trailing;
}
