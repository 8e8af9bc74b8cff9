using SemanticScript.Core.Lexer;

namespace SemanticScript.Core.Editing;

/// <summary>
/// Checks the balance of DAX/M parentheses, M braces and brackets plus DAX column references
/// (<c>[Column Name]</c>), driven by the lexer's token stream (so delimiters inside strings
/// and comments are never counted).
/// </summary>
public static class DelimiterBalanceChecker
{
    /// <summary>
    /// Returns the start offsets of every token that participates in an unbalanced bracket
    /// pair — either an opening delimiter that is never closed, a closing delimiter with no
    /// opening delimiter, or a delimiter that closes a different kind of opener (e.g. <c>(]</c>)
    /// — plus the start offset of any unterminated column reference.
    /// </summary>
    public static HashSet<int> FindUnmatchedOffsets(IReadOnlyList<Token> tokens)
    {
        var unmatched = new HashSet<int>();
        var stack = new Stack<(char Kind, int Offset)>();

        foreach (Token token in tokens)
        {
            switch (Classify(token))
            {
                case ( var kind, true ):
                    // Each opener keeps its offset so that one still open at the end can be
                    // reported.
                    stack.Push((kind, token.StartIndex));
                    break;
                case (var kind, false):
                    // A closer only pops an opener of its own kind from the top of the stack. A
                    // mismatch leaves the stack alone, so for "(]" both offsets are reported: the
                    // "]" here and the "(" at the end.
                    if (stack.Count > 0 && stack.Peek().Kind == kind)
                    {
                        stack.Pop();
                    }
                    else
                    {
                        unmatched.Add(token.StartIndex);
                    }
                    break;
                default:
                    // A column reference is not a bracket token and never touches the stack. It is
                    // flagged on its own when it starts with '[' but lacks the closing ']'.
                    if (token.Type == TokenType.DaxColumnRef
                        && token.Text.StartsWith('[')
                        && !token.Text.EndsWith("]", StringComparison.Ordinal))
                    {
                        unmatched.Add(token.StartIndex);
                    }
                    break;
            }
        }

        // Whatever remains on the stack is an opener that was never closed. The set absorbs
        // duplicate offsets.
        foreach ((char _, int offset) in stack)
        {
            unmatched.Add(offset);
        }

        return unmatched;
    }

    /// <summary>
    /// Classifies a token as a bracket: returns its kind (<c>(</c>, <c>{</c> or <c>[</c>) and
    /// whether it opens (<c>true</c>) or closes (<c>false</c>) a pair; <c>null</c> when the
    /// token is not a bracket.
    /// </summary>
    internal static (char Kind, bool Opens)? Classify(Token token) => token.Type switch
    {
        TokenType.DaxParenOpen => ('(', true),
        TokenType.DaxParenClose => ('(', false),
        TokenType.MParenOpen => ('(', true),
        TokenType.MParenClose => ('(', false),
        TokenType.MBraceOpen => ('{', true),
        TokenType.MBraceClose => ('{', false),
        TokenType.MBracketOpen => ('[', true),
        TokenType.MBracketClose => ('[', false),
        TokenType.Unknown when token.Text == "{" => ('{', true),
        TokenType.Unknown when token.Text == "}" => ('{', false),
        _ => null,
    };
}
