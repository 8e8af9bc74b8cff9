using SemanticScript.Core.Completion;
using SemanticScript.Core.Lexer;
using SemanticScript.Core.Catalog;

namespace SemanticScript.Core.Hover;

/// <summary>
/// Produces hover tooltip content (function signature, field type, description) for the symbol
/// under the editor cursor.
/// </summary>
public static class HoverEngine
{
    /// <summary>
    /// Returns hover details for the token spanning <paramref name="offset"/>, or <c>null</c> when
    /// the cursor is not over a hover-able symbol (punctuation, whitespace, an unknown identifier, or
    /// an out-of-range offset).
    /// </summary>
    /// <param name="documentText">The full document text.</param>
    /// <param name="offset">The zero-based cursor offset.</param>
    /// <param name="mode">Which language to lex the document as.</param>
    /// <param name="context">Reference-data provider for resolving tables, columns, and semantic models.
    /// Pass <see cref="NullEditorContext.Instance"/> (or <c>null</c>) when none is available.</param>
    public static HoverInfo? GetHoverInfo(string documentText, int offset, EditorMode mode, IEditorContext? context)
    {
        // An offset equal to the length is out of range, so a cursor at the very end of the
        // document gets no hover.
        if (string.IsNullOrEmpty(documentText) || offset < 0 || offset >= documentText.Length)
            return null;

        // Any other mode is lexed as DAX.
        var tokens = mode switch
        {
            EditorMode.Dax => DaxLexer.Tokenize(documentText),
            EditorMode.Tmdl => TmdlLexer.Tokenize(documentText),
            EditorMode.M => MLexer.Tokenize(documentText),
            _ => DaxLexer.Tokenize(documentText)
        };

        var idx = FindTokenIndex(tokens, offset);
        if (idx < 0) return null;
        var token = tokens[idx];
        context ??= NullEditorContext.Instance;

        return token.Type switch
        {
            TokenType.DaxFunction => DaxFunctionHover(token),
            TokenType.MFunction => MFunctionHover(token),
            TokenType.DaxTableRef => TableHover(token, context),
            TokenType.DaxColumnRef => ColumnOrMeasureHover(tokens, idx, context),
            _ => null
        };
    }

    private static HoverInfo? DaxFunctionHover(Token token)
    {
        // DAX names are looked up upper-cased, while M names are looked up exactly as typed.
        return DaxFunctionCatalog.ByName.TryGetValue(token.Text.ToUpperInvariant(), out var function)
            ? new HoverInfo(HoverKind.Function, function.Name, null, function.Description, function.Signature,
                token.StartIndex, token.Text.Length)
            : null;
    }

    private static HoverInfo? MFunctionHover(Token token)
    {
        return MKeywordCatalog.ByName.TryGetValue(token.Text, out var function)
            ? new HoverInfo(HoverKind.Function, function.Name, null, function.Description, function.Signature,
                token.StartIndex, token.Text.Length)
            : null;
    }

    private static HoverInfo? TableHover(Token token, IEditorContext context)
    {
        var table = ResolveTableName(StripQuotes(token.Text), context);
        if (table is null) return null;
        var description = context.GetTableDescription(table);
        // A table without a description gets no tooltip.
        if (description is null) return null;
        return new HoverInfo(HoverKind.Table, table, null, description, null, token.StartIndex, token.Text.Length);
    }

