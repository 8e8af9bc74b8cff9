namespace SemanticScript.Core.Formatter;

/// <summary>
/// Dispatches formatting to the appropriate mode-specific formatter.
///
/// - DAX mode: uses <see cref="DaxFormatter"/>.
/// - TMDL mode: uses <see cref="TmdlFormatter"/>.
/// - M mode: uses <see cref="MFormatter"/> (keyword casing, trailing
///   whitespace trim).
/// - Any other mode returns the source unchanged.
/// </summary>
public static class FormatEngine
{
    /// <summary>
    /// Formats <paramref name="source"/> according to the given
    /// <paramref name="mode"/> and <paramref name="options"/>.
    /// </summary>
    public static string Format(string source, EditorMode mode, FormatterOptions? options = null) =>
        mode switch
        {
            EditorMode.Dax  => DaxFormatter.Format(source, options),
            EditorMode.Tmdl => TmdlFormatter.Format(source, options),
            EditorMode.M    => MFormatter.Format(source, options),
            _               => source
        };
}
