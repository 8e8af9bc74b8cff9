/*
 * Renders a chat panel where the user asks for DAX queries and gets replies from the injected
 * DaxAssistantService. BuildRenderTree draws a header, a message area and a multiline input by
 * hand, all from the private _turns list, _input and _isBusy. Send and the public AskFixAsync both
 * go through SendTurn. SendTurn adds the user turn, shows a busy row, sends the non-error history
 * and the current Model to AskAsync, then appends either the reply or an error turn. When
 * ExtractDax finds DAX in a reply, that turn gets Insert and Insert & Run buttons, which pass the
 * text to the parent through callbacks.
 */
using BelveFen.TelemetryForge.Desktop;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AnalysisServices.Tabular;
using Microsoft.JSInterop;
using MudBlazor;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Ai;
using AldaNo.UI.Services;

namespace AldaNo.UI.Components
{
    /// <summary>The AI DAX assistant — a slide-in chat that turns a business question into a query.</summary>
    public class DaxAssistantPanel : ComponentBase
    {
        /// <summary>One turn in the chat, pre-rendered into text.</summary>
        private sealed record ChatTurn(AiChatRole Role, string Content, string RawContent, bool IsError, string? Dax);

        /// <summary>
        /// Ordered chat history: rendering walks it in order, and Conversation builds the provider
        /// history from it, so insertion order is the conversation order. Each user turn keeps a
        /// display text in Content and a model text in RawContent.
        /// </summary>
        private readonly List<ChatTurn> _turns = new();
        /// <summary>
        /// Text of the input box, updated by ValueChanged on every keystroke. Send trims it and
        /// clears it before the request starts.
        /// </summary>
        private string _input = "";
        /// <summary>
        /// True while AskAsync is awaited. It disables the input and the Send button and adds the
        /// "Thinking…" row below the messages.
        /// </summary>
        private bool _isBusy;
        /// <summary>
        /// Captured when the messages div renders and handed to the scrollElemToBottom JavaScript
        /// function, so it only refers to a real element after the first render.
        /// </summary>
        private ElementReference _messagesRef;

        // ── Icons ───────────────────────────────────────────────────────────

        private const string AiIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 9l1.25-2.75L23 5l-2.75-1.25L19 1l-1.25 2.75L15 5l2.75 1.25L19 9zm-7.5.5L9 4 6.5 9.5 1 12l5.5 2.5L9 20l2.5-5.5L17 12l-5.5-2.5zM19 15l-1.25 2.75L15 19l2.75 1.25L19 23l1.25-2.75L23 19l-2.75-1.25L19 15z\"/>";
        private const string ClearIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M15 16h4v2h-4zm0-8h7v2h-7zm0 4h6v2h-6zM3 18c0 1.1.9 2 2 2h6c1.1 0 2-.9 2-2V8H3v10zM14 5h-3l-1-1H6L5 5H2v2h12z\"/>";
        private const string CloseIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 6.41L17.59 5 12 10.59 6.41 5 5 6.41 10.59 12 5 17.59 6.41 19 12 13.41 17.59 19 19 17.59 13.41 12z\"/>";
        private const string KeyIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M21,10h-8.35C11.83,7.67,9.61,6,7,6c-3.31,0-6,2.69-6,6s2.69,6,6,6c2.61,0,4.83-1.67,5.65-4H13l2,2l2-2l2,2l4-4.04L21,10z M7,15c-1.65,0-3-1.35-3-3c0-1.65,1.35-3,3-3s3,1.35,3,3C10,13.65,8.65,15,7,15z\"/></g>";
        private const string ModelIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M20 3H5c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h15c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2zm0 2v3H5V5h15zm-5 14h-5v-9h5v9zM5 10h3v9H5v-9zm12 9v-9h3v9h-3z\"/>";
        private const string InsertIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M11 9l1.42 1.42L8.83 14H18V4h2v12H8.83l3.59 3.58L11 21l-6-6 6-6z\"/>";
        private const string RunIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M8 5v14l11-7z\"/>";
        private const string SendIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M2.01 21L23 12 2.01 3 2 10l15 2-15 2z\"/>";