    /// <summary>
    /// Resolves a DAX identifier token, scanning backwards for an enclosing <c>'Table'</c> or <c>Table[</c>
    /// reference to determine whether the token names a column, a measure in that table, or a global measure.
    /// </summary>
    private static HoverInfo? ColumnOrMeasureHover(IReadOnlyList<Token> tokens, int index, IEditorContext context)
    {
        var token = tokens[index];
        var name = StripBrackets(token.Text);
        if (name.Length == 0) return null;

        string? table = null;
        // Only whitespace and newlines may sit between the table reference and the identifier; any
        // other preceding token makes the name unqualified. A qualifier that names no known table
        // also leaves table null.
        for (var i = index - 1; i >= 0; i--)
        {
            var type = tokens[i].Type;
            if (type is TokenType.Whitespace or TokenType.Newline) continue;
            if (type != TokenType.DaxTableRef) break;
            table = ResolveTableName(StripQuotes(tokens[i].Text), context);
            break;
        }

        // With a resolved table, a column wins over a measure of the same name, and no other table
        // is searched.
        if (table is not null)
        {
            var column = ColumnHover(table, name, context, token);
            if (column is not null) return column;
            var tableMeasure = FindName(context.GetMeasureNames(table), name);
            if (tableMeasure is not null) return MeasureHover(tableMeasure, context, token);
            return null;
        }

        // Unqualified names try global measures before any column.
        var global = FindName(context.GetMeasureNames(null), name);
        if (global is not null) return MeasureHover(global, context, token);

        // No table context: fall back to the active table, then any loaded table.
        var active = context.GetActiveTableName();
        if (active is not null)
        {
            var column = ColumnHover(active, name, context, token);
            if (column is not null) return column;
        }

        // The first table in GetTableNames order whose matching column has a type or description
        // wins. The active table may be checked a second time here.
        foreach (var candidate in context.GetTableNames())
        {
            var column = ColumnHover(candidate, name, context, token);
            if (column is not null) return column;
        }

        return null;
    }

    private static HoverInfo? ColumnHover(string table, string name, IEditorContext context, Token token)
    {
        var column = FindName(context.GetColumnNames(table), name);
        if (column is null) return null;
        var dataType = DataTypeLabel(context.GetColumnType(table, column));
        var description = context.GetColumnDescription(table, column);
        // A match with neither type nor description returns null, so the caller keeps searching.
        if (dataType is null && description is null) return null;
        return new HoverInfo(HoverKind.Column, $"{table}[{column}]", dataType, description, null,
            token.StartIndex, token.Text.Length);
    }

    private static HoverInfo? MeasureHover(string measure, IEditorContext context, Token token)
    {
        var dataType = DataTypeLabel(context.GetMeasureType(measure));
        var description = context.GetMeasureDescription(measure);
        if (dataType is null && description is null) return null;
        return new HoverInfo(HoverKind.Measure, $"[{measure}]", dataType, description, null,
            token.StartIndex, token.Text.Length);
    }

    private static string? ResolveTableName(string typed, IEditorContext context)
    {
        return typed.Length == 0 ? null : FindName(context.GetTableNames(), typed);
    }

    /// <summary>
    /// Returns the stored spelling of the first case-insensitive match, so the tooltip shows the
    /// model's casing rather than the typed text.
    /// </summary>
    private static string? FindName(IReadOnlyList<string> names, string typed)
    {
        foreach (var name in names)
        {
            if (string.Equals(name, typed, StringComparison.OrdinalIgnoreCase))
                return name;
        }
        return null;
    }

    private static string? DataTypeLabel(DaxDataType type)
    {
        // Unknown returns null, so the tooltip leaves out the type.
        if (type == DaxDataType.Unknown) return null;
        // CamelCase the enum name into a readable label, e.g. "DateTime" -> "Date Time", "String" -> "String".
        var name = type.ToString();
        var sb = new System.Text.StringBuilder(name.Length + 2);
        for (var i = 0; i < name.Length; i++)
        {
            if (i > 0 && char.IsUpper(name[i])) sb.Append(' ');
            sb.Append(name[i]);
        }
        return sb.ToString();
    }

    private static string StripQuotes(string text)
    {
        // 'Sales' becomes Sales, and an unclosed 'Sales also becomes Sales through the leading
        // trim.
        return text.Length >= 2 && text[0] == '\'' && text[^1] == '\''
            ? text[1..^1]
            : text.TrimStart('\'');
    }

    /// <summary>
    /// [Total] and [Total both give Total, while [] gives an empty name, which ColumnOrMeasureHover
    /// rejects.
    /// </summary>
    private static string StripBrackets(string text)
    {
        var start = text.StartsWith('[') ? text[1..] : text;
        return start.EndsWith(']') ? start[..^1] : start;
    }

    /// <summary>
    /// Relies on tokens being in ascending StartIndex order and stops at the first one that starts
    /// past the offset. An offset in a gap between tokens, or on a zero-length token, yields -1.
    /// </summary>
    private static int FindTokenIndex(IReadOnlyList<Token> tokens, int offset)
    {
        for (var i = 0; i < tokens.Count; i++)
        {
            if (tokens[i].StartIndex > offset)
                break;
            if (offset < tokens[i].StartIndex + tokens[i].Text.Length)
                return i;
        }
        return -1;
    }
}
