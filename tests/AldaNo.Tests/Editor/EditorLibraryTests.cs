/*
 * Exercises the SemanticScript editor library through its static entry points: lexers, completion,
 * hover, formatting, bracket matching, comment toggling, auto-indent and text search. Several
 * checks chain these calls: DAX lexer tokens feed the bracket matcher and the delimiter checker.
 * Completion and the column hover read model names and types through an IEditorContext, and
 * SalesContext supplies fixed answers so each expected label traces back to one of its methods.
 */
using SemanticScript.Core;
using SemanticScript.Core.Completion;
using SemanticScript.Core.Editing;
using SemanticScript.Core.Formatter;
using SemanticScript.Core.Hover;
using SemanticScript.Core.Lexer;

namespace AldaNo.Tests.Editor;

/// <summary>The editor library's jobs (N1–N7) through its public calls.</summary>
public class EditorLibraryTests
{
    /// <summary>A caller's model data: one table with one column and one measure.</summary>
    private sealed class SalesContext : IEditorContext
    {
        public IReadOnlyList<string> GetTableNames() => ["Sales"];
        /// <summary>
        /// Any table other than Sales has no columns, so completion after a Sales bracket can offer
        /// only Amount.
        /// </summary>
        public IReadOnlyList<string> GetColumnNames(string tableName) => tableName == "Sales" ? ["Amount"] : [];
        public IReadOnlyList<string> GetMeasureNames(string? tableName = null) => ["Total Sales"];
        public IReadOnlyList<string>? GetVariablesInScope(string documentText, int caretPosition) => null;
        public IReadOnlyList<string> GetMQueryNames() => ["SalesQuery"];
        /// <summary>
        /// Every column reports DateTime. That is why the hover on Sales[Amount] shows a Date Time
        /// label although the column holds amounts.
        /// </summary>
        public DaxDataType GetColumnType(string tableName, string columnName) => DaxDataType.DateTime;
    }

    [Fact]
    public void Lexers_cover_every_character_and_classify_dax_m_and_tmdl()
    {
        const string dax = "SUM('Sales'[Amount]) // total\n/* x */ + dt\"2024-01-01\"";
        var tokens = DaxLexer.Tokenize(dax);
        // Joining the token texts must give back the input exactly, so the lexer drops no
        // character, comment or whitespace.
        Assert.Equal(dax, string.Concat(tokens.Select(t => t.Text)));
        Assert.Contains(tokens, t => t.Type == TokenType.DaxFunction && t.Text == "SUM");
        Assert.Contains(tokens, t => t.Type == TokenType.DaxTableRef && t.Text == "'Sales'");
        Assert.Contains(tokens, t => t.Type == TokenType.DaxColumnRef && t.Text == "[Amount]");
        Assert.Contains(tokens, t => t.Type == TokenType.DaxComment && t.Text == "// total");
        Assert.Contains(tokens, t => t.Type == TokenType.DaxBlockComment);
        Assert.Contains(tokens, t => t.Type == TokenType.DaxDateLiteral);

        const string m = "let #\"My Step\" = #date(2024,1,1) // c\nin 1";
        var mTokens = MLexer.Tokenize(m);
        // The same round-trip rule holds for M, including the quoted identifier and the trailing
        // comment.
        Assert.Equal(m, string.Concat(mTokens.Select(t => t.Text)));
        Assert.Contains(mTokens, t => t.Type == TokenType.MKeyword && t.Text == "let");
        Assert.Contains(mTokens, t => t.Type == TokenType.MQuotedIdentifier && t.Text == "#\"My Step\"");
        Assert.Contains(mTokens, t => t.Type == TokenType.MComment);

        const string tmdl = "table Sales\n\tmeasure 'Total' = SUM(Sales[Amount])\n";
        var tmdlTokens = TmdlLexer.Tokenize(tmdl);
        Assert.Contains(tmdlTokens, t => t.Type == TokenType.TmdlObjectType && t.Text == "table");
        // DAX after the equals sign inside TMDL is tokenized with DAX token types, so SUM comes
        // back as a DaxFunction.
        Assert.Contains(tmdlTokens, t => t.Type == TokenType.DaxFunction && t.Text == "SUM");
    }

