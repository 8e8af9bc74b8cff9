namespace SemanticScript.Core.Lexer
{
    /// <summary>Which embedded language marker was detected.</summary>
    public enum EmbeddedLanguage
    {
        /// <summary>
        /// None is value 0, so a default EmbeddedLanguage means no marker was detected.
        /// </summary>
        None,
        Dax,
        M
    }

    /// <summary>
    /// Whitespace, not Unknown, is value 0, so a default TokenType reads as Whitespace. Appending
    /// new members at the end keeps existing numeric values stable.
    /// </summary>
    public enum TokenType
    {
        // ── Shared ────────────────────────────────────────────────────────────
        Whitespace,
        Newline,
        Unknown,

        // ── DAX ───────────────────────────────────────────────────────────────
        DaxKeyword,
        DaxFunction,
        DaxTableRef,
        DaxColumnRef,
        DaxMeasureRef,
        DaxString,
        DaxDateLiteral,
        DaxNumber,
        DaxOperator,
        DaxComment,
        DaxBlockComment,
        DaxParenOpen,
        DaxParenClose,

        // ── TMDL ──────────────────────────────────────────────────────────────
        TmdlObjectType,
        TmdlPropertyKey,
        TmdlPropertyValue,
        TmdlObjectName,
        TmdlColon,
        TmdlEquals,
        TmdlQuotedString,
        TmdlSingleQuoted,
        TmdlBoolean,
        TmdlComment,
        TmdlIndent,
        TmdlEmbeddedDaxMarker,
        TmdlEmbeddedMMarker,

        // ── M ─────────────────────────────────────────────────────────────────
        MKeyword,
        MTypeKeyword,
        MFunction,
        MIdentifier,
        MQuotedIdentifier,
        MString,
        MNumber,
        MOperator,
        MComment,
        MBlockComment,
        MBraceOpen,
        MBraceClose,
        MBracketOpen,
        MBracketClose,
        MParenOpen,
        MParenClose,
        MMetaKeyword,
        /// <summary>An M built-in constant such as #date or #table.</summary>
        MConstant,

        // Other names the lexers and their readers use for the same kinds.
        DaxWhitespace = Whitespace,
        DaxNewline = Newline,
        /// <summary>Any comment a reader may skip between a table name and its [reference]: on one line only a block comment fits.</summary>
        Comment = DaxBlockComment,
        ObjectReference = DaxColumnRef,
        TableNameSingle = DaxTableRef,
        MLineComment = MComment,
        MVerbatimId = MQuotedIdentifier
    }
}
