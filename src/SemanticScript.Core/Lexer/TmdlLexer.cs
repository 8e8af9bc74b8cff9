/*
 * Splits TMDL source into physical lines and walks them in order, tracking each line's absolute
 * start offset and its 1-based line number. Each line is classified as a comment, an object
 * declaration, a colon property, an equals assignment, a bare boolean flag or unknown text, and
 * tokens are emitted with document offsets. A DAX definition or an "= m" partition line opens an
 * embedded block, and the more-indented lines after it are buffered rather than tokenized.
 * FlushEmbedded later lexes that buffer in one piece with DaxLexer or MLexer and shifts the
 * results back to document positions. currentObjectType carries the last declared object kind from
 * line to line and decides whether an indented "name = expr" line is treated as DAX.
 */
namespace SemanticScript.Core.Lexer;

/// <summary>
/// Lexer for TMDL (Tabular Model Definition Language) files.
/// TMDL uses indentation for nesting, colon for property separation,
/// keywords for declarations, and embedded DAX expressions.
/// </summary>
public static class TmdlLexer
{
    /// <summary>
    /// Case-insensitive set of first words that mark a declaration line. It is checked for
    /// top-level declarations, for colon keys, for equals lines and for nested declarations.
    /// </summary>
    private static readonly HashSet<string> ObjectTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "table", "column", "measure", "partition", "relationship", "role",
        "model", "database", "hierarchy", "level", "annotation", "perspective",
        "culture", "expression", "ref", "functions", "kpi"
    };

    /// <summary>
    /// Flags that may stand alone on a line with no value. LooksLikeTmdlProperty also uses them, so
    /// one of these flags ends an embedded DAX block.
    /// </summary>
    private static readonly HashSet<string> BooleanProperties = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "isHidden", "isKey", "isAvailableInMdx", "isNullable", "isActive",
        "discourageImplicitMeasures", "isDefaultLabel"
    };

    /// <summary>
    /// Tokenizes TMDL source text, enabling embedded DAX/M lexing where applicable.
    /// </summary>
    public static IReadOnlyList<Token> Tokenize(string source)
    {
        var tokens = new List<Token>();
        var lines = SplitLines(source);
        var embedded = EmbeddedLanguage.None;
        // -1 means no embedded block is open; otherwise it holds the indentation of the line that
        // opened the block.
        var embeddedIndent = -1;
        var embeddedLines = new List<string>();
        int embeddedStartLine = 0;
        // Absolute offset of the first buffered line, used to rebase the embedded lexer's offsets.
        int embeddedStartPos = 0;
        // Lower-cased kind of the most recent declaration. It persists across lines until another
        // declaration replaces it.
        string? currentObjectType = null;
        var pos = 0;
        var lineNum = 1;

        for (var lineIdx = 0; lineIdx < lines.Count; lineIdx++)
        {
            var rawLine = lines[lineIdx];
            var lineStart = pos;
            // The line without its terminator. newline keeps "\r\n", "\n", "\r" or nothing for a
            // final line with no terminator.
            var line = rawLine.TrimEnd('\n', '\r');
            var newline = rawLine[line.Length..];
            // Spaces and tabs each count as one character, so block ends are decided by raw
            // character counts.
            var indentLen = CountIndent(line);
            var trimmed = line.TrimStart();

            // Check if embedded block ends (dedent or TMDL property at our level)
            if (embedded != EmbeddedLanguage.None && trimmed.Length > 0 && !IsComment(trimmed))
            {
                // For example, a measure declared at indent 1 with its expression at indent 2: the
                // next line at indent 1 or less closes the block. Blank and comment lines are
                // skipped by the condition above, so they stay inside the block.
                bool dedented = indentLen <= embeddedIndent;
                // Only DAX blocks end early on a known property line such as "formatString: 0.00";
                // M blocks end only on dedent.
                bool isProperty = embedded == EmbeddedLanguage.Dax && LooksLikeTmdlProperty(trimmed);

                if (dedented || isProperty)
                {
                    // The flush happens before the current line is handled, so the line that
                    // closed the block is lexed as ordinary TMDL below.
                    FlushEmbedded(tokens, embeddedLines, embedded, embeddedStartLine, embeddedStartPos);
                    embeddedLines.Clear();
                    embedded = EmbeddedLanguage.None;
                    embeddedIndent = -1;
                }
            }

            // Buffered lines emit nothing now, but pos and lineNum still advance so that later
            // lines keep correct offsets.
            if (embedded != EmbeddedLanguage.None)
            {
                embeddedLines.Add(rawLine);
                pos += rawLine.Length;
                lineNum++;
                continue;
            }

            var col = 1;
            var charPos = lineStart;

            if (indentLen > 0)
            {
                // The indentation token always starts at column 1 of the line.
                tokens.Add(new Token(TokenType.TmdlIndent, line[..indentLen], charPos, lineNum, 1));
                charPos += indentLen;
                col += indentLen;
            }

            // A blank or whitespace-only line yields only its indent and newline tokens.
            if (trimmed.Length == 0)
            {
                if (newline.Length > 0)
                    tokens.Add(new Token(TokenType.Newline, newline, lineStart + line.Length, lineNum, col));
                pos += rawLine.Length;
                lineNum++;
                continue;
            }

            // The whole trimmed comment becomes one token; nothing after "//" is split.
            if (IsComment(trimmed))
            {
                tokens.Add(new Token(TokenType.TmdlComment, trimmed, charPos, lineNum, col));
                charPos += trimmed.Length;
            }
            else if (indentLen == 0 && !trimmed.Contains('=') && ObjectTypes.Contains(trimmed.Split(' ', 2)[0]))
            {
                // Reached only at indent 0 for a line without '=' whose first word is an object
                // type, e.g. "table Sales". Split with a limit of 2 leaves the rest of the line as
                // the name.
                var parts = trimmed.Split(' ', 2);
                var objType = parts[0];
                currentObjectType = objType.ToLowerInvariant();
                tokens.Add(new Token(TokenType.TmdlObjectType, objType, charPos, lineNum, col));
                charPos += objType.Length;
                col += objType.Length;

                if (parts.Length > 1)
                {
                    var rest = parts[1];
                    tokens.Add(new Token(TokenType.Whitespace, " ", charPos, lineNum, col));
                    charPos += 1;
                    col += 1;

                    var nameText = rest.Trim();
                    // The name counts as quoted only when it both starts and ends with a single
                    // quote.
                    if (nameText.StartsWith('\'') && nameText.EndsWith('\''))
                        tokens.Add(new Token(TokenType.TmdlSingleQuoted, nameText, charPos, lineNum, col));
                    else
                        tokens.Add(new Token(TokenType.TmdlObjectName, nameText, charPos, lineNum, col));
                    charPos += rest.Length;
                }
            }
            else
            {
                // Check for colon-separated property: "key: value"
                // But NOT if an '=' comes before the ':' (could be DAX: "measure 'a' = expr: more")
                // and NOT if the part before ':' looks like an object type (definition line)
                bool hasColon = trimmed.Contains(':');
                bool hasEquals = trimmed.Contains('=');
                // True when a colon exists and comes before any '='. It is false for "measure 'a'
                // = expr: more", because that line has '=' and starts with an object type. For "x
                // = a:b" the colon comes after the '=', so the line goes to the equals branch.
                bool colonBeforeEquals = hasColon && (!hasEquals || trimmed.IndexOf(':') < trimmed.IndexOf('='))
                    && !(hasEquals && ObjectTypes.Contains(trimmed.Split(' ', 2)[0]));

                if (colonBeforeEquals)
                {
                    // Index of the first colon within the trimmed text; the key is everything
                    // before it.
                    var colonIdx = trimmed.IndexOf(':');
                    var key = trimmed[..colonIdx].Trim();
                    var val = trimmed[(colonIdx + 1)..].Trim();

                    // Only treat as property if key is a known TMDL keyword
                    // or not a known object type (definition lines with colon)
                    var isKnownKey = Catalog.TmdlKeywordCatalog.PropertyNameSet.Contains(key);
                    var isObjectDef = ObjectTypes.Contains(key);

                    // The key is emitted as a property unless it is an object-type word that the
                    // property catalog does not list. In that case the whole line becomes one
                    // Unknown token.
                    if (isKnownKey || !isObjectDef)
                    {
                        tokens.Add(new Token(TokenType.TmdlPropertyKey, key, charPos, lineNum, col));
                        charPos += key.Length;
                        col += key.Length;

                        // The colon is found again in the untrimmed line after the indentation so
                        // that its absolute offset can be computed.
                        var lineColonIdx = line[indentLen..].IndexOf(':');
                        var colonCharPos = lineStart + indentLen + lineColonIdx;
                        // col currently sits just past the key, and the added gap counts any
                        // spaces between key and colon. For "  formatString : x": indent 2, key
                        // length 12, lineColonIdx 13, so col is 3+12=15 plus 1 = 16, the 1-based
                        // column of ':'.
                        tokens.Add(new Token(TokenType.TmdlColon, ":", colonCharPos, lineNum, col + (lineColonIdx - (charPos - lineStart - indentLen))));
                        charPos = colonCharPos + 1;
                        // Resets col to the 1-based column just after the colon; with indent 2 and
                        // colonIdx 13 that is 17.
                        col = indentLen + colonIdx + 2;

                        // A single fixed " " token is emitted and the value is placed immediately
                        // after it, whatever the actual spacing.
                        if (val.Length > 0)
                        {
                            tokens.Add(new Token(TokenType.Whitespace, " ", charPos, lineNum, col));
                            charPos += 1;
                            col += 1;
                            tokens.Add(new Token(TokenType.TmdlPropertyValue, val, charPos, lineNum, col));
                        }
                    }
                    else
                    {
                        tokens.Add(new Token(TokenType.Unknown, trimmed, charPos, lineNum, col));
                    }
                }
                else if (trimmed.Contains('='))
                {
                    // Only the first '=' splits the line; any later '=' stays in afterEq.
                    var eqIndex = trimmed.IndexOf('=');
                    var nameAndType = trimmed[..eqIndex].Trim();
                    var afterEq = trimmed[(eqIndex + 1)..].Trim();
                    var firstWord = nameAndType.Split(' ', 2)[0];

                    var isDefLine = ObjectTypes.Contains(firstWord);
                    var inObject = currentObjectType == "measure" || currentObjectType == "column" || currentObjectType == "kpi";
                    // Matches an indented "name = expr" inside a measure, column or kpi, for
                    // example an expression-valued property of a measure.
                    var isProp = inObject && indentLen > 0 && !isDefLine;

                    // DAX definitions: measure 'x' = expr, column 'x' = expr
                    var isDaxDef = isDefLine && (firstWord.Equals("measure", StringComparison.OrdinalIgnoreCase) ||
                                                 firstWord.Equals("column", StringComparison.OrdinalIgnoreCase));
                    // Partition M def
                    var isMPartitionDef = isDefLine && firstWord.Equals("partition", StringComparison.OrdinalIgnoreCase);

                    // Matches either "partition Sales = m" or, inside a partition, a property line
                    // whose value is exactly "m".
                    if ((currentObjectType == "partition" || isMPartitionDef) && afterEq.Equals("m", StringComparison.OrdinalIgnoreCase))
                    {
                        // Partition M embedded block starts
                        if (nameAndType.Length > 0)
                        {
                            if (isMPartitionDef)
                            {
                                // Emit partition definition parts
                                var defParts = nameAndType.Split(' ', 2);
                                // currentObjectType is set so that later lines of this declaration
                                // are read in partition context.
                                currentObjectType = "partition";
                                tokens.Add(new Token(TokenType.TmdlObjectType, defParts[0], charPos, lineNum, col));
                                charPos += defParts[0].Length;
                                col += defParts[0].Length;
                                if (defParts.Length > 1)
                                {
                                    tokens.Add(new Token(TokenType.Whitespace, " ", charPos, lineNum, col));
                                    charPos++;
                                    col++;
                                    tokens.Add(new Token(defParts[1].StartsWith('\'') ? TokenType.TmdlSingleQuoted : TokenType.TmdlObjectName, defParts[1], charPos, lineNum, col));
                                    charPos += defParts[1].Length;
                                    col += defParts[1].Length;
                                }
                            }
                            else
                            {
                                tokens.Add(new Token(TokenType.TmdlPropertyKey, nameAndType, charPos, lineNum, col));
                                charPos += nameAndType.Length;
                                col += nameAndType.Length;
                            }
                            tokens.Add(new Token(TokenType.Whitespace, " ", charPos, lineNum, col));
                            charPos++;
                            col++;
                        }
                        var eqIdx = line[indentLen..].IndexOf('=');
                        var eqCharPos = lineStart + indentLen + eqIdx;
                        // The marker token text is always "= m" and starts at the '=' offset,
                        // while its column is the running col value.
                        tokens.Add(new Token(TokenType.TmdlEmbeddedMMarker, "= m", eqCharPos, lineNum, col));

                        // Opens an M block. Buffering starts at the next line, whose offset is
                        // this line's start plus its full raw length.
                        embedded = EmbeddedLanguage.M;
                        embeddedIndent = indentLen;
                        embeddedLines.Clear();
                        embeddedStartLine = lineNum + 1;
                        embeddedStartPos = lineStart + rawLine.Length;
                    }
                    else if (isProp || isDaxDef)
                    {
                        // DAX definition or measure property with expression
                        // Emit definition parts if this is a definition
                        if (nameAndType.Length > 0)
                        {
                            if (isDaxDef)
                            {
                                var defParts = nameAndType.Split(' ', 2);
                                // A DAX definition also becomes the current object, so its
                                // indented properties with '=' are treated as DAX.
                                currentObjectType = defParts[0].ToLowerInvariant();
                                tokens.Add(new Token(TokenType.TmdlObjectType, defParts[0], charPos, lineNum, col));
                                charPos += defParts[0].Length;
                                col += defParts[0].Length;
                                if (defParts.Length > 1)
                                {
                                    tokens.Add(new Token(TokenType.Whitespace, " ", charPos, lineNum, col));
                                    charPos++;
                                    col++;
                                    tokens.Add(new Token(defParts[1].StartsWith('\'') ? TokenType.TmdlSingleQuoted : TokenType.TmdlObjectName, defParts[1], charPos, lineNum, col));
                                    charPos += defParts[1].Length;
                                    col += defParts[1].Length;
                                }
                            }
                            else
                            {
                                tokens.Add(new Token(nameAndType.StartsWith('\'') ? TokenType.TmdlSingleQuoted : TokenType.TmdlObjectName, nameAndType, charPos, lineNum, col));
                                charPos += nameAndType.Length;
                                col += nameAndType.Length;
                            }
                            tokens.Add(new Token(TokenType.Whitespace, " ", charPos, lineNum, col));
                            charPos++;
                            col++;
                        }

                        // eqIdx is measured from the end of the indentation, so lineStart +
                        // indentLen + eqIdx is the absolute offset of '='.
                        var eqIdx = line[indentLen..].IndexOf('=');
                        var eqCharPos = lineStart + indentLen + eqIdx;
                        tokens.Add(new Token(TokenType.TmdlEmbeddedDaxMarker, "=", eqCharPos, lineNum, col));

                        // Any expression on the same line after '=' is lexed at once, separately
                        // from the buffered block.
                        var afterMarker = line[(indentLen + eqIdx + 1)..];
                        if (afterMarker.Length > 0)
                        {
                            var markerEnd = lineStart + indentLen + eqIdx + 1;
                            // Use column relative to where lexing was restarted
                            var relativeCol = indentLen + eqIdx + 1;
                            foreach (var exprToken in DaxLexer.Tokenize(afterMarker))
                            {
                                // Offsets are rebased onto the document and the line is forced to
                                // the current one, since afterMarker contains no line break.
                                tokens.Add(exprToken with
                                {
                                    StartIndex = exprToken.StartIndex + markerEnd,
                                    Line = lineNum,
                                    Column = exprToken.Column + relativeCol
                                });
                            }
                        }

                        // The block opens even when the expression began inline, so
                        // deeper-indented continuation lines are buffered too.
                        embedded = EmbeddedLanguage.Dax;
                        embeddedIndent = indentLen;
                        embeddedLines.Clear();
                        embeddedStartLine = lineNum + 1;
                        embeddedStartPos = lineStart + rawLine.Length;
                    }
                    else
                    {
                        // Simple property: name = value
                        if (nameAndType.Length > 0)
                        {
                            if (isDefLine)
                            {
                                // A declaration with '=' that is neither DAX nor M keeps its name
                                // as TmdlObjectName, even when the name is quoted.
                                var defParts = nameAndType.Split(' ', 2);
                                currentObjectType = defParts[0].ToLowerInvariant();
                                tokens.Add(new Token(TokenType.TmdlObjectType, defParts[0], charPos, lineNum, col));
                                charPos += defParts[0].Length;
                                col += defParts[0].Length;
                                if (defParts.Length > 1)
                                {
                                    tokens.Add(new Token(TokenType.Whitespace, " ", charPos, lineNum, col));
                                    charPos++;
                                    col++;
                                    tokens.Add(new Token(TokenType.TmdlObjectName, defParts[1], charPos, lineNum, col));
                                    charPos += defParts[1].Length;
                                    col += defParts[1].Length;
                                }
                            }
                            else
                            {
                                tokens.Add(new Token(TokenType.TmdlPropertyKey, nameAndType, charPos, lineNum, col));
                                charPos += nameAndType.Length;
                                col += nameAndType.Length;
                            }
                            tokens.Add(new Token(TokenType.Whitespace, " ", charPos, lineNum, col));
                            charPos++;
                            col++;
                        }

                        var eqIdx = line[indentLen..].IndexOf('=');
                        var eqCharPos = lineStart + indentLen + eqIdx;
                        // Plain assignment; the value is emitted as one opaque token, not lexed.
                        tokens.Add(new Token(TokenType.TmdlEquals, "=", eqCharPos, lineNum, col));

                        if (afterEq.Length > 0)
                        {
                            // The space and the value are positioned assuming exactly one
                            // character between '=' and the value.
                            tokens.Add(new Token(TokenType.Whitespace, " ", eqCharPos + 1, lineNum, col + 1));
                            tokens.Add(new Token(TokenType.TmdlPropertyValue, afterEq, eqCharPos + 2, lineNum, col + 2));
                        }
                    }
                }
                else if (BooleanProperties.Contains(trimmed))
                {
                    // Bare boolean property (no value needed)
                    tokens.Add(new Token(TokenType.TmdlBoolean, trimmed, charPos, lineNum, col));
                }
                else
                {
                    // Reached by lines with no ':' or '=' that are not bare flags. An object type
                    // here is a declaration at any indent, such as a nested "column Amount", and
                    // it updates currentObjectType.
                    var parts = trimmed.Split(' ', 2);
                    if (ObjectTypes.Contains(parts[0]))
                    {
                        currentObjectType = parts[0].ToLowerInvariant();
                        tokens.Add(new Token(TokenType.TmdlObjectType, parts[0], charPos, lineNum, col));
                        charPos += parts[0].Length;
                        col += parts[0].Length;
                        if (parts.Length > 1)
                        {
                            tokens.Add(new Token(TokenType.Whitespace, " ", charPos, lineNum, col));
                            charPos++;
                            col++;
                            var nameText = parts[1];
                            tokens.Add(new Token(nameText.StartsWith('\'') ? TokenType.TmdlSingleQuoted : TokenType.TmdlObjectName, nameText, charPos, lineNum, col));
                        }
                    }
                    else
                    {
                        // Any other text becomes a single Unknown token covering the trimmed line.
                        tokens.Add(new Token(TokenType.Unknown, trimmed, charPos, lineNum, col));
                    }
                }
            }

            // The newline token starts right after the line's visible text, at lineStart +
            // line.Length.
            if (newline.Length > 0)
                tokens.Add(new Token(TokenType.Newline, newline, lineStart + line.Length, lineNum, col));

            // Advancing by the raw length, terminator included, keeps lineStart equal to the next
            // line's absolute offset.
            pos += rawLine.Length;
            lineNum++;
        }

        // A block still open at end of input is flushed here, since no dedent line arrived to
        // close it.
        if (embedded != EmbeddedLanguage.None && embeddedLines.Count > 0)
            FlushEmbedded(tokens, embeddedLines, embedded, embeddedStartLine, embeddedStartPos);

        return tokens;
    }

    private static void FlushEmbedded(List<Token> tokens, List<string> lines, EmbeddedLanguage lang, int startLineNum, int startPos)
    {
        // Lines keep their terminators and indentation, so each offset inside combined maps
        // one-to-one onto the document from startPos.
        var combined = string.Concat(lines);
        // A block of only blank lines produces no tokens at all.
        if (string.IsNullOrWhiteSpace(combined)) return;

        IReadOnlyList<Token> lexed = lang == EmbeddedLanguage.Dax
            ? DaxLexer.Tokenize(combined)
            : MLexer.Tokenize(combined);

        foreach (var t in lexed)
        {
            tokens.Add(t with
            {
                StartIndex = t.StartIndex + startPos,
                Line = startLineNum + t.Line - 1
            });
        }
    }

    /// <summary>
    /// True for a bare boolean flag, or for "key: ..." when the key is a catalog property name. A
    /// colon at index 0 or no colon returns false.
    /// </summary>
    private static bool LooksLikeTmdlProperty(string trimmed)
    {
        if (BooleanProperties.Contains(trimmed)) return true;
        var colonIdx = trimmed.IndexOf(':');
        if (colonIdx <= 0) return false;
        var keyPart = trimmed[..colonIdx].Trim();
        return Catalog.TmdlKeywordCatalog.PropertyNameSet.Contains(keyPart);
    }

    /// <summary>
    /// Counts leading spaces and tabs and stops at the first other character; a line of only
    /// whitespace counts fully.
    /// </summary>
    private static int CountIndent(string line)
    {
        var count = 0;
        foreach (var c in line)
        {
            if (c is ' ' or '\t') count++;
            else break;
        }
        return count;
    }

    /// <summary>
    /// Any line starting with "//" counts as a comment, and that includes "///".
    /// </summary>
    private static bool IsComment(string trimmed) =>
        trimmed.StartsWith("///") || trimmed.StartsWith("//");

    /// <summary>
    /// Each element keeps its own terminator, and "\r\n" stays together; for example, "a\r\nb"
    /// gives "a\r\n" and "b". An empty source gives an empty list, and a final terminator adds no
    /// trailing empty line.
    /// </summary>
    private static List<string> SplitLines(string source)
    {
        var lines = new List<string>();
        var start = 0;

        while (start < source.Length)
        {
            var end = start;
            while (end < source.Length && source[end] != '\n' && source[end] != '\r') end++;
            if (end < source.Length)
            {
                // A lone '\r' or '\n' also ends a line; only a '\r' followed by '\n' consumes two
                // characters.
                if (source[end] == '\r' && end + 1 < source.Length && source[end + 1] == '\n') end += 2;
                else end++;
            }
            lines.Add(source[start..end]);
            start = end;
        }

        return lines;
    }
}
