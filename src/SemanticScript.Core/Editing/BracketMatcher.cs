using SemanticScript.Core.Lexer;

namespace SemanticScript.Core.Editing;

/// <summary>Offsets of a matching bracket pair; <c>CloseOffset</c> is -1 when unbalanced.</summary>
public readonly record struct BracketPair(int OpenOffset, int CloseOffset);

/// <summary>
/// Pairs up the bracket token nearest the caret with its counterpart (DAX/M <c>(</c> <c>)</c>,
/// M <c>[</c> <c>]</c>/<c>{</c> <c>}</c>), driven by the lexer's token stream.
/// </summary>
public static class BracketMatcher
{
    /// <summary>
    /// Finds the matching pair for the bracket at (or just before) <paramref name="caretOffset"/>.
    /// </summary>
    public static BracketPair? FindMatchAt(IReadOnlyList<Token> tokens, int caretOffset)
    {
        // Prefer the bracket immediately before the caret, like a text editor does.
        int startIndex = FindDelimiterIndex(tokens, caretOffset - 1);
        // If no bracket ends right before the caret, the bracket starting at the caret is tried.
        if (startIndex < 0) startIndex = FindDelimiterIndex(tokens, caretOffset);
        if (startIndex < 0) return null;

        var startInfo = DelimiterBalanceChecker.Classify(tokens[startIndex]);
        if (startInfo is null) return null;
        char kind = startInfo.Value.Kind;
        bool opens = startInfo.Value.Opens;

        // Depth includes the starting bracket. Only brackets of the same kind change it, so in "(
        // [ )" the "(" still matches ")".
        int depth = 1;
        if (opens)
        {
            for (int i = startIndex + 1; i < tokens.Count; i++)
            {
                var info = DelimiterBalanceChecker.Classify(tokens[i]);
                if (info is null || info.Value.Kind != kind) continue;
                depth += info.Value.Opens ? 1 : -1;
                if (depth == 0)
                    return new BracketPair(tokens[startIndex].StartIndex, tokens[i].StartIndex);
            }
        }
        else
        {
            // Scanning backward from a closer, closers deepen the nesting and openers reduce it.
            for (int i = startIndex - 1; i >= 0; i--)
            {
                var info = DelimiterBalanceChecker.Classify(tokens[i]);
                if (info is null || info.Value.Kind != kind) continue;
                depth += info.Value.Opens ? -1 : 1;
                if (depth == 0)
                    return new BracketPair(tokens[i].StartIndex, tokens[startIndex].StartIndex);
            }
        }

        // Returns null when no counterpart exists, rather than a pair.
        return null;
    }

    private static int FindDelimiterIndex(IReadOnlyList<Token> tokens, int offset)
    {
        if (offset < 0) return -1;
        // Tokens are ordered by offset; scan until the token starts beyond the target.
        for (int i = 0; i < tokens.Count; i++)
        {
            // This early break relies on tokens being sorted by StartIndex.
            if (tokens[i].StartIndex > offset) break;
            // Only a token starting exactly at the offset is found, not one that merely spans it.
            if (tokens[i].StartIndex == offset && DelimiterBalanceChecker.Classify(tokens[i]) is not null)
                return i;
        }
        return -1;
    }
}
