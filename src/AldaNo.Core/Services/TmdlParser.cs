namespace AldaNo.Core.Services;

/// <summary>
/// Result of parsing a .tmdl file. <see cref="Expression"/> is the object's expression: the body
/// under an "=" header (<see cref="DaxBody"/>), else an <c>expression</c> property such as a
/// partition source's.
/// </summary>
public sealed record TmdlParseResult(
    Dictionary<string, string> Properties,
    string? DaxBody,
    List<TmdlLevelDefinition> Levels,
    string? Expression);

/// <summary>
/// Represents a level defined inside a hierarchy .tmdl file.
/// </summary>
public sealed record TmdlLevelDefinition(
    string Name,
    string? ColumnName);

/// <summary>
/// Parses TMDL (.tmdl) file content into property/expression key-value pairs.
/// A file starts with the object header, followed by property assignments (key: value)
/// and expression assignments (key =) whose body is on the indented lines below.
/// </summary>
public static class TmdlParser
{
    /// <summary>
    /// Parses a .tmdl file content into properties and an optional expression body.
    /// </summary>
    public static TmdlParseResult Parse(string tmdl)
    {
        var properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var levels = new List<TmdlLevelDefinition>();
        string? expressionBody = null;
        string? objectName = null;

        // Splitting on '\n' leaves '\r' on CRLF lines; most checks trim it, but expression bodies
        // keep it.
        var lines = tmdl.Split('\n');
        var i = 0;

        // First line is the object definition header, e.g.:
        //   calculatedColumn 'Name' =             (expression indented on following lines)
        //   hierarchy 'Geography'                 (property style)
        if (lines.Length > 0)
        {
            var header = lines[0].Trim();
            objectName = ExtractQuotedName(header);
            // An '=' at the end of the header means the expression body follows on the next lines,
            // stored as DaxBody rather than a property.
            var headerEndsWithEquals = header.TrimEnd().EndsWith('=');
            i = 1;

            if (headerEndsWithEquals)
            {
                // Definition header: expression body is the indented block after the '=' header line.
                var bodyLines = new List<string>();
                while (i < lines.Length)
                {
                    var line = lines[i];
                    // Stop at the first property assignment (metadata follows the expression)
                    if (IsPropertyLine(line.TrimStart())
                        || (string.IsNullOrWhiteSpace(line) && i + 1 < lines.Length && IsPropertyLine(lines[i + 1].TrimStart())))
                        break;
                    bodyLines.Add(StripOneIndent(line));
                    i++;
                }
                if (bodyLines.Count > 0)
                {
                    while (bodyLines.Count > 0 && string.IsNullOrWhiteSpace(bodyLines[^1]))
                        bodyLines.RemoveAt(bodyLines.Count - 1);
                    expressionBody = string.Join("\n", bodyLines);
                }
            }
        }

        // Parse property lines, and child constructs that live inside the object's block
        while (i < lines.Length)
        {
            var line = lines[i];
            var trimmed = line.Trim();

            // Skip empty lines
            if (string.IsNullOrWhiteSpace(trimmed))
            {
                i++;
                continue;
            }

            // level 'Name'          (inside a hierarchy block)
            if (trimmed.StartsWith("level ", StringComparison.OrdinalIgnoreCase))
            {
                var levelName = ExtractQuotedName(trimmed);
                string? columnName = null;
                i++;

                // Scan for column: and lineageTag: within this level block
                while (i < lines.Length)
                {
                    var innerTrimmed = lines[i].TrimStart();
                    // A lineageTag or column line ends only at a different kind of line, so the
                    // level's properties must come before any other sub-block.
                    if (string.IsNullOrWhiteSpace(innerTrimmed)) { i++; continue; }

                    if (innerTrimmed.StartsWith("column:", StringComparison.OrdinalIgnoreCase))
                    {
                        var colVal = innerTrimmed[(innerTrimmed.IndexOf(':') + 1)..].Trim();
                        columnName = StripQuotes(colVal);
                        i++;
                    }
                    else if (innerTrimmed.StartsWith("lineageTag:", StringComparison.OrdinalIgnoreCase))
                    {
                        i++; // ignore lineageTag
                    }
                    else
                    {
                        break; // next level or next sub-block
                    }
                }

                if (levelName != null)
                    levels.Add(new TmdlLevelDefinition(levelName, columnName));
                continue;
            }

            // Bare isHidden keyword
            if (trimmed.Equals("isHidden", StringComparison.OrdinalIgnoreCase))
            {
                properties["ishidden"] = "true";
                i++;
                continue;
            }

            // isKey on its own line (inside a column block)
            if (trimmed.Equals("isKey", StringComparison.OrdinalIgnoreCase))
            {
                properties["iskey"] = "true";
                i++;
                continue;
            }

            // Check for expression assignment: expression = ... or formula = ...
            if (trimmed.TrimEnd().EndsWith('=') && !trimmed.Contains(':'))
            {
                var keyPart = trimmed.TrimEnd();
                var key = keyPart[..^1].Trim().ToLowerInvariant(); // remove trailing '=' and normalize
                // The body sits one level below its key, which is nested deeper inside a block
                // such as a partition's source.
                var keyDepth = 0;
                for (var rest = line; rest.StartsWith('\t') || rest.StartsWith("    "); rest = StripOneIndent(rest)) keyDepth++;

                i++; // Move to the indented body lines
                var bodyLines = new List<string>();

                while (i < lines.Length)
                {
                    var bodyLine = lines[i];
                    var bodyTrimmed = bodyLine.TrimStart();

                    // Stop at an unindented line, or at a property line that isn't nested deeper
                    if ((!string.IsNullOrWhiteSpace(bodyLine) && !bodyLine.StartsWith('\t') && !bodyLine.StartsWith("  "))
                        || (IsPropertyLine(bodyTrimmed) && !bodyLine.StartsWith("\t\t") && !bodyLine.StartsWith("    ")))
                        break;

                    bodyLines.Add(StripIndents(bodyLine, keyDepth + 1));
                    i++;
                }

                // Trim trailing empty lines
                while (bodyLines.Count > 0 && string.IsNullOrWhiteSpace(bodyLines[^1]))
                    bodyLines.RemoveAt(bodyLines.Count - 1);

                properties[key] = string.Join("\n", bodyLines);
                continue;
            }

            // Parse key: value
            var colonIdx = trimmed.IndexOf(':');
            if (colonIdx > 0)
            {
                var propName = trimmed[..colonIdx].Trim().ToLowerInvariant();
                var propValue = trimmed[(colonIdx + 1)..].Trim();

                // Handle triple-quoted values (''' ... ''')
                if (propValue.StartsWith("'''"))
                    propValue = ExtractTripleQuoted(propValue, lines, ref i);
                else
                    // Remove surrounding quotes from values like 'measure-name' or '0.00'
                    propValue = StripQuotes(propValue);

                properties[propName] = propValue;
                i++;
            }
            else
            {
                // Lines with no colon, or a leading colon, are ignored.
                i++;
            }
        }

        // Set the object name from the header
        if (objectName != null)
            properties["__name"] = objectName;

        return new TmdlParseResult(properties, expressionBody, levels,
            expressionBody ?? properties.GetValueOrDefault("expression"));
    }

