using SemanticScript.Core.Lexer;

namespace AldaNo.Core.Helpers;

/// <summary>
/// Renames references inside DAX expression text, by token rather than by string.
/// </summary>
/// <remarks>
/// A whole-text regex with word boundaries can match the old name inside unrelated text
/// such as string literals. A tokenizer recognises [Name] and 'Table Name'[Name] as
/// tokens, so there is no word boundary to get wrong.
///
/// When a measure is renamed, unqualified [Name] references are rewritten; qualified
/// 'table'[Name] references are rewritten only when that table has no column of that name.
///
/// When a column is renamed, only [Name] references whose qualifier is the renamed
/// column's own table are rewritten; unqualified references are counted as ambiguous.
/// </remarks>
public static class DaxReferenceRewriter
{
    /// <summary>
    /// Rewrite references to measure <paramref name="oldName"/> to <paramref name="newName"/>.
    ///
    /// <paramref name="tableHasColumn"/> answers "does this table own a column with that
    /// name?" for the qualifying table of a reference.
    /// </summary>
    public static RewriteResult RewriteMeasureReferences(
        string? expression,
        string oldName,
        string newName,
        Func<string, bool> tableHasColumn)
    {
        return Rewrite(expression, oldName, newName, qualifier =>
        {
            if (qualifier == null)
            {
                return RefAction.Rewrite;
            }
            // A qualified reference to a table that owns a column of that name is a column reference.
            return tableHasColumn(qualifier) ? RefAction.LeaveSilently : RefAction.Rewrite;
        });
    }

    /// <summary>
    /// Rewrite references to column <paramref name="oldName"/> on table
    /// <paramref name="tableName"/> to <paramref name="newName"/>.
    ///
    /// Only 'table'[Col] references naming the table are rewritten; unqualified references
    /// are counted as skipped.
    /// </summary>
    public static RewriteResult RewriteColumnReferences(
        string? expression,
        string tableName,
        string oldName,
        string newName)
    {
        return Rewrite(expression, oldName, newName, qualifier =>
        {
            if (qualifier == null)
            {
                // Unqualified: whether this is the renamed column depends on context the
                // renamer does not have.
                return RefAction.SkipAmbiguous;
            }
            return string.Equals(qualifier, tableName, StringComparison.OrdinalIgnoreCase)
                ? RefAction.Rewrite
                : RefAction.LeaveSilently;
        });
    }

    /// <summary>
    /// Core tokenising pass. <paramref name="decide"/> receives the qualifier table (null
    /// for an unqualified reference) and says what to do with that match.
    /// </summary>
    private static RewriteResult Rewrite(
        string? expression,
        string oldName,
        string newName,
        Func<string?, RefAction> decide)
    {
        if (string.IsNullOrEmpty(expression))
        {
            // Null or empty input comes back unchanged with zero counts.
            return new RewriteResult(expression, 0, 0);
        }

        var tokens = DaxLexer.Tokenize(expression);
        var edits = new List<(int Start, int Length)>();
        var skippedAmbiguous = 0;

        for (var index = 0; index < tokens.Count; index++)
        {
            var token = tokens[index];
            if (token.Type != TokenType.ObjectReference)
            {
                continue;
            }
            // Names compare ignoring case, and doubled closing brackets are unescaped first, so
            // [A]]B] matches "A]B".
            if (!string.Equals(InnerName(token.Text), oldName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // The qualifier is looked up only after the name matches, so decide is called once per
            // matching reference.
            switch (decide(QualifierTableName(tokens, index)))
            {
                case RefAction.Rewrite:
                    edits.Add((token.StartIndex, token.Text.Length));
                    break;
                case RefAction.SkipAmbiguous:
                    skippedAmbiguous++;
                    break;
                    // LeaveSilently: not the renamed item; leave it alone.
            }
        }

        // With no edits the original string instance is returned even if some references were
        // skipped.
        if (edits.Count == 0)
        {
            return new RewriteResult(expression, 0, skippedAmbiguous);
        }

        // High to low so an earlier index is still valid after each splice.
        var bracketed = "[" + newName.Replace("]", "]]") + "]";
        var rewritten = expression;
        // Edits were collected in token order, so applying them from the last keeps earlier start
        // offsets valid.
        for (var i = edits.Count - 1; i >= 0; i--)
        {
            rewritten = rewritten[..edits[i].Start]
                + bracketed
                + rewritten[(edits[i].Start + edits[i].Length)..];
        }
        return new RewriteResult(rewritten, edits.Count, skippedAmbiguous);
    }

    /// <summary>
    /// Bracket token to its inner name, unescaping DAX's doubled brackets.
    /// </summary>
    private static string InnerName(string bracketToken)
    {
        // Brackets are stripped only if present, so a token missing its closing bracket still
        // yields its name.
        var name = bracketToken.StartsWith('[') ? bracketToken[1..] : bracketToken;
        if (name.EndsWith(']'))
        {
            name = name[..^1];
        }
        return name.Replace("]]", "]");
    }

    /// <summary>
    /// The table qualifier immediately before a bracket reference, or null when there is
    /// none.
    ///
    /// Only the nearest preceding token that is not whitespace or a comment is consulted;
    /// it is the qualifier when it is a quoted table name.
    /// </summary>
    private static string? QualifierTableName(IReadOnlyList<Token> tokens, int index)
    {
        for (var back = index - 1; back >= 0; back--)
        {
            var token = tokens[back];
            if (token.Type == TokenType.Whitespace || token.Type == TokenType.Comment)
            {
                continue;
            }
            // Any other preceding token, such as an unquoted table name or an operator, makes the
            // reference unqualified here.
            return token.Type == TokenType.TableNameSingle
                ? token.Text.Trim('\'')
                : null;
        }
        return null;
    }

    private enum RefAction
    {
        Rewrite,
        SkipAmbiguous,
        LeaveSilently,
    }

    public sealed record RewriteResult(string? Expression, int Rewritten, int SkippedAmbiguous)
    {
        /// <summary>
        /// Changed counts only rewrites; skipped references alone never mark the expression
        /// changed.
        /// </summary>
        public bool Changed => Rewritten > 0;
    }
}
