using System.Text;
using SemanticScript.Core.Lexer;

namespace SemanticScript.Core.Formatter;

/// <summary>
/// Normalises the layout of TMDL source text using the existing lexer. The formatter
/// applies a set of deterministic transformations:
/// <list type="bullet">
/// <item><description>Keyword / metadata casing (DAX functions to upper, TMDL types and booleans to lower).</description></item>
/// <item><description>Line-ending normalisation and trailing whitespace removal.</description></item>
/// </list>
/// All other token text (comments, strings, DAX brackets, M block-list inner names) is preserved.
/// </summary>
public static class TmdlFormatter
{
    /// <summary>Formats the given TMDL source and returns the formatted text.</summary>
    public static string Format(string source, FormatterOptions? options = null)
    {
        options ??= FormatterOptions.Default;
        // Null and empty input come back unchanged, before the lexer is called.
        if (string.IsNullOrEmpty(source)) return source;

        IReadOnlyList<Token> tokens = TmdlLexer.Tokenize(source);
        var sb = new StringBuilder(source.Length);
        foreach (Token token in tokens)
        {
            sb.Append(NormalizeToken(token, options));
        }
        string formatted = sb.ToString();
        if (options.TrimTrailingWhitespace)
        {
            // Line endings become "\n" only on this path. With TrimTrailingWhitespace off, CR and
            // CRLF endings pass through as they are.
            formatted = TrimTrailingWhitespace(formatted);
        }
        return formatted;
    }

    private static string NormalizeToken(Token token, FormatterOptions options)
    {
        // With NormalizeCase off, every token is emitted verbatim.
        if (!options.NormalizeCase) return token.Text;

        return token.Type switch
        {
            TokenType.TmdlObjectType => token.Text.ToLowerInvariant(),
            TokenType.TmdlBoolean => token.Text.ToLowerInvariant(),
            TokenType.DaxKeyword => token.Text.ToUpperInvariant(),
            TokenType.DaxFunction => token.Text.ToUpperInvariant(),
            TokenType.MKeyword => token.Text.ToLowerInvariant(),
            TokenType.MTypeKeyword => token.Text.ToLowerInvariant(),
            TokenType.MMetaKeyword => token.Text.ToLowerInvariant(),
            _ => token.Text,
        };
    }

    private static string TrimTrailingWhitespace(string text)
    {
        // "\r\n" must be replaced before a lone '\r', or each CRLF would turn into two line
        // breaks. For example, "a \r\nb" becomes "a\nb".
        text = text.Replace("\r\n", "\n").Replace('\r', '\n');
        string[] lines = text.Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            // TrimEnd removes every trailing whitespace character, not only spaces and tabs.
            lines[i] = lines[i].TrimEnd();
        }
        return string.Join('\n', lines);
    }
}
