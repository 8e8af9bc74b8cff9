/*
 * Splits Power Query M text into a flat list of tokens, each with its kind, exact text, starting
 * offset, and 1-based line and column. Tokenize uses the same single-pass scheme as the DAX lexer:
 * rules are tried in a fixed order, each consumes at least one character, and each copies exactly
 * what it consumed, so joining the token texts reproduces the source. Unlike in DAX, keywords here
 * are case-sensitive, block comments nest, '#' introduces verbatim identifiers and built-in
 * constants, and hex numbers and range operators are recognized. Braces, brackets and parentheses
 * get their own delimiter types, and IsHexDigit serves only the hex number rule.
 */
using System;
using System.Collections.Generic;
using Token = SemanticScript.Core.Lexer.Token;
using TokenType = SemanticScript.Core.Lexer.TokenType;

namespace SemanticScript.Core.Lexer;

public static class MLexer
{
    /// <summary>
    /// Ordinal comparison makes these case-sensitive, so "Let" is an identifier. The three '#'
    /// entries can match only in the '#'-letter branch, because the identifier branch never starts
    /// a word with '#'. So "#shared" becomes MKeyword while "#date" becomes MConstant.
    /// </summary>
    private static readonly HashSet<string> Keywords = new(StringComparer.Ordinal)
    {
        "let", "in", "if", "then", "else", "try", "otherwise",
        "each", "error", "not", "and", "or", "true", "false",
        "null", "type", "#shared", "#sections", "#section"
    };

    /// <summary>
    /// Checked only after Keywords; "type" lives in Keywords rather than here, so it yields
    /// MKeyword, while these words yield MTypeKeyword.
    /// </summary>
    private static readonly HashSet<string> TypeKeywords = new(StringComparer.Ordinal)
    {
        "number", "text", "logical", "date", "datetime", "datetimezone",
        "duration", "time", "binary", "list", "record", "table",
        "function", "any", "none"
    };