    /// <summary>
    /// Determines whether a trimmed line is a TMDL property line ("key: value" or bare keyword).
    /// </summary>
    private static bool IsPropertyLine(string trimmedLine)
    {
        if (string.IsNullOrWhiteSpace(trimmedLine)) return false;
        trimmedLine = trimmedLine.TrimEnd();

        // Bare keywords that are properties themselves
        if (trimmedLine.Equals("isHidden", StringComparison.OrdinalIgnoreCase)) return true;
        // Annotations and extended properties follow the expression too, and their values may hold a colon
        if (trimmedLine.StartsWith("annotation ", StringComparison.OrdinalIgnoreCase)
            || trimmedLine.StartsWith("extendedProperty ", StringComparison.OrdinalIgnoreCase)) return true;

        // Key: value pattern (e.g., "displayFolder: Value", "engineVersion: 8.89.2")
        // Must contain a colon preceded by a plain identifier key, and not be a comment line
        var colonIdx = trimmedLine.IndexOf(':');
        return colonIdx > 0 && !trimmedLine.StartsWith("//")
            && trimmedLine[..colonIdx].TrimEnd().All(c => char.IsLetterOrDigit(c) || c == '_');
    }

    /// <summary>
    /// Extracts a full triple-quoted string value, merging continuation lines.
    /// </summary>
    private static string ExtractTripleQuoted(string startValue, string[] lines, ref int lineIndex)
    {
        // Example: "'''abc'''" returns "abc". An unclosed value runs to end of file.
        var contentAfterStart = startValue[3..];
        var endIdx = contentAfterStart.IndexOf("'''", StringComparison.Ordinal);
        if (endIdx >= 0)
            return contentAfterStart[..endIdx];

        // Multi-line triple-quoted string - accumulate lines until closing '''
        var parts = new List<string> { contentAfterStart };
        lineIndex++;
        while (lineIndex < lines.Length)
        {
            var nextTrimmed = lines[lineIndex].TrimStart();
            endIdx = nextTrimmed.IndexOf("'''", StringComparison.Ordinal);
            if (endIdx >= 0)
            {
                parts.Add(nextTrimmed[..endIdx]);
                break;
            }
            parts.Add(nextTrimmed);
            lineIndex++;
        }
        return string.Join("\n", parts);
    }

    /// <summary>
    /// Strips surrounding single quotes from a value if present.
    /// </summary>
    private static string StripQuotes(string value)
    {
        if (value.Length >= 2 && value[0] == '\'' && value[^1] == '\'')
            return value[1..^1];
        return value;
    }

    /// <summary>
    /// Strips one level of indentation (tab or 4 spaces) from a line.
    /// </summary>
    private static string StripOneIndent(string line)
    {
        if (line.StartsWith('\t')) return line[1..];
        if (line.StartsWith("    ")) return line[4..];
        // Lines with other indentation lose all leading whitespace, which flattens any nesting.
        return line.TrimStart();
    }

    /// <summary>
    /// Strips <paramref name="levels"/> levels of indentation from a line.
    /// </summary>
    private static string StripIndents(string line, int levels)
    {
        for (var i = 0; i < levels; i++) line = StripOneIndent(line);
        return line;
    }

    /// <summary>
    /// Extracts a name from a quoted string in a declaration line.
    /// E.g., "column 'Region' = Region" → "Region"
    /// </summary>
    private static string? ExtractQuotedName(string header)
    {
        var firstQuote = header.IndexOf('\'');
        if (firstQuote < 0) return null;

        // Names containing an escaped quote ('') are cut at the first inner quote.
        var secondQuote = header.IndexOf('\'', firstQuote + 1);
        if (secondQuote < 0) return null;

        return header[(firstQuote + 1)..secondQuote];
    }
}
