using System.Collections.Generic;
using System.Linq;
using System.Text;
using SemanticScript.Core.Lexer;

namespace SemanticScript.Core.Formatter;

/// <summary>
/// Structural DAX pretty-printer.
///
/// Re-shapes a DAX expression's *application structure* — function-argument
/// lists — rather than being a flat token-walk. Every parenthesised group is
/// parsed into its comma-separated arguments, and a group is then emitted
/// either <b>inline</b> (fits comfortably on one line) or <b>broken</b>
/// (one argument per line, indented).
///
/// VAR / RETURN start new lines, keywords and functions are normalised for
/// casing, and tokens are separated from their neighbours with sensible spacing.
/// </summary>
internal static class DaxStructuralFormatter
{
    /// <summary>Per-level indentation.</summary>
    private const string IndentUnit = "    ";

    // ---- Entry point ----------------------------------------------------

    public static string Format(string source, FormatterOptions options)
    {
        if (string.IsNullOrEmpty(source))
            return source;

        // Source whitespace and line breaks are dropped here, so all layout is rebuilt from
        // Separator, Indent and the group rules. Blank lines from the input are not kept, but
        // comment tokens are.
        var tokens = DaxLexer.Tokenize(source)
            .Where(t => t.Type is not (TokenType.DaxWhitespace or TokenType.DaxNewline))
            .ToList();

        var printer = new Printer(options);
        var nodes = printer.Parse(tokens);
        string result = printer.EmitTopLevel(nodes);

        if (options.TrimTrailingWhitespace)
            result = TrimTrailingWhitespace(result);

        return result;
    }

    private static string TrimTrailingWhitespace(string text)
    {
        text = text.Replace("\r\n", "\n").Replace('\r', '\n');
        var lines = text.Split('\n');
        for (int i = 0; i < lines.Length; i++)
            lines[i] = lines[i].TrimEnd();

        return string.Join('\n', lines);
    }

    // ---- AST -------------------------------------------------------------

    private abstract class Node { }

    /// <summary>A leaf token (identifier, keyword, operator, number, string, comment…).</summary>
    private sealed class Tok : Node
    {
        public Token Token { get; }
        public Tok(Token token) => Token = token;
    }

    /// <summary>
    /// A parenthesised group. <see cref="Args"/> holds one node-list per
    /// comma-separated argument; an empty group <c>()</c> has no lists.
    /// </summary>
    private sealed class Grp : Node
    {
        public Token Open { get; }
        public List<List<Node>> Args { get; }
        public Token? Close { get; }

        public Grp(Token open, List<List<Node>> args, Token? close)
        {
            Open = open;
            Args = args;
            Close = close;
        }
    }

    // ---- Parser + Printer ------------------------------------------------

    /// <summary>
    /// Keywords that are written like function calls, so no space is put
    /// between them and their opening <c>(</c>.
    /// </summary>
    private static readonly HashSet<string> CallLikeKeywords = new(StringComparer.OrdinalIgnoreCase)
    {
        "IF", "BLANK", "NOT", "TRUE", "FALSE"
    };

    /// <summary>
    /// Tokenises-to-tree: builds the <see cref="Node"/> tree from a flat token
    /// stream, then emits it as a string.
    /// </summary>
    private sealed class Printer
    {
        private readonly FormatterOptions _options;
        private List<Token> _tokens = new();
        private int _pos;

        public Printer(FormatterOptions options) => _options = options;

        // ---- Parse -------------------------------------------------------

        /// <summary>
        /// Parses a flat token list into a node tree. <c>(</c> opens a
        /// <see cref="Grp"/>; an unmatched <c>)</c> is left as a plain token.
        /// </summary>
        public List<Node> Parse(List<Token> tokens)
        {
            _tokens = tokens;
            _pos = 0;

            var nodes = new List<Node>();
            while (_pos < _tokens.Count)
            {
                var token = _tokens[_pos];
                if (token.Type == TokenType.DaxParenOpen)
                {
                    nodes.Add(ParseGroup());
                }
                else
                {
                    // At top level an unmatched ')' and any comma become plain tokens, because
                    // only '(' starts a group here.
                    nodes.Add(new Tok(token));
                    _pos++;
                }
            }
            return nodes;
        }