    [Fact]
    public void A_range_a_colon_in_a_measure_name_and_an_expression_definition_are_split()
    {
        // The range operator stays one token, instead of being read as the number 1. followed by
        // .10.
        Assert.Equal(["1", "..", "10"], MLexer.Tokenize("1..10").Select(t => t.Text));

        // The colon inside the quoted measure name must not end the name, so the DAX after the
        // equals sign is still recognized.
        var measure = TmdlLexer.Tokenize("table Sales\n\tmeasure 'Ratio: A' = SUM(Sales[Amount])\n");
        Assert.Contains(measure, t => t.Type == TokenType.TmdlObjectType && t.Text == "measure");
        Assert.Contains(measure, t => t.Type == TokenType.DaxFunction && t.Text == "SUM");

        // An expression declaration yields an object-name token for its name and a separate equals
        // token.
        var expression = TmdlLexer.Tokenize("expression Server = \"localhost\"\n");
        Assert.Contains(expression, t => t.Type == TokenType.TmdlObjectName && t.Text == "Server");
        Assert.Contains(expression, t => t.Type == TokenType.TmdlEquals);
    }

    [Fact]
    public void Dax_string_keeps_an_escaped_quote_and_a_comment_keeps_its_bracket()
    {
        var tokens = DaxLexer.Tokenize("\"a\"\"b\" & \"c\" // ) [");
        // The doubled quote is an escape inside the string, so the first token spans both halves
        // instead of ending at the second quote.
        Assert.Equal("\"a\"\"b\"", tokens[0].Text);
        Assert.Equal(TokenType.DaxString, tokens[0].Type);
        // The parenthesis and bracket inside the line comment are not delimiters, so no offset is
        // reported as unmatched.
        Assert.Empty(DelimiterBalanceChecker.FindUnmatchedOffsets(tokens));
    }

    [Fact]
    public void Completions_offer_the_context_measures_columns_and_functions()
    {
        var context = new SalesContext();
        // In every call the caret offset equals the text length, so the engine completes the
        // fragment just before the caret.
        var measures = CompletionEngine.GetCompletions("[Tot", 4, EditorMode.Dax, EmbeddedLanguage.None, context);
        // Only the start of the insert text is checked, so extra characters after the measure name
        // still pass.
        Assert.Contains(measures, c => c.Label == "Total Sales" && c.InsertText.StartsWith("Total Sales"));

        var columns = CompletionEngine.GetCompletions("'Sales'[", 8, EditorMode.Dax, EmbeddedLanguage.None, context);
        Assert.Contains(columns, c => c.Label == "Amount");
        // A lone quote before the bracket names no table.
        Assert.NotNull(CompletionEngine.GetCompletions("'[", 2, EditorMode.Dax, EmbeddedLanguage.None, context));

        var functions = CompletionEngine.GetCompletions("CALCULA", 7, EditorMode.Dax, EmbeddedLanguage.None, context);
        Assert.Contains(functions, c => c.Label == "CALCULATE");

        var m = CompletionEngine.GetCompletions("Table.Sel", 9, EditorMode.M, EmbeddedLanguage.None, context);
        Assert.Contains(m, c => c.Label.StartsWith("Table.Select"));
    }

    [Fact]
    public void Hover_describes_a_dax_function_and_a_typed_column()
    {
        // Offset 2 lies inside SUMX, and no context is passed because a built-in function needs
        // none.
        var function = HoverEngine.GetHoverInfo("SUMX(Sales, 1)", 2, EditorMode.Dax, null);
        Assert.NotNull(function);
        Assert.Equal("SUMX", function!.Title);
        Assert.NotNull(function.Signature);

        // Offset 10 lies inside [Amount], and the type label comes from the context's
        // GetColumnType.
        var column = HoverEngine.GetHoverInfo("'Sales'[Amount]", 10, EditorMode.Dax, new SalesContext());
        Assert.NotNull(column);
        Assert.Equal("Date Time", column!.DataTypeLabel);
    }