    /// <summary>
    /// Same contract as the DAX lexer: an empty string gives an empty list, a null source throws on
    /// its length, and unclosed constructs produce partial tokens instead of errors.
    /// </summary>
    public static IReadOnlyList<Token> Tokenize(string source)
    {
        var tokens = new List<Token>();
        int pos = 0, line = 1, col = 1;

        while (pos < source.Length)
        {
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
                // A CRLF pair is one Newline token and one line increment, and a lone CR also
                // counts as a break.
                var text = pos + 1 < source.Length && source[pos + 1] == '\n' ? "\r\n" : "\r";
                tokens.Add(new Token(TokenType.Newline, text, startPos, startLine, startCol));
                pos += text.Length; line++; col = 1;
                continue;
            }

            // Whitespace (non-newline)
            if (char.IsWhiteSpace(ch))
            {
                int start = pos;
                while (pos < source.Length && source[pos] != '\n' && source[pos] != '\r' && char.IsWhiteSpace(source[pos])) { pos++; col++; }
                tokens.Add(new Token(TokenType.Whitespace, source[start..pos], startPos, startLine, startCol));
                continue;
            }

            // Nested block comments
            if (ch == '/' && pos + 1 < source.Length && source[pos + 1] == '*')
            {
                int start = pos;
                int depth = 1;
                pos += 2; col += 2;
                while (pos < source.Length && depth > 0)
                {
                    if (source[pos] == '/' && pos + 1 < source.Length && source[pos + 1] == '*') { depth++; pos += 2; col += 2; continue; }
                    if (source[pos] == '*' && pos + 1 < source.Length && source[pos + 1] == '/') { depth--; pos += 2; col += 2; continue; }
                    if (source[pos] == '\n') { line++; col = 1; pos++; continue; }
                    if (source[pos] == '\r') { line++; col = 1; pos++; if (pos < source.Length && source[pos] == '\n') pos++; continue; }
                    pos++; col++;
                }
                tokens.Add(new Token(TokenType.MBlockComment, source[start..pos], startPos, startLine, startCol));
                continue;
            }

            // Line comments
            if (ch == '/' && pos + 1 < source.Length && source[pos + 1] == '/')
            {
                int start = pos;
                // The line break stays out of the comment and becomes its own Newline token.
                while (pos < source.Length && source[pos] != '\n' && source[pos] != '\r') { pos++; col++; }
                tokens.Add(new Token(TokenType.MLineComment, source[start..pos], startPos, startLine, startCol));
                continue;
            }

            // Verbatim identifier: #"..."
            if (ch == '#' && pos + 1 < source.Length && source[pos + 1] == '"')
            {
                int start = pos;
                // Skips the '#' and the opening quote. The content uses the same doubled-quote
                // escape as strings, so #"a""b" is one token, and an unclosed one stops before the
                // line break.
                pos += 2; col += 2;
                while (pos < source.Length)
                {
                    if (source[pos] == '"') { pos++; col++; if (pos < source.Length && source[pos] == '"') { pos++; col++; continue; } break; }
                    if (source[pos] == '\n' || source[pos] == '\r') break;
                    pos++; col++;
                }
                tokens.Add(new Token(TokenType.MVerbatimId, source[start..pos], startPos, startLine, startCol));
                continue;
            }

            // Built-in constant: #date, #table, #datetime, etc.
            if (ch == '#' && pos + 1 < source.Length && char.IsLetter(source[pos + 1]))
            {
                int start = pos;
                pos++; col++;
                // The word keeps its leading '#' and takes only letters, digits and underscores,
                // with no dots, unlike plain identifiers.
                while (pos < source.Length && (char.IsLetterOrDigit(source[pos]) || source[pos] == '_')) { pos++; col++; }
                string word = source[start..pos];
                tokens.Add(new Token(Keywords.Contains(word) ? TokenType.MKeyword : TokenType.MConstant, word, startPos, startLine, startCol));
                continue;
            }

            // String literal "..."
            if (ch == '"')
            {
                int start = pos;
                pos++; col++;
                while (pos < source.Length)
                {
                    // A doubled quote is an escaped quote; any other quote closes the string.
                    if (source[pos] == '"') { pos++; col++; if (pos < source.Length && source[pos] == '"') { pos++; col++; continue; } break; }
                    if (source[pos] == '\n' || source[pos] == '\r') break;
                    pos++; col++;
                }
                tokens.Add(new Token(TokenType.MString, source[start..pos], startPos, startLine, startCol));
                continue;
            }

            // Numbers
            if (ch == '0' && pos + 1 < source.Length && (source[pos + 1] == 'x' || source[pos + 1] == 'X'))
            {
                // Tested before the decimal rule, which would otherwise read "0x1F" as "0"
                // followed by the identifier "x1F". A bare "0x" with no hex digits still yields a
                // two-char MNumber.
                int start = pos;
                pos += 2; col += 2;
                while (pos < source.Length && IsHexDigit(source[pos])) { pos++; col++; }
                tokens.Add(new Token(TokenType.MNumber, source[start..pos], startPos, startLine, startCol));
                continue;
            }
            if (char.IsDigit(ch) || (ch == '.' && pos + 1 < source.Length && char.IsDigit(source[pos + 1])))
            {
                int start = pos;
                // Several dots are accepted without validation, but a dot followed by another dot
                // ends the number, so "1..5" becomes a range.
                while (pos < source.Length && (char.IsDigit(source[pos]) || (source[pos] == '.' && !(pos + 1 < source.Length && source[pos + 1] == '.')))) { pos++; col++; }
                // The optional exponent works as in DAX, so "1.5e-3" is one token, but underscores
                // are not accepted in M numbers.
                if (pos < source.Length && (source[pos] == 'e' || source[pos] == 'E'))
                {
                    pos++; col++;
                    if (pos < source.Length && (source[pos] == '+' || source[pos] == '-')) { pos++; col++; }
                    while (pos < source.Length && char.IsDigit(source[pos])) { pos++; col++; }
                }
                tokens.Add(new Token(TokenType.MNumber, source[start..pos], startPos, startLine, startCol));
                continue;
            }

            // Two-char operators
            if (ch == '=' && pos + 1 < source.Length && source[pos + 1] == '>') { tokens.Add(new Token(TokenType.MOperator, "=>", startPos, startLine, startCol)); pos += 2; col += 2; continue; }
            // "..." must be tested before "..", or it would split into ".." and ".". A lone dot
            // that is not before a digit matches no rule and becomes Unknown.
            if (ch == '.' && pos + 2 < source.Length && source[pos + 1] == '.' && source[pos + 2] == '.') { tokens.Add(new Token(TokenType.MOperator, "...", startPos, startLine, startCol)); pos += 3; col += 3; continue; }
            if (ch == '.' && pos + 1 < source.Length && source[pos + 1] == '.') { tokens.Add(new Token(TokenType.MOperator, "..", startPos, startLine, startCol)); pos += 2; col += 2; continue; }
            if (ch == '<' && pos + 1 < source.Length && source[pos + 1] == '>') { tokens.Add(new Token(TokenType.MOperator, "<>", startPos, startLine, startCol)); pos += 2; col += 2; continue; }
            if (ch == '<' && pos + 1 < source.Length && source[pos + 1] == '=') { tokens.Add(new Token(TokenType.MOperator, "<=", startPos, startLine, startCol)); pos += 2; col += 2; continue; }
            if (ch == '>' && pos + 1 < source.Length && source[pos + 1] == '=') { tokens.Add(new Token(TokenType.MOperator, ">=", startPos, startLine, startCol)); pos += 2; col += 2; continue; }

            // Delimiters
            if (ch == '{') { tokens.Add(new Token(TokenType.MBraceOpen, "{", startPos, startLine, startCol)); pos++; col++; continue; }
            if (ch == '}') { tokens.Add(new Token(TokenType.MBraceClose, "}", startPos, startLine, startCol)); pos++; col++; continue; }
            if (ch == '[') { tokens.Add(new Token(TokenType.MBracketOpen, "[", startPos, startLine, startCol)); pos++; col++; continue; }
            if (ch == ']') { tokens.Add(new Token(TokenType.MBracketClose, "]", startPos, startLine, startCol)); pos++; col++; continue; }
            if (ch == '(') { tokens.Add(new Token(TokenType.MParenOpen, "(", startPos, startLine, startCol)); pos++; col++; continue; }
            if (ch == ')') { tokens.Add(new Token(TokenType.MParenClose, ")", startPos, startLine, startCol)); pos++; col++; continue; }

            // The two-char checks above must precede this set because '=', '<' and '>' are in it
            // too, and "=>" would otherwise become '=' and '>'. '#' and '.' are not listed, so a
            // stray one ends up Unknown.
            const string MOperators = "@&|<>+-*/=,;!?";
            if (MOperators.Contains(ch)) { tokens.Add(new Token(TokenType.MOperator, ch.ToString(), startPos, startLine, startCol)); pos++; col++; continue; }

            // Identifiers / keywords / type keywords / known M functions
            if (char.IsLetter(ch) || ch == '_')
            {
                int start = pos;
                // Dotted names such as Table.AddColumn are read as one word and checked whole
                // against the function name set. The order of tests decides the type: meta first,
                // then keywords, type keywords and functions, with anything else being an
                // identifier.
                while (pos < source.Length && (char.IsLetterOrDigit(source[pos]) || source[pos] == '_' || source[pos] == '.')) { pos++; col++; }
                string word = source[start..pos];
                if (word == "meta")
                    tokens.Add(new Token(TokenType.MMetaKeyword, word, startPos, startLine, startCol));
                else if (Keywords.Contains(word))
                    tokens.Add(new Token(TokenType.MKeyword, word, startPos, startLine, startCol));
                else if (TypeKeywords.Contains(word))
                    tokens.Add(new Token(TokenType.MTypeKeyword, word, startPos, startLine, startCol));
                else if (Catalog.MKeywordCatalog.FunctionNameSet.Contains(word))
                    tokens.Add(new Token(TokenType.MFunction, word, startPos, startLine, startCol));
                else
                    tokens.Add(new Token(TokenType.MIdentifier, word, startPos, startLine, startCol));
                continue;
            }

            tokens.Add(new Token(TokenType.Unknown, ch.ToString(), startPos, startLine, startCol));
            pos++; col++;
        }

        return tokens;
    }

    /// <summary>
    /// char.IsDigit also accepts non-ASCII decimal digits, while letters are limited to ASCII a to
    /// f in either case.
    /// </summary>
    private static bool IsHexDigit(char c) => char.IsDigit(c) || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
}