        /// <summary>Parses one <c>( … )</c> group, splitting its contents on commas.</summary>
        private Grp ParseGroup()
        {
            // The caller guarantees that the token at _pos is '('.
            var open = _tokens[_pos++]; // consume '('
            var args = new List<List<Node>>();

            // Empty group: "()"
            if (_pos < _tokens.Count && _tokens[_pos].Type == TokenType.DaxParenClose)
                return new Grp(open, args, _tokens[_pos++]);

            while (true)
            {
                // Arguments are split purely on commas. "f(a,)" gives a second, empty argument,
                // "f(,a)" gives an empty first one, and "f(a)" gives exactly one.
                args.Add(ParseArg());
                if (_pos < _tokens.Count && IsComma(_tokens[_pos]))
                {
                    _pos++;
                    continue;
                }
                break;
            }

            // When the input ends before ')', Close stays null. Last and EmitSeq then use the open
            // paren as the group's final token for spacing.
            Token? close = _pos < _tokens.Count && _tokens[_pos].Type == TokenType.DaxParenClose
                ? _tokens[_pos++]
                : null;

            return new Grp(open, args, close);
        }

        /// <summary>
        /// Parses one comma-separated argument: tokens up to the next top-level
        /// comma or the group's closing paren. Nested groups are descended into.
        /// </summary>
        private List<Node> ParseArg()
        {
            var items = new List<Node>();
            while (_pos < _tokens.Count)
            {
                var token = _tokens[_pos];
                // A ')' always ends the argument and is left for ParseGroup to consume. That is
                // what pops back out of nested groups.
                if (token.Type == TokenType.DaxParenClose || IsComma(token))
                    break;

                if (token.Type == TokenType.DaxParenOpen)
                    items.Add(ParseGroup());
                else
                {
                    items.Add(new Tok(token));
                    _pos++;
                }
            }
            return items;
        }

        // ---- Top-level emit -----------------------------------------------

        /// <summary>
        /// Emits the parsed tree. A new segment, and so a new line, is started
        /// before each <c>VAR</c>/<c>RETURN</c>; the segments are joined by newlines.
        /// </summary>
        public string EmitTopLevel(List<Node> nodes)
        {
            // Partition into segments at VAR / RETURN.
            var segments = new List<List<Node>>();
            var current = new List<Node>();
            foreach (var node in nodes)
            {
                // Only a VAR or RETURN at top level splits the input. One inside parentheses stays
                // part of its argument. The Count check stops a leading VAR from producing an
                // empty first segment.
                if (node is Tok { Token.Type: TokenType.DaxKeyword } t &&
                    (t.Token.Text.Equals("VAR", StringComparison.OrdinalIgnoreCase) ||
                     t.Token.Text.Equals("RETURN", StringComparison.OrdinalIgnoreCase)) &&
                    current.Count > 0)
                {
                    segments.Add(current);
                    current = new List<Node>();
                }
                current.Add(node);
            }
            if (current.Count > 0)
                segments.Add(current);

            // Segments are joined with a bare newline, so every VAR or RETURN line starts at
            // column 0.
            return string.Join("\n", segments.Select(EmitSegment));
        }

        /// <summary>
        /// Emits one VAR/RETURN-delimited segment. A leading <c>RETURN</c> is
        /// put on its own line and the expression that follows it is emitted
        /// on the next line, indented one level, by <see cref="EmitSeq"/>.
        /// </summary>
        private string EmitSegment(List<Node> segment)
        {
            if (segment.Count >= 1 &&
                segment[0] is Tok { Token.Type: TokenType.DaxKeyword } kw &&
                kw.Token.Text.Equals("RETURN", StringComparison.OrdinalIgnoreCase))
            {
                var rest = segment.GetRange(1, segment.Count - 1);
                if (rest.Count == 0)
                    return Text(kw.Token);

                // For example, "RETURN x" becomes "RETURN\n    x", and the expression is laid out
                // one level deep.
                return Text(kw.Token) + "\n" + Indent(1) + EmitSeq(rest, 1);
            }

            return EmitSeq(segment, 0);
        }