        /// <summary>
        /// Emitted as a raw style element after the panel root on each render. The class names must
        /// match those set in BuildRenderTree, including the user, assistant, error and thinking
        /// modifiers that are combined on each message. Colors come from MudBlazor palette CSS
        /// variables, so they follow the active theme. The assistant-messages block is the only
        /// flex:1 scrolling region, and it is the element ScrollToBottom scrolls.
        /// </summary>
        private const string StyleMarkup =
            "<style>\r\n" +
            "    .dax-assistant { display: flex; flex-direction: column; height: 100%; overflow: hidden; background: var(--mud-palette-surface); }\r\n" +
            "    .assistant-header { display: flex; align-items: center; gap: 6px; padding: 6px 8px; border-bottom: 1px solid var(--mud-palette-lines-default); flex-shrink: 0; }\r\n" +
            "    .assistant-title { font-size: 13px; font-weight: 600; }\r\n" +
            "    .sm-ai-accent { color: var(--mud-palette-secondary); }\r\n" +
            "    .assistant-messages { flex: 1; overflow-y: auto; padding: 8px; display: flex; flex-direction: column; gap: 8px; }\r\n" +
            "    .assistant-hint { display: flex; flex-direction: column; align-items: center; text-align: center; padding: 24px 12px; gap: 4px; }\r\n" +
            "    .assistant-examples { display: flex; flex-direction: column; gap: 6px; margin-top: 10px; width: 100%; }\r\n" +
            "    .assistant-example { font-size: 12px; padding: 6px 8px; border: 1px solid var(--mud-palette-lines-default); border-radius: 6px; cursor: pointer; color: var(--mud-palette-text-secondary); }\r\n" +
            "    .assistant-example:hover { background: var(--mud-palette-action-default-hover); }\r\n" +
            "    .assistant-msg { border-radius: 8px; padding: 7px 10px; font-size: 13px; max-width: 100%; white-space: pre-wrap; word-break: break-word; }\r\n" +
            "    .assistant-msg.user { background: var(--mud-palette-primary-hover); align-self: flex-end; max-width: 90%; }\r\n" +
            "    .assistant-msg.assistant { background: var(--mud-palette-background-gray); align-self: flex-start; max-width: 95%; }\r\n" +
            "    .assistant-msg.error { background: var(--mud-palette-error-hover); color: var(--mud-palette-error-text); }\r\n" +
            "    .assistant-msg.thinking { display: flex; align-items: center; gap: 8px; color: var(--mud-palette-text-secondary); font-size: 12px; }\r\n" +
            "    .assistant-msg-body { font-family: var(--mud-typography-body1-family); }\r\n" +
            "    .assistant-dax-actions { display: flex; gap: 4px; margin-top: 6px; border-top: 1px solid var(--mud-palette-lines-default); padding-top: 4px; }\r\n" +
            "    .assistant-input { display: flex; align-items: flex-end; gap: 6px; padding: 8px; border-top: 1px solid var(--mud-palette-lines-default); flex-shrink: 0; }\r\n" +
            "    .assistant-input .mud-input-control { flex: 1; }\r\n" +
            "</style>";

        // ── Parameters ──────────────────────────────────────────────────────

        [Parameter] public Model? Model { get; set; }

        /// <summary>Supplies the open model + active query. Passed as a DELEGATE so the panel asks
        /// at send time and never snapshots stale context.</summary>
        [Parameter] public Func<DaxAssistantContext>? ContextProvider { get; set; }

        /// <summary>
        /// Raised by the header close button; the panel does not hide itself, so the parent decides
        /// what closing means.
        /// </summary>
        [Parameter] public EventCallback OnClose { get; set; }
        /// <summary>
        /// Receives the DAX text that ExtractDax pulled out of a reply; InsertDax awaits it before
        /// recording the feature use.
        /// </summary>
        [Parameter] public EventCallback<string> OnInsertDax { get; set; }
        /// <summary>
        /// Same payload as OnInsertDax; the parent is expected to insert the text and also execute
        /// it.
        /// </summary>
        [Parameter] public EventCallback<string> OnInsertAndRun { get; set; }

