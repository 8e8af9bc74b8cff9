/*
 * Keeps the editor's text in _value with "\n" line breaks and uses it as the source for every
 * offset. Each change, whether from the caller's Value, from typing (OnInputAsync) or from an edit
 * the component makes itself (ApplyAsync), re-lexes the text through Refresh, which rebuilds the
 * highlight markup and the line numbers. On first render the textarea is handed to the script with
 * a DotNetObjectReference, so the script can call back into OnEditorKey and OnHover. Completion,
 * bracket matching and find-and-replace read the caret and the selection through EditorJsInterop.
 * Edits made by the component are written back into the textarea by the script and reported
 * through ValueChanged.
 */
using System.Globalization;
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using SemanticScript.Blazor.Services;
using SemanticScript.Core;
using SemanticScript.Core.Completion;
using SemanticScript.Core.Editing;
using SemanticScript.Core.Formatter;
using SemanticScript.Core.Hover;
using SemanticScript.Core.Lexer;

namespace SemanticScript.Blazor.Components;

/// <summary>
/// Code editor for DAX, M, TMDL and TMSL: a transparent textarea over a layer highlighted from the
/// lexer's tokens, with line numbers, completion, hover, bracket matching, comment toggling (Ctrl+/),
/// auto-indent, find and replace (Ctrl+F, Ctrl+H) and formatting (Shift+Alt+F).
/// </summary>
public partial class SemanticEditor : ComponentBase, IDisposable
{
    /// <summary>
    /// Handed to the script when the textarea is set up on first render.
    /// </summary>
    private const int TabSize = 4;

    [Inject] private EditorJsInterop Js { get; set; } = default!;

    [Parameter] public EditorMode Mode { get; set; } = EditorMode.Dax;
    [Parameter] public string Value { get; set; } = string.Empty;
    [Parameter] public EventCallback<string> ValueChanged { get; set; }
    [Parameter] public string Height { get; set; } = "400px";
    [Parameter] public bool Dark { get; set; }
    [Parameter] public bool ReadOnly { get; set; }
    [Parameter] public bool ShowLineNumbers { get; set; } = true;
    [Parameter] public bool ShowModeIndicator { get; set; } = true;
    [Parameter] public IEditorContext? EditorContext { get; set; }
    [Parameter] public FormatterOptions? FormatOptions { get; set; }

    /// <summary>
    /// Blazor fills these element references during render, so they can be passed to the script
    /// only once the first render has finished.
    /// </summary>
    private ElementReference _textarea, _pre, _lineNumbers, _popup, _findInput;
    private DotNetObjectReference<SemanticEditor>? _dotNetRef;

    private string _value = string.Empty;
    /// <summary>
    /// The last Value parameter seen, so OnParametersSet can tell a new value from the caller apart
    /// from a repeat of an old one.
    /// </summary>
    private string? _lastValue;
    /// <summary>
    /// Null until the first OnParametersSet, so the first call always counts as a mode change and
    /// runs Refresh.
    /// </summary>
    private EditorMode? _lastMode;
    private IReadOnlyList<Token> _tokens = [];
    /// <summary>
    /// Start offsets of the delimiter tokens that have no partner; BuildHighlight marks them.
    /// </summary>
    private HashSet<int> _unmatched = [];
    private BracketPair? _bracket;
    /// <summary>
    /// Starts as a single space, which is what BuildHighlight produces for empty text.
    /// </summary>
    private string _highlightHtml = " ";
    private string _lineNumbersText = "1";

    private IReadOnlyList<CompletionItem> _completions = [];
    /// <summary>
    /// _completionCaret is the clamped caret at which the list was computed; AcceptAsync replaces
    /// text up to that point.
    /// </summary>
    private int _selected, _completionCaret;
    private CaretCoordinates? _popupAt;
    /// <summary>
    /// Set by the arrow keys and handled after the next render, once the new selection is drawn.
    /// </summary>
    private bool _scrollPopup;

    private HoverInfo? _hover;
    private double _hoverX, _hoverY;