    [Fact]
    public void Format_engine_formats_dax_m_and_tmdl()
    {
        var dax = FormatEngine.Format("calculate(sum(Sales[Amount]),filter(Sales,Sales[Amount]>1))", EditorMode.Dax);
        // Only the upper-cased function name, SUM and a line break are checked, not the exact
        // layout.
        Assert.StartsWith("CALCULATE(", dax);
        Assert.Contains("SUM", dax);
        Assert.Contains("\n", dax);

        // Carriage returns become plain newlines and trailing spaces are dropped, while the M
        // indentation is kept.
        Assert.Equal("let\n    a = 1\nin\n    a", FormatEngine.Format("let\r\n    a = 1   \r\nin\n    a", EditorMode.M));
        Assert.Contains("table Sales", FormatEngine.Format("TABLE Sales\n", EditorMode.Tmdl));
        // TMSL text that is already laid out comes back unchanged.
        Assert.Equal("{ \"a\" : 1 }", FormatEngine.Format("{ \"a\" : 1 }", EditorMode.Tmsl));
    }

    [Fact]
    public void Brackets_match_nested_pairs_and_flag_an_unbalanced_one()
    {
        const string text = "IF((1), 2)";
        var tokens = DaxLexer.Tokenize(text);
        // In "IF((1), 2)" the outer open is at 2, the inner open at 3, the inner close at 5 and
        // the outer close at 9. Caret 4, just after the inner open, gives pair 3–5. Caret 10, just
        // after the outer close, gives pair 2–9.
        Assert.Equal(new BracketPair(3, 5), BracketMatcher.FindMatchAt(tokens, 4));
        Assert.Equal(new BracketPair(2, 9), BracketMatcher.FindMatchAt(tokens, 10));

        var unbalanced = DelimiterBalanceChecker.FindUnmatchedOffsets(DaxLexer.Tokenize("SUM((1)"));
        // In "SUM((1)" the open at 4 closes at 6, which leaves the open at 3 as the only unmatched
        // offset.
        Assert.Equal([3], unbalanced);
    }

    [Fact]
    public void Line_comments_toggle_and_enter_indents_inside_a_block()
    {
        // The selection from 0 to 4 touches both lines. The marker on the second line goes after
        // its leading spaces.
        var commented = LineCommentToggler.Comment("a\n  b", 0, 4);
        Assert.Equal("// a\n  // b", commented.Text);
        // Uncommenting with the selection that Comment returned restores the original text
        // exactly.
        Assert.Equal("a\n  b", LineCommentToggler.Uncomment(commented.Text, commented.SelectionStart, commented.SelectionEnd).Text);

        var enter = AutoIndenter.InsertNewLine("\tf()", 3, 3);
        // The caret sits between the parentheses of a line indented by one tab. The new line gets
        // one extra tab, and the close moves to its own line at the old indent.
        Assert.Equal("\tf(\n\t\t\n\t)", enter.Text);
        // Tab, f, open parenthesis, newline and two tabs put the caret at 6.
        Assert.Equal(6, enter.CaretOffset);
    }

    [Fact]
    public void Find_and_replace_walks_and_replaces_matches()
    {
        const string text = "Sales sales SALES";
        // Ignoring case, the matches start at 0, 6 and 12. With case, only the lowercase word at 6
        // matches.
        Assert.Equal([0, 6, 12], TextSearcher.FindMatches(text, "sales", caseSensitive: false));
        var matches = TextSearcher.FindMatches(text, "sales", caseSensitive: true);
        Assert.Equal([6], matches);
        // The result is an index into the match list, and here 1 stands for the match at offset 6.
        Assert.Equal(1, TextSearcher.NextMatchIndex([0, 6, 12], 1, forward: true));
        // This replaces the five characters at offset 6, the lowercase word.
        Assert.Equal("Sales x SALES", TextSearcher.ReplaceAt(text, 6, 5, "x"));
        // ReplaceAll returns the new text together with the number of replacements, three here.
        Assert.Equal(("y y y", 3), TextSearcher.ReplaceAll(text, "sales", "y", caseSensitive: false));
    }
}
