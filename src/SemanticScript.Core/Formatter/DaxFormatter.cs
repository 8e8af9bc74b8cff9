using System.Text;
using SemanticScript.Core.Lexer;

namespace SemanticScript.Core.Formatter;

/// <summary>
/// Formats DAX expressions.
/// Normalises keyword and function casing via the shared
/// <see cref="DaxLexer"/>.
/// </summary>
public static class DaxFormatter
{
    /// <summary>
    /// Uses the structural pretty-printer when enabled; otherwise normalises
    /// keyword and function casing without changing application structure.
    /// </summary>
    public static string Format(string source, FormatterOptions? options = null)
    {
        options ??= FormatterOptions.Default;

        // A null or empty source is returned unchanged before any lexing. This check runs after
        // the options default, so it applies to both the structural and the flat path.
        if (string.IsNullOrEmpty(source))
            return source;

        // The structural DAX pretty-printer is the richer formatter
        // (multi-line function argument breaking, configurable comma
        // style); the flat token-walk below remains as a fallback.
        if (options.StructuralFormat)
            return DaxStructuralFormatter.Format(source, options);

        // Every token's text is appended in order, so spacing and line breaks pass through as
        // written. Only keyword and function tokens can change, and only when NormalizeCase is on.
        var tokens = DaxLexer.Tokenize(source);
        var sb = new StringBuilder(source.Length);

        foreach (var token in tokens)
        {
            sb.Append(NormalizeToken(token, options));
        }

        string text = sb.ToString();

        if (options.TrimTrailingWhitespace)
            text = TrimTrailingWhitespace(text);

        return text;
    }

    private static string NormalizeToken(Token token, FormatterOptions options)
    {
        // Do not normalize casing inside comments or strings — these
        // should be left exactly as the user wrote them.
        if (!options.NormalizeCase)
            return token.Text;

        return token.Type switch
        {
            TokenType.DaxKeyword  => token.Text.ToUpperInvariant(),
            TokenType.DaxFunction => token.Text.ToUpperInvariant(),
            _ => token.Text
        };
    }

    /// <summary>
    /// Trimming also rewrites all line endings to LF. For example, "a  \r\nb\r" becomes "a\nb\n".
    /// </summary>
    private static string TrimTrailingWhitespace(string text)
    {
        // Normalize CRLF → LF, then strip trailing whitespace from every line.
        text = text.Replace("\r\n", "\n").Replace('\r', '\n');
        var lines = text.Split('\n');
        for (int i = 0; i < lines.Length; i++)
            lines[i] = lines[i].TrimEnd();

        return string.Join('\n', lines);
    }
}
