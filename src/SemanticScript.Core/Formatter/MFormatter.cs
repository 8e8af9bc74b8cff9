using System.Text;
using SemanticScript.Core.Lexer;

namespace SemanticScript.Core.Formatter;

/// <summary>
/// Formats M (Power Query) expressions found in TMDL <c>expression</c> blocks.
/// Normalises let/in/if/then/else keyword casing via the shared
/// <see cref="MLexer"/>.
/// </summary>
public static class MFormatter
{
    /// <summary>
    /// Normalises keyword and type-keyword casing via the MLexer. All other token
    /// text is passed through unchanged — the formatter does not reflow M
    /// expression structure.
    /// </summary>
    public static string Format(string source, FormatterOptions? options = null)
    {
        options ??= FormatterOptions.Default;

        if (string.IsNullOrEmpty(source))
            return source;

        // Lowercasing here is the reverse of DAX, which uppercases. For example, "LET" becomes
        // "let" and "Number" in a type-keyword token becomes "number".
        var tokens = MLexer.Tokenize(source);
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
        if (!options.NormalizeCase)
            return token.Text;

        // Only these three token types change. Identifiers, strings and comments keep their
        // original casing.
        return token.Type switch
        {
            TokenType.MKeyword => token.Text.ToLowerInvariant(),
            TokenType.MTypeKeyword => token.Text.ToLowerInvariant(),
            TokenType.MMetaKeyword => token.Text.ToLowerInvariant(),
            _ => token.Text
        };
    }

    private static string TrimTrailingWhitespace(string text)
    {
        // As in DaxFormatter, CRLF and lone CR become LF before each line is trimmed.
        text = text.Replace("\r\n", "\n").Replace('\r', '\n');
        var lines = text.Split('\n');
        for (int i = 0; i < lines.Length; i++)
            lines[i] = lines[i].TrimEnd();

        return string.Join('\n', lines);
    }
}