        // ---- Layout decisions ---------------------------------------------

        /// <summary>
        /// Whether a group should be exploded across lines. Broken when it has
        /// 3+ arguments, when any argument contains a comment or a nested group
        /// that breaks, or — having 2 arguments — when either argument's inline
        /// form is longer than the configured maximum.
        /// </summary>
        private bool GroupBreaks(Grp g)
        {
            int n = g.Args.Count;
            // Three or more arguments always break, whatever their length.
            if (n >= 3)
                return true;

            // ForcedSeq calls GroupBreaks recursively, so a comment or breaking group at any depth
            // breaks every group that encloses it.
            bool forced = g.Args.Any(ForcedSeq);
            if (n == 2)
            {
                // With the default limit of 7, an argument rendered as "Revenue" (7 chars) stays
                // inline, but "Revenues" (8 chars) breaks the group. The length is the inline
                // form, including nested parens and spacing.
                return forced
                    || InlineSeq(g.Args[0]).Length > _options.InlineArgMaxLength
                    || InlineSeq(g.Args[1]).Length > _options.InlineArgMaxLength;
            }

            // ≤1 argument: break only when a comment forces it.
            return forced;
        }

        /// <summary>True when a node (or any node nested within it) must break the line.</summary>
        private bool ForcedSeq(List<Node> nodes) => nodes.Any(node => node switch
        {
            Tok { Token.Type: TokenType.DaxComment } => true,
            Grp grp => GroupBreaks(grp),
            _ => false
        });

        /// <summary>Single-line rendering used for the fit test and inline groups.</summary>
        private string InlineSeq(List<Node> nodes)
        {
            var sb = new StringBuilder();
            Token? prev = null;
            foreach (var node in nodes)
            {
                // Spacing is decided between the previous node's last token and this node's first
                // token. For a group, that first token is its '('.
                sb.Append(Separator(prev, First(node)));
                // Nodes are only ever Tok or Grp, so the cast cannot meet another type.
                sb.Append(node is Grp grp ? InlineGroup(grp) : Text(((Tok)node).Token));
                prev = Last(node);
            }
            return sb.ToString();
        }

        private string InlineGroup(Grp g) =>
            "(" + string.Join(", ", g.Args.Select(InlineSeq)) + ")";

