namespace SemanticScript.Core.Editing;

/// <summary>
/// Produces the text change for an Enter keypress: a line break that keeps the current line's
/// indentation and adds one indent unit after an opening <c>{</c> or <c>(</c>; when the caret
/// sits between a matching bracket pair, the closing bracket is pushed onto its own line.
/// </summary>
public static class AutoIndenter
{
    /// <param name="text">The current document text.</param>
    /// <param name="selectionStart">Selection start offset (caret when start == end).</param>
    /// <param name="selectionEnd">Selection end offset.</param>
    /// <param name="indentUnit">The indentation unit to add (one tab).</param>
    /// <returns>The replacement text and the offset the caret should move to.</returns>
    public static Result InsertNewLine(string text, int selectionStart, int selectionEnd, string indentUnit = "\t")
    {
        // End is clamped to at least start, so a reversed or out-of-range selection collapses
        // inside the text.
        selectionStart = Math.Clamp(selectionStart, 0, text.Length);
        selectionEnd = Math.Clamp(selectionEnd, selectionStart, text.Length);

        // LastIndexOf gives -1 on the first line, so +1 yields offset 0.
        int lineStart = selectionStart == 0 ? 0 : text.LastIndexOf('\n', selectionStart - 1) + 1;
        int baseLength = lineStart;
        // Indentation is only counted up to the caret. Pressing Enter inside leading whitespace
        // copies just the part before the caret.
        while (baseLength < selectionStart && (text[baseLength] == ' ' || text[baseLength] == '\t'))
        {
            baseLength++;
        }

        string baseIndent = text[lineStart..baseLength];
        char charBefore = selectionStart > 0 ? text[selectionStart - 1] : '\0';
        bool opensBlock = charBefore is '(' or '{';
        // The character is read at selectionEnd, so a selection lying between a bracket pair is
        // replaced and the pair is still split.
        char charAfter = selectionEnd < text.Length ? text[selectionEnd] : '\0';
        bool closesPair = (charBefore == '(' && charAfter == ')') || (charBefore == '{' && charAfter == '}');

        string inserted = closesPair
            ? "\n" + baseIndent + indentUnit + "\n" + baseIndent
            : "\n" + baseIndent + (opensBlock ? indentUnit : string.Empty);

        // For a caret between "{}" with base indent "\t", the inserted text is "\n\t\t\n\t" and
        // the caret goes to start+3, the end of the middle line.
        int caretOffset = closesPair
            ? selectionStart + 1 + baseIndent.Length + indentUnit.Length
            : selectionStart + inserted.Length;

        string newText = text[..selectionStart] + inserted + text[selectionEnd..];
        return new Result(newText, caretOffset);
    }

    /// <summary>Result of an Enter keypress.</summary>
    public readonly record struct Result(string Text, int CaretOffset);
}