        /// <summary>
        /// Used only by ScrollToBottom.
        /// </summary>
        [Inject] private IJSRuntime JSRuntime { get; set; } = default!;
        [Inject] private IFeatureTracker FeatureTracker { get; set; } = default!;
        [Inject] private DebugLogService DebugLogService { get; set; } = default!;
        [Inject] private NotificationService Notifications { get; set; } = default!;
        /// <summary>
        /// IsAvailable gates both what is rendered and whether SendTurn does anything;
        /// UnavailableReason is shown as the hint text when it is false.
        /// </summary>
        [Inject] private DaxAssistantService Assistant { get; set; } = default!;

        // ── Layout ──────────────────────────────────────────────────────────

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The root is a flex column, and the header and input have flex-shrink 0, so only the
            // message list scrolls. Sequence numbers are fixed literals tied to each source
            // position; Blazor's diffing matches frames by them, so a newly added frame needs an
            // unused number.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "dax-assistant");

            // Header
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "assistant-header");
            builder.OpenComponent<MudIcon>(4);
            builder.AddComponentParameter(5, "Icon", AiIcon);
            builder.AddComponentParameter(6, "Size", Size.Small);
            builder.AddComponentParameter(7, "Class", "sm-ai-accent");
            builder.CloseComponent();
            builder.AddMarkupContent(9, "<span class=\"assistant-title\">DAX Assistant</span>");
            builder.OpenComponent<MaturityBadge>(10);
            builder.AddComponentParameter(11, "Level", "Beta");
            builder.CloseComponent();
            builder.OpenComponent<MudSpacer>(13);
            builder.CloseComponent();
            // The clear button is rendered only when there is at least one turn to remove.
            if (_turns.Count > 0)
            {
                builder.OpenComponent<MudTooltip>(14);
                builder.AddComponentParameter(15, "Text", "Clear conversation");
                builder.AddAttribute(16, "ChildContent", (RenderFragment)(b =>
                {
                    b.OpenComponent<MudIconButton>(17);
                    b.AddComponentParameter(18, "Icon", ClearIcon);
                    b.AddComponentParameter(19, "Size", Size.Small);
                    // ClearChat is wrapped in an EventCallback, which re-renders the component
                    // after the handler returns, so the emptied list shows without an explicit
                    // StateHasChanged.
                    b.AddComponentParameter(20, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearChat));
                    b.CloseComponent();
                }));
                builder.CloseComponent();
            }
            builder.OpenComponent<MudIconButton>(21);
            builder.AddComponentParameter(22, "Icon", CloseIcon);
            builder.AddComponentParameter(23, "Size", Size.Small);
            // Wrapping the OnClose EventCallback forwards the click straight to the parent's
            // handler.
            builder.AddComponentParameter(24, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
            builder.CloseComponent();
            builder.CloseElement();

            // Messages
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "assistant-messages");
            // Stores the rendered messages div into _messagesRef for the JavaScript scroll call.
            builder.AddElementReferenceCapture(28, r => _messagesRef = r);
            // The states are checked in priority order: the service is unavailable, then no model
            // is loaded, then an empty chat with example prompts, otherwise the turns. The busy
            // row below is added after whichever of these is shown.
            if (!Assistant.IsAvailable)
            {
                builder.OpenElement(29, "div");
                builder.AddAttribute(30, "class", "assistant-hint");
                builder.OpenComponent<MudIcon>(31);
                builder.AddComponentParameter(32, "Icon", KeyIcon);
                builder.AddComponentParameter(33, "Size", Size.Large);
                builder.AddComponentParameter(34, "Color", Color.Secondary);
                builder.CloseComponent();
                builder.OpenComponent<MudText>(36);
                builder.AddComponentParameter(37, "Typo", Typo.body2);
                builder.AddComponentParameter(38, "Color", Color.Secondary);
                builder.AddComponentParameter(39, "Class", "mt-2");
                builder.AddAttribute(40, "ChildContent", (RenderFragment)(b => b.AddContent(41, Assistant.UnavailableReason)));
                builder.CloseComponent();
                builder.CloseElement();
            }
            else if (Model is null)
            {
                builder.OpenElement(42, "div");
                builder.AddAttribute(43, "class", "assistant-hint");
                builder.OpenComponent<MudIcon>(44);
                builder.AddComponentParameter(45, "Icon", ModelIcon);
                builder.AddComponentParameter(46, "Size", Size.Large);
                builder.AddComponentParameter(47, "Color", Color.Secondary);
                builder.CloseComponent();
                builder.OpenComponent<MudText>(49);
                builder.AddComponentParameter(50, "Typo", Typo.body2);
                builder.AddComponentParameter(51, "Color", Color.Secondary);
                builder.AddComponentParameter(52, "Class", "mt-2");
                builder.AddAttribute(53, "ChildContent", (RenderFragment)(b => b.AddContent(54, "Select a model in the sidebar first.")));
                builder.CloseComponent();
                builder.CloseElement();
            }
            else if (_turns.Count == 0)
            {
                builder.OpenElement(55, "div");
                builder.AddAttribute(56, "class", "assistant-hint");
                builder.OpenComponent<MudText>(57);
                builder.AddComponentParameter(58, "Typo", Typo.body2);
                builder.AddComponentParameter(59, "Color", Color.Secondary);
                builder.AddAttribute(60, "ChildContent", (RenderFragment)(b => b.AddContent(61, "Ask for a query, or a fix. Try:")));
                builder.CloseComponent();
                builder.OpenElement(63, "div");
                builder.AddAttribute(64, "class", "assistant-examples");
                builder.OpenElement(65, "div");
                builder.AddAttribute(66, "class", "assistant-example");
                // Prefill only sets _input, so the user still has to send. For example, clicking
                // the first example puts "Top 10 customers by total revenue" into the box, which
                // also enables Send.
                builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Prefill("Top 10 customers by total revenue")));
                builder.AddContent(68, "\"Top 10 customers by total revenue\"");
                builder.CloseElement();
                builder.OpenElement(70, "div");
                builder.AddAttribute(71, "class", "assistant-example");
                builder.AddAttribute(72, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Prefill("Sales by month for 2025")));
                builder.AddContent(73, "\"Sales by month for 2025\"");
                builder.CloseElement();
                builder.OpenElement(75, "div");
                builder.AddAttribute(76, "class", "assistant-example");
                builder.AddAttribute(77, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Prefill("Explain what this query does")));
                builder.AddContent(78, "\"Explain what this query does\"");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                // Each turn renders as a bubble showing Content, not RawContent, so any context
                // attached for the model stays out of view.
                foreach (var turn in _turns)
                {
                    builder.OpenElement(79, "div");
                    // For a normal user turn this gives "assistant-msg user " with a trailing
                    // space; a failed reply gives "assistant-msg assistant error".
                    builder.AddAttribute(80, "class", "assistant-msg " + (turn.Role == AiChatRole.User ? "user" : "assistant") + " " + (turn.IsError ? "error" : ""));
                    builder.OpenElement(81, "div");
                    builder.AddAttribute(82, "class", "assistant-msg-body");
                    // AddContent renders plain text, so markup in a reply appears literally; the
                    // pre-wrap rule in StyleMarkup keeps its line breaks.
                    builder.AddContent(83, turn.Content);
                    builder.CloseElement();
                    // Dax is non-null only for successful assistant turns where ExtractDax found a
                    // query; user turns and error turns are created with null.
                    if (turn.Dax != null)
                    {
                        builder.OpenElement(84, "div");
                        builder.AddAttribute(85, "class", "assistant-dax-actions");
                        builder.OpenComponent<MudButton>(86);
                        builder.AddComponentParameter(87, "Size", Size.Small);
                        builder.AddComponentParameter(88, "Variant", Variant.Text);
                        builder.AddComponentParameter(89, "StartIcon", InsertIcon);
                        // The lambda captures the foreach variable, which is fresh on each
                        // iteration, so each button sends its own turn's DAX.
                        builder.AddComponentParameter(90, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => InsertDax(turn.Dax!)));
                        builder.AddAttribute(91, "ChildContent", (RenderFragment)(b => b.AddContent(92, "Insert")));
                        builder.CloseComponent();
                        builder.OpenComponent<MudButton>(94);
                        builder.AddComponentParameter(95, "Size", Size.Small);
                        builder.AddComponentParameter(96, "Variant", Variant.Text);
                        builder.AddComponentParameter(97, "Color", Color.Primary);
                        builder.AddComponentParameter(98, "StartIcon", RunIcon);
                        builder.AddComponentParameter(99, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => InsertAndRun(turn.Dax!)));
                        builder.AddAttribute(100, "ChildContent", (RenderFragment)(b => b.AddContent(101, "Insert & Run")));
                        builder.CloseComponent();
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
            }
            // Shown while AskAsync is pending; SendTurn sets _isBusy and requests a render before
            // awaiting the request.
            if (_isBusy)
            {
                builder.OpenElement(102, "div");
                builder.AddAttribute(103, "class", "assistant-msg assistant thinking");
                builder.OpenComponent<MudProgressCircular>(104);
                builder.AddComponentParameter(105, "Size", Size.Small);
                builder.AddComponentParameter(106, "Indeterminate", true);
                builder.CloseComponent();
                builder.AddContent(107, " ");
                builder.AddMarkupContent(108, "<span>Thinking…</span>");
                builder.CloseElement();
            }
            builder.CloseElement();

            // Input
            builder.OpenElement(110, "div");
            builder.AddAttribute(111, "class", "assistant-input");
            builder.OpenComponent<MudTextField<string>>(112);
            // With Immediate on, ValueChanged fires per keystroke, so the Send button's Disabled
            // check and the Enter handler see the current text.
            builder.AddComponentParameter(113, "Immediate", true);
            builder.AddComponentParameter(114, "Lines", 2);
            builder.AddComponentParameter(115, "Placeholder", "Ask for a DAX query…");
            builder.AddComponentParameter(116, "Variant", Variant.Outlined);
            builder.AddComponentParameter(117, "Margin", Margin.Dense);
            // Uses the same conditions as SendTurn's early return, plus the busy flag, which
            // blocks a second request while one is pending.
            builder.AddComponentParameter(118, "Disabled", !Assistant.IsAvailable || Model is null || _isBusy);
            builder.AddComponentParameter(119, "OnKeyDown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnInputKeyDown));
            builder.AddComponentParameter(120, "Value", _input);
            builder.AddComponentParameter(121, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _input = value));
            builder.CloseComponent();
            builder.OpenComponent<MudButton>(123);
            builder.AddComponentParameter(124, "Variant", Variant.Filled);
            builder.AddComponentParameter(125, "Color", Color.Primary);
            builder.AddComponentParameter(126, "Size", Size.Small);
            builder.AddComponentParameter(127, "StartIcon", SendIcon);
            builder.AddComponentParameter(128, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Send));
            // Also disabled for blank or whitespace-only input, matching the trim-and-check in
            // Send.
            builder.AddComponentParameter(129, "Disabled", !Assistant.IsAvailable || Model is null || _isBusy || string.IsNullOrWhiteSpace(_input));
            builder.AddAttribute(130, "ChildContent", (RenderFragment)(b => b.AddContent(131, "Send")));
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
            // The style block is a sibling placed after the root div, not inside it.
            builder.AddMarkupContent(133, StyleMarkup);
        }

        /// <summary>The persisted conversation, in provider-ready form (failed turns excluded).</summary>
        private List<AiChatMessage> Conversation =>
            _turns.Where(t => !t.IsError).Select(t => new AiChatMessage(t.Role, t.RawContent)).ToList();

        /// <summary>Fills the input box (used by the empty-state example chips).</summary>
        private void Prefill(string text) => _input = text;

        /// <summary>Enter sends; Shift+Enter inserts a newline (the input is multiline).</summary>
        private async Task OnInputKeyDown(KeyboardEventArgs e)
        {
            // Shift+Enter does nothing here, so the multiline field adds its newline. Enter goes
            // through Send, which repeats the blank check because this path skips the button's
            // Disabled rule.
            if (e.Key == "Enter" && !e.ShiftKey)
                await Send();
        }

        /// <summary>Sends the composed message to the copilot, appending the reply.</summary>
        private async Task Send()
        {
            // Trimming makes "  hi \n" into "hi"; that same text is used both as the display text
            // and as the raw content.
            var text = _input.Trim();
            if (string.IsNullOrEmpty(text)) return;
            // Cleared before the await so the box empties as soon as the message is sent.
            _input = "";
            await SendTurn(text, text);
        }

        /// <summary>Asks for a fix from a failed-query error.</summary>
        public async Task AskFixAsync(string query, string error)
        {
            // The bubble shows only the error. The raw text built by BuildFixMessage carries both
            // the query and the error to the model. The method is public so the host can call it
            // after a query fails.
            var display = "Fix the failing query:\n\n" + error;
            // Passes false for includeQueryContext, so the active-query context from
            // ContextProvider is not added to this turn.
            await SendTurn(DaxAssistantService.BuildFixMessage(query, error), display, false);
        }

        private async Task SendTurn(string rawContent, string display, bool includeQueryContext = true)
        {
            // Returns silently, so a call to AskFixAsync with no model or an unavailable service
            // adds nothing and gives no feedback.
            if (Model is null || !Assistant.IsAvailable) return;

            // Compose the model's view of this turn (the query is attached fresh, not persisted).
            // Fixes skip it — the failed query + error are already embedded and the user's query
            // may be a different one than the tab that failed.
            var modelText = DaxAssistantContextBuilder.BuildTurn(
                ContextProvider?.Invoke(), rawContent, includeQueryContext);
            // RawContent holds the built modelText. Conversation sends RawContent, so this text is
            // also resent with every later request in the same chat.
            _turns.Add(new ChatTurn(AiChatRole.User, display, modelText, false, null));
            // The busy flag and render request come before the network call, so the user turn and
            // the "Thinking…" row appear while the request is in flight.
            _isBusy = true;
            StateHasChanged();
            await ScrollToBottom();

            // Recorded for every turn sent, whether from Send or AskFixAsync.
            FeatureTracker.TrackFeature("dax-assistant-ask");
            // Conversation is evaluated here. It includes the user turn just added and leaves out
            // every earlier error turn.
            var result = await Assistant.AskAsync(Model, Conversation);
            _isBusy = false;

            // A successful result with empty or blank text is handled as a failure and goes to the
            // error branch.
            if (result.Success && !string.IsNullOrWhiteSpace(result.Text))
            {
                // If ExtractDax returns null, the reply is still added but gets no Insert buttons.
                var dax = DaxAssistantService.ExtractDax(result.Text);
                _turns.Add(new ChatTurn(AiChatRole.Assistant, result.Text, result.Text, false, dax));
            }
            else
            {
                // The error turn has IsError set and an empty RawContent, so Conversation drops
                // it. "Something went wrong." is used when the result has no ErrorMessage.
                _turns.Add(new ChatTurn(AiChatRole.Assistant, result.ErrorMessage ?? "Something went wrong.", "", true, null));
            }

            // This explicit render is needed because SendTurn can run from the public AskFixAsync,
            // outside a component event handler.
            StateHasChanged();
            await ScrollToBottom();
        }

        private async Task InsertDax(string dax)
        {
            // The parent's handler finishes before the feature use is recorded.
            await OnInsertDax.InvokeAsync(dax);
            FeatureTracker.TrackFeature("dax-assistant-insert");
        }

        private async Task InsertAndRun(string dax)
        {
            await OnInsertAndRun.InvokeAsync(dax);
            FeatureTracker.TrackFeature("dax-assistant-insert-run");
        }

        /// <summary>
        /// Only the turns are removed; _input and _isBusy are left as they are, so a reply that
        /// arrives after clearing is appended to the now-empty list.
        /// </summary>
        private void ClearChat() => _turns.Clear();

        private async Task ScrollToBottom()
        {
            // scrollElemToBottom must exist in the host page's JavaScript. Any failure is logged
            // as a warning and swallowed, so a scroll problem never interrupts SendTurn.
            try { await JSRuntime.InvokeVoidAsync("scrollElemToBottom", _messagesRef); }
            catch (Exception ex) { DebugLogService.LogWarning("DaxAssistant", $"scroll failed: {ex.Message}"); }
        }
    }
}
