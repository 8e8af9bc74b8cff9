/*
 * Splits DAX expression text into a flat list of tokens, each recording its kind, exact text,
 * starting offset, and 1-based line and column. Tokenize makes one left-to-right pass and tries
 * its rules in a fixed order, so that prefixed and longer forms win over shorter ones. Every rule
 * copies exactly the characters it consumed, so joining the token texts in order gives back the
 * source, with whitespace, comments and newlines included. Words are classified using a local
 * keyword set, a lookahead for a following bracket, and a lookup in the DAX function catalog.
 */
using System;
using System.Collections.Generic;
using Token = SemanticScript.Core.Lexer.Token;
using TokenType = SemanticScript.Core.Lexer.TokenType;

namespace SemanticScript.Core.Lexer;

public static class DaxLexer
{
    /// <summary>
    /// Matched case-insensitively, so "var" and "Var" are both keywords; a word in this set never
    /// becomes a table reference, even when a bracket follows it.
    /// </summary>
    private static readonly HashSet<string> Keywords = new(StringComparer.OrdinalIgnoreCase)
    {
        "VAR", "RETURN", "IF", "THEN", "ELSE",
        "IN", "TRUE", "FALSE", "BLANK", "NOT", "AND", "OR"
    };

    /// <summary>
    /// Each branch consumes at least one character and emits one token, so the loop always ends. An
    /// empty string yields an empty list, and a null source throws when its length is read.
    /// Unclosed strings, references and comments never fail: they produce a token holding whatever
    /// was read before the line end or the end of input.
    /// </summary>
    public static IReadOnlyList<Token> Tokenize(string source)
    {
        var tokens = new List<Token>();
        // pos indexes the source, while line and col are 1-based; col counts UTF-16 chars, so a
        // tab or a surrogate half moves it by one.
        int pos = 0, line = 1, col = 1;

        while (pos < source.Length)
        {
            // Captured before anything is consumed, so a token that spans lines still reports
            // where it began.
            int startPos = pos, startLine = line, startCol = col;
            char ch = source[pos];

            // Newlines
            if (ch == '\n')
            {
                tokens.Add(new Token(TokenType.Newline, "\n", startPos, startLine, startCol));
                pos++; line++; col = 1;
                continue;
            }
            if (ch == '\r')
            {
                // A CRLF pair becomes one Newline token and a single line increment, and a lone CR
                // also counts as a line break.
                var text = pos + 1 < source.Length && source[pos + 1] == '\n' ? "\r\n" : "\r";
                tokens.Add(new Token(TokenType.Newline, text, startPos, startLine, startCol));
                pos += text.Length; line++; col = 1;
                continue;
            }

            // Whitespace (non-newline)
            if (char.IsWhiteSpace(ch))
            {
                int start = pos;
                // The run stops at CR or LF so that line breaks always get their own Newline
                // tokens and line counting stays in one place.
                while (pos < source.Length && source[pos] != '\n' && source[pos] != '\r' && char.IsWhiteSpace(source[pos])) { pos++; col++; }
                tokens.Add(new Token(TokenType.Whitespace, source[start..pos], startPos, startLine, startCol));
                continue;
            }

            // Block comments
            if (ch == '/' && pos + 1 < source.Length && source[pos + 1] == '*')
            {
                int start = pos;
                pos += 2; col += 2;
                while (pos < source.Length)
                {
                    if (source[pos] == '\n') { line++; col = 1; pos++; continue; }
                    if (source[pos] == '\r') { line++; col = 1; pos++; if (pos < source.Length && source[pos] == '\n') pos++; continue; }
                    if (source[pos] == '*' && pos + 1 < source.Length && source[pos + 1] == '/') { pos += 2; col += 2; break; }
                    pos++; col++;
                }
                tokens.Add(new Token(TokenType.DaxBlockComment, source[start..pos], startPos, startLine, startCol));
                continue;
            }

            // Line comments
            if (ch == '/' && pos + 1 < source.Length && source[pos + 1] == '/')
            {
                int start = pos;
                // The line break is not included in the comment; the next iteration emits it as a
                // Newline token.
                while (pos < source.Length && source[pos] != '\n' && source[pos] != '\r') { pos++; col++; }
                tokens.Add(new Token(TokenType.DaxComment, source[start..pos], startPos, startLine, startCol));
                continue;
            }

            // Prefixed literal: dt"..." (must be checked before generic identifiers and strings)
            if ((ch == 'd' || ch == 'D') && pos + 1 < source.Length &&
                (source[pos + 1] == 't' || source[pos + 1] == 'T') &&
                pos + 2 < source.Length && source[pos + 2] == '"')
            {
                // Only d or t in either case followed directly by a quote reaches this branch, so
                // a word like dtValue still goes to the identifier rule. The content ends at the
                // next quote, with no doubled-quote escape, or it stops unclosed at a line break.
                int start = pos;
                pos += 3; col += 3; // skip dt"
                while (pos < source.Length && source[pos] != '"' && source[pos] != '\n' && source[pos] != '\r') { pos++; col++; }
                if (pos < source.Length && source[pos] == '"') { pos++; col++; } // closing "
                tokens.Add(new Token(TokenType.DaxDateLiteral, source[start..pos], startPos, startLine, startCol));
                continue;
            }

            // String literal: "..."
            if (ch == '"')
            {
                int start = pos;
                pos++; col++;
                while (pos < source.Length)
                {
                    // A doubled quote is an escaped quote and keeps the string open. For "a""b",
                    // the first inner quote is passed, the second is seen and the loop continues,
                    // so the token ends at the final quote with text "a""b". An unterminated
                    // string stops before the line break.
                    if (source[pos] == '"') { pos++; col++; if (pos < source.Length && source[pos] == '"') { pos++; col++; continue; } break; }
                    if (source[pos] == '\n' || source[pos] == '\r') break;
                    pos++; col++;
                }
                tokens.Add(new Token(TokenType.DaxString, source[start..pos], startPos, startLine, startCol));
                continue;
            }

            // Table reference: 'TableName'
            if (ch == '\'')
            {
                int start = pos;
                pos++; col++;
                // The name ends at the first apostrophe or line break, with no doubled-apostrophe
                // escape, so 'It''s' becomes the two tokens 'It' and 's'.
                while (pos < source.Length && source[pos] != '\'' && source[pos] != '\n' && source[pos] != '\r') { pos++; col++; }
                if (pos < source.Length && source[pos] == '\'') { pos++; col++; }
                tokens.Add(new Token(TokenType.DaxTableRef, source[start..pos], startPos, startLine, startCol));
                continue;
            }

            // Bracketed column: [ColumnName]
            if (ch == '[')
            {
                int start = pos;
                pos++; col++;
                // The content runs to the first ']' or line break; a missing ']' leaves the token
                // unclosed.
                while (pos < source.Length && source[pos] != ']' && source[pos] != '\n' && source[pos] != '\r') { pos++; col++; }
                if (pos < source.Length && source[pos] == ']') { pos++; col++; }
                tokens.Add(new Token(TokenType.DaxColumnRef, source[start..pos], startPos, startLine, startCol));
                continue;
            }

            // Numbers: integer, decimal, scientific notation
            if (char.IsDigit(ch) || (ch == '.' && pos + 1 < source.Length && char.IsDigit(source[pos + 1])))
            {
                int start = pos;
                // Digits, dots and underscores are taken in any mix without validation. For
                // "2.5E+3", this loop takes "2.5" and the exponent part adds "E", "+" and "3",
                // giving one token. An "e" with no digits after it is still included, and
                // char.IsDigit also accepts non-ASCII decimal digits.
                while (pos < source.Length && (char.IsDigit(source[pos]) || source[pos] == '.' || source[pos] == '_')) { pos++; col++; }
                if (pos < source.Length && (source[pos] == 'e' || source[pos] == 'E'))
                {
                    pos++; col++;
                    if (pos < source.Length && (source[pos] == '+' || source[pos] == '-')) { pos++; col++; }
                    while (pos < source.Length && char.IsDigit(source[pos])) { pos++; col++; }
                }
                tokens.Add(new Token(TokenType.DaxNumber, source[start..pos], startPos, startLine, startCol));
                continue;
            }

            // Operators (multi-char first)
            if (ch == '<' && pos + 1 < source.Length && source[pos + 1] == '>') { tokens.Add(new Token(TokenType.DaxOperator, "<>", startPos, startLine, startCol)); pos += 2; col += 2; continue; }
            if (ch == '>' && pos + 1 < source.Length && source[pos + 1] == '=') { tokens.Add(new Token(TokenType.DaxOperator, ">=", startPos, startLine, startCol)); pos += 2; col += 2; continue; }
            if (ch == '<' && pos + 1 < source.Length && source[pos + 1] == '=') { tokens.Add(new Token(TokenType.DaxOperator, "<=", startPos, startLine, startCol)); pos += 2; col += 2; continue; }
            if (ch == '&' && pos + 1 < source.Length && source[pos + 1] == '&') { tokens.Add(new Token(TokenType.DaxOperator, "&&", startPos, startLine, startCol)); pos += 2; col += 2; continue; }
            if (ch == '|' && pos + 1 < source.Length && source[pos + 1] == '|') { tokens.Add(new Token(TokenType.DaxOperator, "||", startPos, startLine, startCol)); pos += 2; col += 2; continue; }

            // The two-char checks above must run first because '<', '>' and '&' are also in this
            // set, and "<=" would otherwise split into two tokens. A lone '|' is not listed, so it
            // falls to the unknown-character branch.
            const string SingleCharOperators = "+-*/^=><&(),;";
            if (SingleCharOperators.Contains(ch))
            {
                // Parentheses get their own token types, so callers can match them without
                // inspecting text; commas, semicolons and the rest stay DaxOperator.
                var type = ch == '(' ? TokenType.DaxParenOpen : ch == ')' ? TokenType.DaxParenClose : TokenType.DaxOperator;
                tokens.Add(new Token(type, ch.ToString(), startPos, startLine, startCol));
                pos++; col++;
                continue;
            }

            // Identifiers / keywords / function names
            if (char.IsLetter(ch) || ch == '_')
            {
                int start = pos;
                // Dots count as part of the word, so "a.b" is one token.
                while (pos < source.Length && (char.IsLetterOrDigit(source[pos]) || source[pos] == '_' || source[pos] == '.')) { pos++; col++; }
                string word = source[start..pos];
                // Peek ahead past whitespace to check if followed by [ (inline table ref)
                int lookAhead = pos;
                while (lookAhead < source.Length && source[lookAhead] == ' ') lookAhead++;
                // The lookahead skips only spaces, not tabs or line breaks, and leaves pos alone,
                // so the skipped spaces still become a Whitespace token. For example, "Sales
                // [Amount]" gives DaxTableRef "Sales", Whitespace " " and DaxColumnRef "[Amount]".
                // The function lookup uses the upper-invariant form, while the token keeps the
                // original spelling.
                if (lookAhead < source.Length && source[lookAhead] == '[' && !Keywords.Contains(word))
                    tokens.Add(new Token(TokenType.DaxTableRef, word, startPos, startLine, startCol));
                else if (Keywords.Contains(word))
                    tokens.Add(new Token(TokenType.DaxKeyword, word, startPos, startLine, startCol));
                else if (Catalog.DaxFunctionCatalog.ByName.ContainsKey(word.ToUpperInvariant()))
                    tokens.Add(new Token(TokenType.DaxFunction, word, startPos, startLine, startCol));
                else
                    tokens.Add(new Token(TokenType.Unknown, word, startPos, startLine, startCol));
                continue;
            }

            // Unknown character
            tokens.Add(new Token(TokenType.Unknown, ch.ToString(), startPos, startLine, startCol));
            pos++; col++;
        }

        return tokens;
    }
}
