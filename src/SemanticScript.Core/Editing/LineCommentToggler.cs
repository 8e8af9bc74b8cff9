namespace SemanticScript.Core.Editing;

/// <summary>
/// Toggles <c>//</c> line comments over the lines covered by a selection. Lines that
/// contain only whitespace are left untouched. Offsets are kept inside the transformed
/// block so a follow-up toggle still acts on the same lines.
/// </summary>
public static class LineCommentToggler
{
    /// <summary>Comments out all non-blank lines, inserting <c>// </c> after each line's own indentation.</summary>
    public static Result Comment(string text, int selectionStart, int selectionEnd) =>
        Transform(text, selectionStart, selectionEnd, CommentLine);

    /// <summary>Removes a <c>//</c> (or <c>// </c>) introducer from all non-blank lines.</summary>
    public static Result Uncomment(string text, int selectionStart, int selectionEnd) =>
        Transform(text, selectionStart, selectionEnd, UncommentLine);

    private static Result Transform(string text, int selectionStart, int selectionEnd, Func<string, string> transformLine)
    {
        selectionStart = Math.Clamp(selectionStart, 0, text.Length);
        selectionEnd = Math.Clamp(selectionEnd, selectionStart, text.Length);

        // The block always starts at the beginning of the line that holds the selection start.
        int blockStart = selectionStart == 0 ? 0 : text.LastIndexOf('\n', selectionStart - 1) + 1;
        int blockEnd = selectionEnd;
        // A selection ending just after a newline does not pull in the next line. Selecting "a\n"
        // from 0 to 2 toggles only "a". A collapsed caret at a line start is left alone.
        if (blockEnd > selectionStart && blockEnd > blockStart && text[blockEnd - 1] == '\n')
        {
            blockEnd--;
        }
        // The block extends to the end of its last line, or to the end of the text.
        int insertionEnd = text.IndexOf('\n', blockEnd);
        if (insertionEnd < 0) insertionEnd = text.Length;

        string block = text[blockStart..insertionEnd];
        // Lines are split on '\n' only, so a '\r' from CRLF stays at the end of its line.
        string[] transformed = block.Split('\n').Select(transformLine).ToArray();
        string result = string.Join("\n", transformed);

        // When nothing changed, for example all lines blank or none commented on Uncomment, the
        // original text and selection are returned.
        if (result == block)
        {
            return new Result(text, selectionStart, selectionEnd, Changed: false);
        }

        string newText = text[..blockStart] + result + text[insertionEnd..];
        // The new selection covers the whole rewritten block, so a second toggle acts on the same
        // lines.
        return new Result(newText, blockStart, blockStart + result.Length, Changed: true);
    }

    private static string CommentLine(string line)
    {
        // Whitespace-only lines are returned as they are, so blank lines gain no "// ".
        if (line.Trim().Length == 0) return line;
        int indentLength = 0;
        while (indentLength < line.Length && (line[indentLength] == ' ' || line[indentLength] == '\t')) indentLength++;
        return line[..indentLength] + "// " + line[indentLength..];
    }

    private static string UncommentLine(string line)
    {
        int indentLength = 0;
        while (indentLength < line.Length && (line[indentLength] == ' ' || line[indentLength] == '\t')) indentLength++;
        string rest = line[indentLength..];
        // "// " is tried before "//" so that the space added by CommentLine is removed too. That
        // way "\t// x" round-trips to "\tx".
        if (rest.StartsWith("// ", StringComparison.Ordinal))
        {
            return line[..indentLength] + rest[3..];
        }
        if (rest.StartsWith("//", StringComparison.Ordinal))
        {
            return line[..indentLength] + rest[2..];
        }
        return line;
    }

    /// <summary>Result of a toggle; <see cref="Changed"/> is <c>false</c> when nothing could be toggled.</summary>
    public sealed record Result(string Text, int SelectionStart, int SelectionEnd, bool Changed);
}
