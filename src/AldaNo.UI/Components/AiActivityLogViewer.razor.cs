/*
 * Shows the locally recorded AI requests and responses in a MudBlazor panel, building the markup
 * by hand in BuildRenderTree rather than from a Razor template. On initialisation the component
 * subscribes to the log service's Changed event and copies the current entries into a snapshot,
 * which is re-read whenever the service signals a change. The toolbar works on the service
 * directly: it toggles capture (saved to settings, and the log is cleared when capture is turned
 * off), refreshes, copies, exports and clears. Dispose removes the event subscription that
 * OnInitialized added.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using BelveFen.TelemetryForge.Desktop;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Ai;
using AldaNo.Core.Services.Interfaces;
using AldaNo.UI.Services;
using System.Text;

namespace AldaNo.UI.Components;

/// <summary>A viewer of the AI prompts and responses recorded by
/// <see cref="AiActivityLogService"/>.</summary>
public class AiActivityLogViewer : ComponentBase, IDisposable
{
	private const string Styles = @"<style>
    .ai-log-viewer { display: flex; flex-direction: column; height: 70vh; }
    .ai-log-toolbar { display: flex; align-items: center; gap: 10px; padding: 4px 0 8px; border-bottom: 1px solid var(--mud-palette-lines-default); }
    .ai-log-list { flex: 1; overflow-y: auto; padding-top: 8px; }
    .ai-log-empty { display: flex; flex-direction: column; align-items: center; justify-content: center; height: 100%; text-align: center; padding: 24px; }
    .ai-log-entry-title { display: flex; align-items: center; gap: 8px; width: 100%; }
    .ai-log-feature { font-weight: 600; font-size: 13px; }
    .ai-log-meta { color: var(--mud-palette-text-secondary); font-size: 12px; }
    .ai-log-section-label { font-size: 11px; font-weight: 700; text-transform: uppercase; color: var(--mud-palette-text-secondary); margin: 6px 0 2px; }
    .ai-log-pre { white-space: pre-wrap; word-break: break-word; font-family: var(--mud-typography-code-family); font-size: 12px; background: var(--mud-palette-background-gray); border: 1px solid var(--mud-palette-lines-default); border-radius: 4px; padding: 8px; max-height: 320px; overflow: auto; margin: 0; }
    .ai-log-pre.error { color: var(--mud-palette-error-text); background: var(--mud-palette-error-hover); }
</style>";

	[Inject] private IJSRuntime JSRuntime { get; set; } = default!;
	[Inject] private ISettingsService SettingsService { get; set; } = default!;
	[Inject] private DebugLogService DebugLogService { get; set; } = default!;
	[Inject] private IFeatureTracker FeatureTracker { get; set; } = default!;
	[Inject] private NotificationService Notifications { get; set; } = default!;
	[Inject] private AiActivityLogService AiLog { get; set; } = default!;

	/// <summary>
	/// Snapshot of the service's entries that each render reads. It starts as an empty array, so a
	/// render before Reload runs shows the empty state instead of failing. Its Count drives the
	/// entry label and the disabled state of the buttons.
	/// </summary>
	private IReadOnlyList<AiActivityEntry> _entries = Array.Empty<AiActivityEntry>();

	/// <summary>
	/// Sequence numbers are fixed constants, because Blazor's diffing pairs frames between renders
	/// by sequence. They must stay the same from one render to the next and not be computed at
	/// runtime.
	/// </summary>
	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "ai-log-viewer");

		builder.OpenComponent<MudAlert>(2);
		builder.AddComponentParameter(3, "Severity", Severity.Info);
		builder.AddComponentParameter(4, "Dense", true);
		builder.AddComponentParameter(5, "Class", "mb-2");
		builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(content =>
			content.AddMarkupContent(7,
				"Records what was sent to and returned by <b>your own provider (BYOK) or a local model</b> — not the BelveFen Hosted model. " +
				"<b>Stored only on this machine — never sent to BelveFen, and BelveFen cannot see it.</b>")));
		builder.CloseComponent();

		builder.OpenElement(10, "div");
		builder.AddAttribute(11, "class", "ai-log-toolbar");

		builder.OpenComponent<MudText>(12);
		builder.AddComponentParameter(13, "Typo", Typo.body2);
		builder.AddComponentParameter(14, "Color", Color.Secondary);
		builder.AddComponentParameter(15, "ChildContent", (RenderFragment)(text =>
			text.AddContent(16, $"{_entries.Count} {(_entries.Count == 1 ? "entry" : "entries")}")));
		builder.CloseComponent();

		builder.OpenComponent<MudSwitch<bool>>(20);
		// The switch shows the service's live flag, not a local field. A change goes through
		// OnToggleCapture, which updates both the service and the saved settings.
		builder.AddComponentParameter(21, "Value", AiLog.IsEnabled);
		builder.AddComponentParameter(22, "ValueChanged", EventCallback.Factory.Create<bool>(this, OnToggleCapture));
		builder.AddComponentParameter(23, "Color", Color.Primary);
		builder.AddComponentParameter(24, "Label", "Capture");
		builder.AddComponentParameter(25, "Size", Size.Small);
		builder.CloseComponent();

		builder.OpenComponent<MudSpacer>(26);
		builder.CloseComponent();

		// An empty log disables Copy, Export and Clear. Refresh stays enabled so the user can pull
		// in entries that arrived without a Changed notification.
		var isEmpty = _entries.Count == 0;
		AddToolbarButton(builder, 27, Icons.Material.Filled.Refresh, "Refresh",
			EventCallback.Factory.Create<MouseEventArgs>(this, Reload));
		AddToolbarButton(builder, 28, Icons.Material.Filled.ContentCopy, "Copy",
			EventCallback.Factory.Create<MouseEventArgs>(this, CopyToClipboard), isEmpty);
		AddToolbarButton(builder, 29, Icons.Material.Filled.Download, "Export",
			EventCallback.Factory.Create<MouseEventArgs>(this, ExportToFile), isEmpty);
		AddToolbarButton(builder, 30, Icons.Material.Filled.DeleteSweep, "Clear",
			EventCallback.Factory.Create<MouseEventArgs>(this, ClearLog), isEmpty, Color.Error);

		builder.CloseElement();

		builder.OpenElement(40, "div");
		builder.AddAttribute(41, "class", "ai-log-list");
		if (isEmpty)
		{
			builder.OpenElement(42, "div");
			builder.AddAttribute(43, "class", "ai-log-empty");
			builder.OpenComponent<MudIcon>(44);
			builder.AddComponentParameter(45, "Icon", Icons.Material.Outlined.AutoAwesome);
			builder.AddComponentParameter(46, "Size", Size.Large);
			builder.AddComponentParameter(47, "Color", Color.Secondary);
			builder.CloseComponent();
			builder.OpenComponent<MudText>(48);
			builder.AddComponentParameter(49, "Typo", Typo.body2);
			builder.AddComponentParameter(50, "Color", Color.Secondary);
			builder.AddComponentParameter(51, "Class", "mt-2");
			builder.AddComponentParameter(52, "ChildContent", (RenderFragment)(text =>
				text.AddContent(53, "No AI calls recorded yet. Run an AI analysis, documentation, or a DAX Assistant chat.")));
			builder.CloseComponent();
			builder.CloseElement();
		}
		else
		{
			// Every panel reuses sequence 60 and has no key, so Blazor matches panels to entries
			// by their position in the list.
			foreach (var entry in _entries)
			{
				builder.OpenComponent<MudExpansionPanel>(60);
				builder.AddComponentParameter(61, "Dense", true);
				builder.AddComponentParameter(62, "Class", "ai-log-entry");
				builder.AddComponentParameter(63, "TitleContent", (RenderFragment)(title => RenderEntryTitle(title, entry)));
				builder.AddComponentParameter(64, "ChildContent", (RenderFragment)(body => RenderEntryBody(body, entry)));
				builder.CloseComponent();
			}
		}
		builder.CloseElement();

		builder.CloseElement();

		// The style block is emitted after the viewer container on every render, so the classes
		// above are defined wherever the component appears.
		builder.AddMarkupContent(90, Styles);
	}

	/// <summary>
	/// OpenRegion gives each button its own sequence space. This is why the inner numbers 0 to 8
	/// can repeat across the four calls while the outer sequence (27 to 30) tells them apart.
	/// </summary>
	private void AddToolbarButton(RenderTreeBuilder builder, int sequence, string icon, string label,
		EventCallback<MouseEventArgs> onClick, bool disabled = false, Color color = Color.Default)
	{
		builder.OpenRegion(sequence);
		builder.OpenComponent<MudButton>(0);
		builder.AddComponentParameter(1, "StartIcon", icon);
		builder.AddComponentParameter(2, "Size", Size.Small);
		builder.AddComponentParameter(3, "Variant", Variant.Text);
		builder.AddComponentParameter(4, "Color", color);
		builder.AddComponentParameter(5, "OnClick", onClick);
		builder.AddComponentParameter(6, "Disabled", disabled);
		builder.AddComponentParameter(7, "ChildContent", (RenderFragment)(content => content.AddContent(8, label)));
		builder.CloseComponent();
		builder.CloseRegion();
	}

	/// <summary>
	/// The icon and its colour follow Success. The meta line reads provider, duration in
	/// milliseconds and a 24-hour time, for example "model · 1250 ms · 14:03:09".
	/// </summary>
	private static void RenderEntryTitle(RenderTreeBuilder builder, AiActivityEntry entry)
	{
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "ai-log-entry-title");

		builder.OpenComponent<MudIcon>(2);
		builder.AddComponentParameter(3, "Icon", entry.Success ? Icons.Material.Filled.CheckCircle : Icons.Material.Filled.Error);
		builder.AddComponentParameter(4, "Color", entry.Success ? Color.Success : Color.Error);
		builder.AddComponentParameter(5, "Size", Size.Small);
		builder.CloseComponent();

		builder.OpenElement(6, "span");
		builder.AddAttribute(7, "class", "ai-log-feature");
		builder.AddContent(8, entry.Feature);
		builder.CloseElement();

		builder.OpenElement(9, "span");
		builder.AddAttribute(10, "class", "ai-log-meta");
		builder.AddContent(11, $"{entry.Provider} · {entry.DurationMs} ms · {entry.Timestamp:HH:mm:ss}");
		builder.CloseElement();

		builder.CloseElement();
	}

	/// <summary>
	/// AddContent HTML-encodes its text, so the request and response appear literally inside the
	/// pre blocks even if they contain markup.
	/// </summary>
	private static void RenderEntryBody(RenderTreeBuilder builder, AiActivityEntry entry)
	{
		builder.AddMarkupContent(0, "<div class=\"ai-log-section-label\">Request</div>");
		builder.OpenElement(1, "pre");
		builder.AddAttribute(2, "class", "ai-log-pre");
		builder.AddContent(3, entry.Request);
		builder.CloseElement();

		builder.AddMarkupContent(4, "<div class=\"ai-log-section-label\">Response</div>");
		builder.OpenElement(5, "pre");
		// A failed call adds the "error" class, which colours the response block. A successful
		// call leaves the class list as "ai-log-pre " with a harmless trailing space.
		builder.AddAttribute(6, "class", "ai-log-pre " + (entry.Success ? "" : "error"));
		builder.AddContent(7, entry.Response);
		builder.CloseElement();
	}

	protected override void OnInitialized()
	{
		// The handler is subscribed before the first Reload, so a change raised right after the
		// snapshot still triggers a fresh reload.
		AiLog.Changed += OnChanged;
		Reload();
		FeatureTracker.TrackFeature("ai-activity-log-view");
	}

	/// <summary>
	/// The service may raise Changed outside the renderer's synchronisation context. InvokeAsync
	/// moves the reload and the re-render onto the component's dispatcher.
	/// </summary>
	private void OnChanged() => InvokeAsync(() => { Reload(); StateHasChanged(); });

	private void Reload() => _entries = AiLog.GetEntries();

	/// <summary>
	/// The steps run in this order: update the in-memory flag, write it to settings, clear stored
	/// entries when capture turns off, persist, then re-render so the switch and list reflect the
	/// new state.
	/// </summary>
	private async Task OnToggleCapture(bool value)
	{
		AiLog.IsEnabled = value;
		SettingsService.Settings.AiActivityLoggingEnabled = value;
		if (!value)
			AiLog.Clear();
		await SettingsService.SaveAsync();
		await InvokeAsync(StateHasChanged);
	}

	/// <summary>
	/// After the handler returns, Blazor re-renders the component, so reloading here is enough to
	/// show the empty state.
	/// </summary>
	private void ClearLog()
	{
		AiLog.Clear();
		Reload();
	}

	/// <summary>
	/// Uses the browser clipboard API through JS interop. Any failure, such as a denied clipboard
	/// permission, is written to the debug log and shown as an error notification instead of being
	/// thrown.
	/// </summary>
	private async Task CopyToClipboard()
	{
		try
		{
			await JSRuntime.InvokeVoidAsync("navigator.clipboard.writeText", AiLog.Export());
			Notifications.Add("AI activity log copied to clipboard", Severity.Success);
		}
		catch (Exception ex)
		{
			DebugLogService.LogError("AiActivityLog", $"Copy failed: {ex.Message}", ex.ToString());
			Notifications.Add($"Copy failed: {ex.Message}", Severity.Error);
		}
	}

	private async Task ExportToFile()
	{
		try
		{
			// The file name is stamped with the local time as yyyyMMdd_HHmmss. The text is sent to
			// the JS helper as base64 of its UTF-8 bytes, together with the name and a text/plain
			// MIME type.
			var content = AiLog.Export();
			var filename = $"ai-activity-log_{DateTime.Now:yyyyMMdd_HHmmss}.txt";
			var base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(content));
			await JSRuntime.InvokeVoidAsync("downloadFile", filename, "text/plain", base64);
			Notifications.Add($"Exported {filename}", Severity.Success);
		}
		catch (Exception ex)
		{
			DebugLogService.LogError("AiActivityLog", $"Export failed: {ex.Message}", ex.ToString());
			Notifications.Add($"Export failed: {ex.Message}", Severity.Error);
		}
	}

	/// <summary>
	/// Unsubscribing stops the service from holding a reference to the disposed component and
	/// calling it when the log changes later.
	/// </summary>
	public void Dispose() => AiLog.Changed -= OnChanged;
}
