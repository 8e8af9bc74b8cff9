/*
 * Computes completion suggestions for DAX, Power Query M and TMDL text at a caret position.
 * GetCompletions picks one language branch from the editor mode and embedded language. That branch
 * inspects the text before the caret and yields candidates from static catalogs or from
 * IEditorContext model metadata. The results are merged, sorted by priority then label, and
 * capped. TryGetOpenReference and GetTableBeforeBracket locate an unfinished bracket or quote
 * reference, and GetWordPrefix supplies the identifier fragment used for filtering; no state is
 * kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SemanticScript.Core.Catalog;
using SemanticScript.Core.Lexer;

namespace SemanticScript.Core.Completion;

public static class CompletionEngine
{
    public static IReadOnlyList<CompletionItem> GetCompletions(
        string documentText,
        int caretOffset,
        EditorMode mode,
        EmbeddedLanguage embeddedLanguage,
        IEditorContext? context = null)
    {
        // Falls back to the empty context so the branches can call it without null checks; with
        // it, DAX bracket and quote completions produce nothing.
        context ??= NullEditorContext.Instance;

        var items = new List<CompletionItem>();

        // A TMDL document selects DAX or M when the caret lies in an embedded expression, and TMDL
        // keywords only when no embedded language is set; any other combination returns an empty
        // list.
        bool isDax = mode == EditorMode.Dax ||
                     (mode == EditorMode.Tmdl && embeddedLanguage == EmbeddedLanguage.Dax);
        bool isM = mode == EditorMode.M ||
                   (mode == EditorMode.Tmdl && embeddedLanguage == EmbeddedLanguage.M);
        bool isTmdl = mode == EditorMode.Tmdl &&
                      embeddedLanguage == EmbeddedLanguage.None;

        string? wordPrefix = GetWordPrefix(documentText, caretOffset);

        char? trigger = caretOffset > 0 ? documentText[caretOffset - 1] : null;

        if (isDax)
            items.AddRange(GetDaxCompletions(documentText, caretOffset, wordPrefix, trigger, context));
        else if (isM)
            items.AddRange(GetMCompletions(documentText, caretOffset, wordPrefix, trigger, context));
        else if (isTmdl)
            items.AddRange(GetTmdlCompletions(documentText, caretOffset, wordPrefix, trigger, context));

        // Lower Priority sorts first, so prefix matches (0, or -1 for DAX variables) come before
        // substring matches; ties break by label, and at most 200 items are returned.
        return items
            .OrderBy(x => x.Priority)
            .ThenBy(x => x.Label)
            .Take(200)
            .ToList();
    }

    /// <summary>
    /// Tries DAX contexts in order and returns after the first that applies: naming a new VAR (no
    /// suggestions), an open [ reference (columns and measures), an open ' reference (tables),
    /// otherwise the word prefix (variables, functions, keywords).
    /// </summary>
    private static IEnumerable<CompletionItem> GetDaxCompletions(
        string doc, int caret, string? prefix, char? trigger, IEditorContext ctx)
    {
        var textBefore = doc[..caret];

        // Typing the name after VAR, e.g. "VAR tot", defines a new identifier, so nothing is
        // suggested.
        if (Regex.IsMatch(textBefore, @"\bVAR\s+\w*$", RegexOptions.IgnoreCase))
            yield break;

        // Checked before quotes so that "'Sales'[Am" completes columns of Sales rather than table
        // names.
        if (TryGetOpenReference(textBefore, '[', ']', out int bracketStart, out string bracketPartial))
        {
            // The slice keeps the '[' itself because GetTableBeforeBracket expects it as the last
            // character.
            string? qualifiedTable = GetTableBeforeBracket(textBefore[..(bracketStart + 1)]);
            if (qualifiedTable is not null)
            {
                foreach (var col in ctx.GetColumnNames(qualifiedTable))
                {
                    // An empty partial (just typed "[") matches every column as a prefix match.
                    bool exact = col.StartsWith(bracketPartial, StringComparison.OrdinalIgnoreCase);
                    // Prefix matches get priority 0 and substring-only matches get 2; the insert
                    // text adds the closing bracket.
                    if (exact || col.Contains(bracketPartial, StringComparison.OrdinalIgnoreCase))
                        yield return new CompletionItem(col, col + "]", CompletionKind.Column, qualifiedTable, null, exact ? 0 : 2);
                }
            }
            else
            {
                var activeTable = ctx.GetActiveTableName();
                var localCols = activeTable is null
                    ? Array.Empty<string>()
                    : ctx.GetColumnNames(activeTable);

                // An unqualified bracket prefers the active table's columns, and only when there
                // are none does it offer every table's columns, each tagged with its own table.
                var candidates = localCols.Count > 0
                    ? localCols.Select(c => (Col: c, Table: activeTable!))
                    : ctx.GetTableNames().SelectMany(t => ctx.GetColumnNames(t).Select(c => (Col: c, Table: t)));

                foreach (var (col, table) in candidates)
                {
                    bool exact = col.StartsWith(bracketPartial, StringComparison.OrdinalIgnoreCase);
                    if (exact || col.Contains(bracketPartial, StringComparison.OrdinalIgnoreCase))
                        yield return new CompletionItem(col, col + "]", CompletionKind.Column, table, null, exact ? 0 : 2);
                }

                // Measures rank 1 or 3, just behind columns of the same match quality.
                foreach (var m in ctx.GetMeasureNames())
                {
                    bool exact = m.StartsWith(bracketPartial, StringComparison.OrdinalIgnoreCase);
                    if (exact || m.Contains(bracketPartial, StringComparison.OrdinalIgnoreCase))
                        yield return new CompletionItem(m, m + "]", CompletionKind.Measure, "measure", null, exact ? 1 : 3);
                }
            }
            yield break;
        }

        // With the apostrophe as both opener and closer, an unpaired apostrophe on the current
        // line means a table name is being typed.
        if (TryGetOpenReference(textBefore, '\'', '\'', out int quoteStart, out string quotePartial))
        {
            foreach (var table in ctx.GetTableNames())
            {
                bool exact = table.StartsWith(quotePartial, StringComparison.OrdinalIgnoreCase);
                if (exact || table.Contains(quotePartial, StringComparison.OrdinalIgnoreCase))
                    yield return new CompletionItem(table, table + "'", CompletionKind.Table, null, null, exact ? 0 : 1);
            }
            yield break;
        }

        // Without a word fragment at the caret, no free-standing suggestions are offered.
        if (prefix != null && prefix.Length > 0)
        {
            var vars = ctx.GetVariablesInScope(doc, caret);
            if (vars is not null)
            {
                foreach (var v in vars)
                {
                    bool exact = v.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
                    if (exact || v.Contains(prefix, StringComparison.OrdinalIgnoreCase))
                        yield return new CompletionItem(v, v, CompletionKind.Variable, "VAR", null, exact ? -1 : 1);
                }
            }

            foreach (var fn in DaxFunctionCatalog.AllFunctions)
            {
                bool exact = fn.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
                if (exact || fn.Name.Contains(prefix, StringComparison.OrdinalIgnoreCase))
                    yield return new CompletionItem(fn.Name, fn.Name, CompletionKind.DaxFunction, fn.Signature, fn.Description, exact ? 0 : 1);
            }

            foreach (var kw in new[] { "VAR", "RETURN", "IF", "THEN", "ELSE", "IN", "TRUE", "FALSE", "BLANK", "NOT", "AND", "OR" })
            {
                bool exact = kw.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
                if (exact || kw.Contains(prefix, StringComparison.OrdinalIgnoreCase))
                    yield return new CompletionItem(kw, kw, CompletionKind.DaxKeyword, null, null, exact ? 0 : 1);
            }
        }
    }

    /// <summary>
    /// After #" this lists query names; otherwise it needs a word prefix and filters built-in
    /// functions, keywords and type keywords.
    /// </summary>
    private static IEnumerable<CompletionItem> GetMCompletions(
        string doc, int caret, string? prefix, char? trigger, IEditorContext ctx)
    {
        var textBefore = doc[..caret];

        // #" opens an M quoted identifier, and the insert text supplies the closing quote.
        if (textBefore.EndsWith("#\""))
        {
            foreach (var step in ctx.GetMQueryNames())
                yield return new CompletionItem(step, step + "\"", CompletionKind.MQueryStep, null, null, 0);
            yield break;
        }

        if (prefix == null || prefix.Length == 0) yield break;

        foreach (var fn in MKeywordCatalog.BuiltInFunctions)
        {
            // Unlike the DAX branch, M matching is ordinal and case-sensitive, so a lower-case
            // prefix does not match a capitalised name.
            bool exact = fn.Name.StartsWith(prefix, StringComparison.Ordinal);
            bool contains = !exact && fn.Name.Contains(prefix, StringComparison.Ordinal);
            if (exact || contains)
                yield return new CompletionItem(fn.Name, fn.Name, CompletionKind.MFunction, fn.Signature, fn.Description, exact ? 0 : 1);
        }

        foreach (var kw in MKeywordCatalog.Keywords)
        {
            bool exact = kw.StartsWith(prefix, StringComparison.Ordinal);
            bool contains = !exact && kw.Contains(prefix, StringComparison.Ordinal);
            if (exact || contains)
                yield return new CompletionItem(kw, kw, CompletionKind.MKeyword, null, null, exact ? 0 : 1);
        }

        foreach (var ty in MKeywordCatalog.TypeKeywords)
        {
            bool exact = ty.StartsWith(prefix, StringComparison.Ordinal);
            bool contains = !exact && ty.Contains(prefix, StringComparison.Ordinal);
            if (exact || contains)
                yield return new CompletionItem(ty, ty, CompletionKind.MTypeKeyword, null, null, exact ? 0 : 1);
        }
    }

    /// <summary>
    /// Looks only at the current line. A "name: value" line whose property has catalog enum values
    /// yields those values; otherwise indentation chooses between top-level object types (indent 0)
    /// and property names.
    /// </summary>
    private static IEnumerable<CompletionItem> GetTmdlCompletions(
        string doc, int caret, string? prefix, char? trigger, IEditorContext ctx)
    {
        // LastIndexOf returns -1 on the first line, so adding 1 gives a line start of 0 there too.
        var lineStart = doc.LastIndexOf('\n', Math.Max(0, caret - 1)) + 1;
        var lineText = doc[lineStart..caret];
        int indent = 0;
        foreach (char c in lineText)
        {
            if (c == ' ' || c == '\t') indent++;
            else break;
        }

        // E.g. "  dataType: in" gives propName "dataType" and valuePrefix "in"; whitespace after
        // the colon is excluded from the value.
        var propMatch = Regex.Match(lineText, @"^\s*(\w+)\s*:\s*(.*)$");
        if (propMatch.Success)
        {
            var propName = propMatch.Groups[1].Value;
            var valuePrefix = propMatch.Groups[2].Value;
            // A property with no catalog enum list falls through to the indentation-based
            // suggestions below.
            if (TmdlKeywordCatalog.EnumValuesByProperty.TryGetValue(propName, out var enumVals))
            {
                foreach (var v in enumVals)
                {
                    bool exact = v.StartsWith(valuePrefix, StringComparison.OrdinalIgnoreCase);
                    if (exact || v.Contains(valuePrefix, StringComparison.OrdinalIgnoreCase))
                        yield return new CompletionItem(v, v, CompletionKind.TmdlEnumValue, propName, null, exact ? 0 : 1);
                }
                yield break;
            }
        }

        if (indent == 0)
        {
            foreach (var ot in TmdlKeywordCatalog.ObjectTypes)
            {
                bool exact = ot.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
                bool contains = !exact && ot.Contains(prefix, StringComparison.OrdinalIgnoreCase);
                // An empty prefix lists every object type.
                if (exact || contains || prefix.Length == 0)
                    yield return new CompletionItem(ot, ot, CompletionKind.TmdlObjectType, null, null, exact ? 0 : 1);
            }
        }
        else
        {
            foreach (var prop in TmdlKeywordCatalog.PropertyNames)
            {
                bool exact = prop.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
                bool contains = !exact && prop.Contains(prefix, StringComparison.OrdinalIgnoreCase);
                if (exact || contains || prefix.Length == 0)
                    yield return new CompletionItem(prop, prop, CompletionKind.TmdlProperty, null, null, exact ? 0 : 1);
            }
        }
    }

    /// <summary>
    /// Scans all text before the caret from left to right, tracking the last unclosed opener, and
    /// returns the opener's index and the text typed after it. Double-quoted string contents are
    /// ignored, and a newline cancels any open reference, so a reference never spans lines.
    /// Example: "SUM(Sales[Am" gives openIndex 9 and partial "Am".
    /// </summary>
    private static bool TryGetOpenReference(string textBefore, char open, char close,
        out int openIndex, out string partial)
    {
        openIndex = -1;
        partial = "";
        bool inQuote = false;

        for (int i = 0; i < textBefore.Length; i++)
        {
            char c = textBefore[i];
            if (c == '"') { inQuote = !inQuote; continue; }
            if (inQuote) continue;
            if (c == '\n') { openIndex = -1; continue; }

            if (open == close)
            {
                // With identical delimiters the first occurrence opens and the next one closes, so
                // "'My Table' + 'Oth" leaves the third apostrophe open.
                if (c == open)
                    openIndex = openIndex < 0 ? i : -1;
            }
            else
            {
                // A later '[' replaces an earlier unclosed one, and any ']' closes the reference.
                if (c == open) openIndex = i;
                else if (c == close) openIndex = -1;
            }
        }

        if (openIndex < 0) return false;
        partial = textBefore[(openIndex + 1)..];
        return true;
    }

    /// <summary>
    /// Takes text ending with '[' and returns the table named just before it. "'Sales Data'[" gives
    /// "Sales Data", "Sales[" gives "Sales", and "SUM([" gives null; null is also returned when the
    /// bracket is the first character.
    /// </summary>
    private static string? GetTableBeforeBracket(string textBefore)
    {
        int end = textBefore.Length - 1;
        if (end <= 0) return null;

        if (textBefore[end - 1] == '\'')
        {
            int closeQuote = end - 1;
            // Without an earlier apostrophe, openQuote stays -1 and the result is null.
            int openQuote = closeQuote > 0 ? textBefore.LastIndexOf('\'', closeQuote - 1) : -1;
            return openQuote >= 0 ? textBefore[(openQuote + 1)..closeQuote] : null;
        }

        int pos = end;
        // A bare table name is read as a run of letters, digits and underscores, so a name
        // containing spaces is found only when quoted.
        while (pos > 0 && (char.IsLetterOrDigit(textBefore[pos - 1]) || textBefore[pos - 1] == '_'))
            pos--;

        return pos < end ? textBefore[pos..end] : null;
    }


    /// <summary>
    /// Walks back from the caret over letters, digits, underscores and dots, so a dotted name such
    /// as "Table.Ad" stays one prefix. Returns an empty string when the preceding character is none
    /// of these.
    /// </summary>
    private static string? GetWordPrefix(string text, int caretOffset)
    {
        int end = caretOffset;
        int start = end;
        while (start > 0 && (char.IsLetterOrDigit(text[start - 1]) ||
                              text[start - 1] == '_' ||
                              text[start - 1] == '.'))
            start--;
        return text[start..end];
    }
}