        /// <summary>Multi-line rendering of a node sequence at the given indent depth.</summary>
        private string EmitSeq(List<Node> nodes, int indent)
        {
            var sb = new StringBuilder();
            Token? prev = null;

            foreach (var node in nodes)
            {
                sb.Append(Separator(prev, First(node)));

                if (node is Grp grp)
                {
                    sb.Append(GroupBreaks(grp)
                        ? EmitBrokenGroup(grp, indent)
                        : InlineGroup(grp));
                    // The following token is spaced against the group's ')'. After a broken group,
                    // it continues on the same line as that ')'.
                    prev = grp.Close ?? grp.Open;
                    continue;
                }

                var tok = ((Tok)node).Token;
                sb.Append(Text(tok));

                if (tok.Type == TokenType.DaxComment)
                {
                    // Nothing may follow a line comment on its own line.
                    sb.Append('\n').Append(Indent(indent));
                    // Clearing prev stops Separator from adding a space at the start of the new
                    // line. A comment at the end of a sequence leaves trailing indent, which is
                    // stripped only when TrimTrailingWhitespace is on.
                    prev = null;
                }
                else
                {
                    prev = tok;
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Renders a group exploded one-argument-per-line: the open paren ends
        /// its line, each argument sits at indent+1, and the close paren goes back
        /// to the group's indent.
        /// </summary>
        private string EmitBrokenGroup(Grp g, int indent)
        {
            int inner = indent + 1;
            var sb = new StringBuilder();

            sb.Append("(\n");
            for (int i = 0; i < g.Args.Count; i++)
            {
                sb.Append(Indent(inner));

                // Leading style: put the comma at the start of the line. The first
                // argument takes none (there is nothing before it).
                if (_options.CommaStyle == DaxCommaStyle.Leading && i > 0)
                    sb.Append(", ");

                // Nested groups in the argument are laid out relative to inner, so each level adds
                // one IndentUnit.
                sb.Append(EmitSeq(g.Args[i], inner));

                // Trailing style: put the comma at the end of the line. The last
                // argument takes none (there is nothing after it).
                if (_options.CommaStyle == DaxCommaStyle.Trailing && i < g.Args.Count - 1)
                    sb.Append(',');

                sb.Append('\n');
            }
            // The ')' is always written here, even for a group whose Close is null.
            sb.Append(Indent(indent)).Append(')');

            return sb.ToString();
        }

        // ---- Spacing rules -------------------------------------------------

        /// <summary>
        /// Whitespace required between two adjacent nodes in expression context.
        /// <list type="bullet">
        ///   <item>before a comma: none</item>
        ///   <item>after a comma: one space</item>
        ///   <item>no space just inside a paren</item>
        ///   <item>no space between a function or call-like keyword and its <c>(</c>; one space before any other <c>(</c></item>
        ///   <item>no space between a table name and its column reference</item>
        /// </list>
        /// </summary>
        private static string Separator(Token? a, Token? b)
        {
            // A null neighbour means the start of a sequence or the token just after a comment.
            // Neither gets a leading space.
            if (a is null || b is null)
                return "";

            // The comma rules run before the paren rules, so ", (" keeps its space after the comma
            // even when '(' follows.
            if (IsComma(b))
                return "";
            if (IsComma(a))
                return " ";

            // "SUM(" and "IF(" hug their paren, while "x + (" and other keywords get a space
            // before '('.
            if (b.Type == TokenType.DaxParenOpen)
                return a.Type == TokenType.DaxFunction
                       || (a.Type == TokenType.DaxKeyword && CallLikeKeywords.Contains(a.Text))
                    ? ""
                    : " ";

            if (a.Type == TokenType.DaxParenOpen)
                return "";
            if (b.Type == TokenType.DaxParenClose)
                return "";

            // A column reference hugs its immediately-preceding table name:
            // `'T'[C]`, `Sales[Qty]`.
            if (b.Type == TokenType.DaxColumnRef && a.Type == TokenType.DaxTableRef)
                return "";

            // All other neighbours, such as operators and identifiers, get exactly one space: "a +
            // b".
            return " ";
        }

        // ---- Token helpers ------------------------------------------------

        private string Text(Token t) =>
            _options.NormalizeCase switch
            {
                true when t.Type is TokenType.DaxKeyword or TokenType.DaxFunction
                    => t.Text.ToUpperInvariant(),
                _ => t.Text
            };

        /// <summary>The first token of a node — a leaf token, or a group's open paren.</summary>
        private static Token? First(Node n) => n is Grp g ? g.Open : ((Tok)n).Token;

        /// <summary>The last token of a node — a leaf token, or a group's close paren.</summary>
        private static Token? Last(Node n) => n is Grp g ? g.Close ?? g.Open : ((Tok)n).Token;

        /// <summary>
        /// A comma is recognised only as an operator token with text ",". A comma inside a string
        /// or comment token does not split arguments.
        /// </summary>
        private static bool IsComma(Token t) =>
            t.Type == TokenType.DaxOperator && t.Text == ",";

        private static string Indent(int depth) => string.Concat(Enumerable.Repeat(IndentUnit, depth));
    }
}