    /// <summary>
    /// _focusFind is set by OpenFindAsync and handled after the next render.
    /// </summary>
    private bool _findOpen, _replaceMode, _caseSensitive, _focusFind;
    private string _findQuery = string.Empty, _replaceText = string.Empty;
    /// <summary>
    /// Start offsets of every match of _findQuery; _current indexes this list and is -1 when there
    /// is no match.
    /// </summary>
    private IReadOnlyList<int> _matches = [];
    private RangeRect[] _hitRects = [];
    private int _current = -1;

    /// <summary>
    /// Any mode other than the three named ones is shown as TMSL.
    /// </summary>
    private string ModeName => Mode switch
    {
        EditorMode.Dax => "DAX",
        EditorMode.M => "M",
        EditorMode.Tmdl => "TMDL",
        _ => "TMSL"
    };

    protected override void OnParametersSet()
    {
        // Value is taken only when the caller changes it, so a caller that doesn't bind it and
        // re-renders with its old value keeps what was typed. The textarea reports line breaks as
        // "\n", so offsets from the browser match the text only with "\n" line breaks.
        bool changed = Mode != _lastMode;
        if (Value != _lastValue)
        {
            _lastValue = Value;
            // A null Value is read as empty text.
            string value = (Value ?? string.Empty).Replace("\r\n", "\n");
            // Only a real difference triggers Refresh, so a Value that merely repeats what was
            // just typed (after "\r\n" is folded) leaves the tokens alone.
            changed |= value != _value;
            _value = value;
        }
        _lastMode = Mode;
        if (changed) Refresh();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            _dotNetRef = DotNetObjectReference.Create(this);
            await Js.SetupEditorAsync(_textarea, TabSize, _dotNetRef);
        }
        // The flag is cleared before the await so the focus call runs only once per request.
        if (_focusFind)
        {
            _focusFind = false;
            await Js.FocusElementAsync(_findInput, true);
        }
        if (_scrollPopup)
        {
            _scrollPopup = false;
            await Js.ScrollSelectedIntoViewAsync(_popup);
        }
    }

    /// <summary>Formats the whole text with <see cref="FormatEngine"/> and <see cref="FormatOptions"/>; a read-only editor stays as it is.</summary>
    public async Task FormatDocumentAsync()
    {
        if (ReadOnly) return;
        string formatted = FormatEngine.Format(_value, Mode, FormatOptions);
        // An edit only happens when formatting changed something; the caret then goes to the start
        // of the text and focus is not taken.
        if (formatted != _value) await ApplyAsync(formatted, 0, 0, false);
        StateHasChanged();
    }

    /// <summary>Called by the script for the keys it holds back from the textarea; the offsets are the textarea's selection.</summary>
    [JSInvokable]
    public async Task OnEditorKey(string command, int selectionStart, int selectionEnd)
    {
        // The order of the cases matters: Enter or Tab first accepts an open completion, and only
        // when the list is empty does Enter reach the auto-indent case below. Commands that match
        // no case only cause a re-render.
        switch (command)
        {
            case "ArrowDown" or "ArrowUp" when _completions.Count > 0:
                // Steps through the list with wraparound; with 3 items, ArrowUp at 0 gives (0 + 2)
                // % 3 = 2, and ArrowDown at 2 gives 3 % 3 = 0.
                _selected = (_selected + (command == "ArrowDown" ? 1 : _completions.Count - 1)) % _completions.Count;
                _scrollPopup = true;
                break;
            case "Enter" or "Tab" when _completions.Count > 0:
                await AcceptAsync(_completions[_selected]);
                break;
            case "Escape":
                _completions = [];
                break;
            case "Find" or "Replace":
                await OpenFindAsync(command == "Replace");
                break;
            case "Format":
                await FormatDocumentAsync();
                break;
            case "Complete" when !ReadOnly:
                await UpdateCompletionsAsync(selectionStart);
                break;
            case "ToggleComment" when !ReadOnly:
                await ToggleCommentAsync(selectionStart, selectionEnd);
                break;
            case "Enter" when !ReadOnly:
                var newLine = AutoIndenter.InsertNewLine(_value, selectionStart, selectionEnd);
                await ApplyAsync(newLine.Text, newLine.CaretOffset, newLine.CaretOffset, true);
                break;
        }
        StateHasChanged();
    }

    /// <summary>Called by the script when the mouse rests over the text (offset -1 when it leaves); x and y are relative to the text area.</summary>
    [JSInvokable]
    public void OnHover(int offset, double x, double y)
    {
        // TMSL gets no hover, and neither does an offset of -1.
        HoverInfo? hover = offset < 0 || Mode == EditorMode.Tmsl ? null : HoverEngine.GetHoverInfo(_value, offset, Mode, EditorContext);
        // Skips the re-render while the mouse moves over text that has no hover both before and
        // after.
        if (hover is null && _hover is null) return;
        (_hover, _hoverX, _hoverY) = (hover, x, y);
        StateHasChanged();
    }

    private async Task OnInputAsync(ChangeEventArgs e)
    {
        _value = e.Value?.ToString() ?? string.Empty;
        _hover = null;
        Refresh();
        await ValueChanged.InvokeAsync(_value);
        // The caret is read after the value has been passed on, and it drives both bracket
        // matching and completion.
        int caret = await Js.GetSelectionStartAsync(_textarea);
        SetBracket(caret);
        // Completion opens while a name or a reference is typed and closes on anything else.
        char typed = caret > 0 && caret <= _value.Length ? _value[caret - 1] : ' ';
        if (char.IsLetterOrDigit(typed) || typed is '_' or '.' or '[' or '\'' or '"') await UpdateCompletionsAsync(caret);
        else _completions = [];
        // Searches again so the matches follow the edited text.
        if (_findOpen) await SearchAsync();
    }

    private Task OnScrollAsync()
    {
        // A hover box would be left in the wrong place once the text scrolls, so it is dropped.
        _hover = null;
        return Js.SyncScrollAsync(_textarea, _pre, _lineNumbers).AsTask();
    }

    private async Task OnClickAsync()
    {
        _completions = [];
        await UpdateCaretAsync();
    }

    private async Task UpdateCaretAsync() => SetBracket(await Js.GetSelectionStartAsync(_textarea));

    private void CloseCompletion() => _completions = [];

    /// <summary>Re-lexes the text and rebuilds the highlighted layer and the line numbers.</summary>
    private void Refresh()
    {
        // TMSL gets no tokens, so its text has no highlighting, no bracket matching and no
        // unmatched marks.
        _tokens = Mode switch
        {
            EditorMode.Dax => DaxLexer.Tokenize(_value),
            EditorMode.M => MLexer.Tokenize(_value),
            EditorMode.Tmdl => TmdlLexer.Tokenize(_value),
            _ => []
        };
        _unmatched = DelimiterBalanceChecker.FindUnmatchedOffsets(_tokens);
        // The old pair's offsets may no longer fit the new text; callers set it again through
        // SetBracket.
        _bracket = null;
        // One line per "\n" plus one, so "a\nb\n" gives "1\n2\n3".
        _lineNumbersText = string.Join('\n', Enumerable.Range(1, _value.Count(c => c == '\n') + 1));
        BuildHighlight();
    }

    private void SetBracket(int caret)
    {
        BracketPair? pair = BracketMatcher.FindMatchAt(_tokens, caret);
        // The markup is rebuilt only when the matched pair is different, compared with ==.
        if (pair == _bracket) return;
        _bracket = pair;
        BuildHighlight();
    }

    private void BuildHighlight()
    {
        var html = new StringBuilder();
        int pos = 0;
        foreach (Token token in _tokens)
        {
            // start is at least pos, so text already written is never written again, and end is
            // clamped to the text length.
            int start = Math.Max(token.StartIndex, pos), end = Math.Min(token.StartIndex + token.Text.Length, _value.Length);
            string? css = TokenClass(token.Type);
            // Appending to a null class still gives " sse-unmatched", so an unmatched delimiter is
            // marked even when its type has no style; Trim removes the leading space.
            if (_unmatched.Contains(token.StartIndex)) css += " sse-unmatched";
            if (_bracket is { } pair && (token.StartIndex == pair.OpenOffset || token.StartIndex == pair.CloseOffset)) css += " sse-bracket-match";
            // A token with no class and no mark gets no span; its text is written out later, as
            // part of the next gap or the tail.
            if (css is null || end <= start) continue;
            // The gap between the last written position and this token goes out as plain encoded
            // text.
            html.Append(WebUtility.HtmlEncode(_value[pos..start]))
                .Append("<span class=\"").Append(css.Trim()).Append("\">")
                .Append(WebUtility.HtmlEncode(_value[start..end])).Append("</span>");
            pos = end;
        }
        // The trailing space gives a last empty line the height it has in the textarea.
        _highlightHtml = html.Append(WebUtility.HtmlEncode(_value[pos..])).Append(' ').ToString();
    }

    /// <summary>
    /// Returns null for token types that get no style.
    /// </summary>
    private static string? TokenClass(TokenType type) => type switch
    {
        TokenType.DaxKeyword or TokenType.MKeyword or TokenType.MMetaKeyword or TokenType.TmdlObjectType => "sse-keyword",
        TokenType.DaxFunction or TokenType.MFunction => "sse-function",
        TokenType.DaxTableRef or TokenType.TmdlObjectName or TokenType.MQuotedIdentifier => "sse-name",
        TokenType.DaxColumnRef or TokenType.DaxMeasureRef => "sse-column",
        TokenType.DaxString or TokenType.DaxDateLiteral or TokenType.MString or TokenType.TmdlQuotedString
            or TokenType.TmdlSingleQuoted => "sse-string",
        TokenType.DaxNumber or TokenType.MNumber or TokenType.TmdlBoolean or TokenType.MConstant => "sse-number",
        TokenType.DaxComment or TokenType.DaxBlockComment or TokenType.TmdlComment or TokenType.MComment
            or TokenType.MBlockComment => "sse-comment",
        TokenType.DaxOperator or TokenType.MOperator or TokenType.TmdlColon or TokenType.TmdlEquals
            or TokenType.TmdlEmbeddedDaxMarker or TokenType.TmdlEmbeddedMMarker => "sse-operator",
        TokenType.TmdlPropertyKey => "sse-property",
        TokenType.TmdlPropertyValue => "sse-value",
        TokenType.MTypeKeyword => "sse-type",
        TokenType.DaxParenOpen or TokenType.DaxParenClose or TokenType.MParenOpen or TokenType.MParenClose
            or TokenType.MBraceOpen or TokenType.MBraceClose or TokenType.MBracketOpen or TokenType.MBracketClose => "sse-bracket",
        _ => null
    };

    /// <summary>The language at the caret: in TMDL, that of the last token before it (DAX or M inside an expression).</summary>
    private EmbeddedLanguage EmbeddedAt(int caret)
    {
        // Walks the tokens in list order up to the first one that starts at or after the caret and
        // keeps the language of the last one that sets it. The ranges rely on the enum order: DAX
        // types, M types, and TMDL structure types below TmdlIndent, which reset to None. Any
        // other type leaves the language as it was.
        var language = EmbeddedLanguage.None;
        foreach (Token token in _tokens)
        {
            if (token.StartIndex >= caret) break;
            language = token.Type switch
            {
                TokenType.TmdlEmbeddedDaxMarker or >= TokenType.DaxKeyword and <= TokenType.DaxParenClose => EmbeddedLanguage.Dax,
                TokenType.TmdlEmbeddedMMarker or >= TokenType.MKeyword and <= TokenType.MConstant => EmbeddedLanguage.M,
                >= TokenType.TmdlObjectType and < TokenType.TmdlIndent => EmbeddedLanguage.None,
                _ => language
            };
        }
        return language;
    }

    private async Task UpdateCompletionsAsync(int caret)
    {
        _completionCaret = Math.Clamp(caret, 0, _value.Length);
        _completions = CompletionEngine.GetCompletions(_value, _completionCaret, Mode, EmbeddedAt(_completionCaret), EditorContext);
        _selected = 0;
        // Caret coordinates are only fetched when there is a list to place.
        if (_completions.Count > 0) _popupAt = await Js.GetCaretCoordinatesAsync(_textarea, _completionCaret);
    }

    /// <summary>Replaces the partial name before the caret with the item's text.</summary>
    private async Task AcceptAsync(CompletionItem item)
    {
        int caret = Math.Min(_completionCaret, _value.Length);
        int start = ReplaceStart(caret);
        _completions = [];
        // The caret ends just after the inserted text; for "SUM(Sa" with item "Sales", start is 4
        // and the caret goes to 9.
        await ApplyAsync(_value[..start] + item.InsertText + _value[caret..], start + item.InsertText.Length, start + item.InsertText.Length, true);
    }

    /// <summary>Start of the text a completion replaces: in DAX the name after an open '[' or quote, else the word before the caret.</summary>
    private int ReplaceStart(int caret)
    {
        if (Mode == EditorMode.Dax || EmbeddedAt(caret) == EmbeddedLanguage.Dax)
        {
            // Offset just after the last "\n" before the caret, or 0 on the first line.
            int lineStart = caret == 0 ? 0 : _value.LastIndexOf('\n', caret - 1) + 1;
            string line = _value[lineStart..caret];
            int bracket = line.LastIndexOf('[');
            // An unclosed '[' on the line means a column or measure name is being typed, so
            // everything after it is replaced, spaces included; for "[Total Sa" the replacement
            // starts just after the bracket.
            if (bracket >= 0 && line.IndexOf(']', bracket) < 0) return lineStart + bracket + 1;
            // An odd count of quotes means the caret is inside a quoted table name, so the
            // replacement starts after the last quote.
            if (line.Count(c => c == '\'') % 2 == 1) return lineStart + line.LastIndexOf('\'') + 1;
        }
        int wordStart = caret;
        while (wordStart > 0 && (char.IsLetterOrDigit(_value[wordStart - 1]) || _value[wordStart - 1] is '_' or '.')) wordStart--;
        return wordStart;
    }

    /// <summary>Uncomments the selected lines when all of them are commented, else comments them.</summary>
    private async Task ToggleCommentAsync(int selectionStart, int selectionEnd)
    {
        int blockStart = selectionStart == 0 ? 0 : _value.LastIndexOf('\n', selectionStart - 1) + 1;
        // Searching from selectionEnd - 1 stops a selection that ends just after a line break from
        // taking in the next line; Math.Max covers an empty selection.
        int blockEnd = _value.IndexOf('\n', Math.Max(selectionStart, selectionEnd - 1));
        // Blank lines are ignored, so a block that has only blank lines counts as commented and
        // goes to Uncomment.
        bool commented = _value[blockStart..(blockEnd < 0 ? _value.Length : blockEnd)].Split('\n')
            .All(line => line.Trim().Length == 0 || line.TrimStart().StartsWith("//", StringComparison.Ordinal));
        var result = commented
            ? LineCommentToggler.Uncomment(_value, selectionStart, selectionEnd)
            : LineCommentToggler.Comment(_value, selectionStart, selectionEnd);
        // Nothing is applied when the toggler reports no change.
        if (result.Changed) await ApplyAsync(result.Text, result.SelectionStart, result.SelectionEnd, true);
    }

    /// <summary>Puts an edit's text into the editor and the caller's binding, and sets the selection.</summary>
    private async Task ApplyAsync(string text, int selectionStart, int selectionEnd, bool focus)
    {
        _value = text;
        // Refresh runs before the rest so that the tokens match the new text when SetBracket reads
        // them.
        Refresh();
        await ValueChanged.InvokeAsync(text);
        // The script writes the text and the selection into the textarea itself.
        await Js.ApplyEditAsync(_textarea, text, selectionStart, selectionEnd, focus);
        // Refresh has just cleared the bracket pair, so it is set again here for the new caret.
        SetBracket(selectionStart);
        if (_findOpen) await SearchAsync();
    }

    private async Task OpenFindAsync(bool replace)
    {
        string selected = await Js.GetSelectedTextAsync(_textarea);
        // Only a selection on a single line becomes the query; otherwise the earlier query stays.
        if (selected.Length > 0 && !selected.Contains('\n')) _findQuery = selected;
        _findOpen = true;
        // A read-only editor opens find without the replace fields.
        _replaceMode = replace && !ReadOnly;
        _focusFind = true;
        await SearchAsync();
    }

    private async Task SearchAsync()
    {
        _matches = TextSearcher.FindMatches(_value, _findQuery, _caseSensitive);
        // The current match index is kept across searches and clamped to the new count.
        _current = _matches.Count == 0 ? -1 : Math.Clamp(_current, 0, _matches.Count - 1);
        // The script measures a rectangle for each [start, end) pair; HitsMarkup draws them.
        _hitRects = _matches.Count == 0 ? [] : await Js.GetRangeRectsAsync(_textarea, _matches.Select(m => new[] { m, m + _findQuery.Length }).ToArray());
    }

    private async Task FindNextAsync(bool forward)
    {
        if (_matches.Count == 0) return;
        SelectionRange selection = await Js.GetSelectionRangeAsync(_textarea);
        // Searching forward from the selection end and backward from its start moves past the
        // match that is already selected, so each Enter goes to the next one.
        _current = TextSearcher.NextMatchIndex(_matches, forward ? selection.End : selection.Start, forward);
        await Js.RevealSelectionAsync(_textarea, _matches[_current], _matches[_current] + _findQuery.Length);
    }

    private async Task ReplaceAsync()
    {
        // Nothing is replaced while there is no current match.
        if (_current < 0) return;
        int at = _matches[_current];
        // The caret goes after the replacement, so the following FindNextAsync searches on from
        // there.
        int end = at + _replaceText.Length;
        await ApplyAsync(TextSearcher.ReplaceAt(_value, at, _findQuery.Length, _replaceText), end, end, false);
        await FindNextAsync(true);
    }

    private async Task ReplaceAllAsync()
    {
        var (text, count) = TextSearcher.ReplaceAll(_value, _findQuery, _replaceText, _caseSensitive);
        // After a replace-all the caret goes back to the start of the text.
        if (count > 0) await ApplyAsync(text, 0, 0, false);
    }

    private async Task ToggleCaseAsync()
    {
        _caseSensitive = !_caseSensitive;
        await SearchAsync();
    }

    private async Task OnFindKeyAsync(KeyboardEventArgs e)
    {
        // Shift+Enter steps backward.
        if (e.Key == "Enter") await FindNextAsync(!e.ShiftKey);
        else if (e.Key == "Escape") await CloseFindAsync();
    }

    private async Task OnReplaceKeyAsync(KeyboardEventArgs e)
    {
        if (e.Key == "Enter") await ReplaceAsync();
        else if (e.Key == "Escape") await CloseFindAsync();
    }

    private async Task CloseFindAsync()
    {
        _findOpen = false;
        // Clearing the matches and rectangles removes the highlights together with the panel.
        _matches = [];
        _hitRects = [];
        await Js.FocusElementAsync(_textarea, false);
    }

    /// <summary>
    /// One span per match rectangle, placed by its pixel values; the current match also gets the
    /// "current" class.
    /// </summary>
    private string HitsMarkup() => string.Concat(_hitRects.Select((r, i) =>
        $"<span class=\"sse-find-hit{(i == _current ? " current" : "")}\" style=\"top:{Px(r.Top)};left:{Px(r.Left)};width:{Px(r.Width)};height:{Px(r.Height)}\"></span>"));

    /// <summary>
    /// The invariant culture keeps '.' as the decimal point in CSS, and "0.##" allows at most two
    /// decimals, so 12.5 gives "12.5px" and 3 gives "3px".
    /// </summary>
    private static string Px(double value) => value.ToString("0.##", CultureInfo.InvariantCulture) + "px";

    /// <summary>
    /// Releases the reference given to the script in OnAfterRenderAsync.
    /// </summary>
    public void Dispose() => _dotNetRef?.Dispose();
}
