namespace SemanticScript.Core.Lexer;

/// <summary>
/// Represents a single token produced by the lexer.
/// </summary>
/// <param name="Type">The token classification.</param>
/// <param name="Text">The raw text of the token.</param>
/// <param name="StartIndex">The zero-based character offset in the source text.</param>
/// <param name="Line">The 1-based line number.</param>
/// <param name="Column">The 1-based column number.</param>
public record Token(
    TokenType Type,
    string Text,
    int StartIndex,
    int Line,
    int Column);
