/*
 * Lists every table of the active model, sorts each into already Direct Lake, convertible or
 * blocked with a reason, and converts the tables the user ticks. Rows are built once in
 * OnInitialized, and the render methods read them to draw the checkbox list, counters and buttons.
 * The checkbox handlers change only the Selected flag on rows, and ConvertSelected later reads
 * that flag. Converting may first raise the model's compatibility level after a confirmation box.
 * It then records per-table failures, marks the session dirty only when at least one table
 * converted, and closes the dialog with the converted count.
 */
using BelveFen.TelemetryForge.Desktop;
using Microsoft.AnalysisServices.Tabular;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using AldaNo.Core.Helpers;
using AldaNo.Core.Services;
using AldaNo.UI.Services;

namespace AldaNo.UI.Components.Dialogs;

public class ConvertToDirectLakeDialog : ComponentBase
{
    /// <summary>
    /// Supplied by the hosting dialog, so it is null when the component is rendered outside one;
    /// both Close and Cancel use null-conditional calls for that reason.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance? MudDialog { get; set; }
    [Inject] private IFeatureTracker FeatureTracker { get; set; } = null!;
    [Inject] private IDialogService DialogService { get; set; } = null!;
    [Inject] private DebugLogService DebugLogService { get; set; } = null!;
    [Inject] private NotificationService Notifications { get; set; } = null!;
    [Inject] private ModelSessionService SessionService { get; set; } = null!;

    /// <summary>
    /// One entry per model table in model order, filled only by OnInitialized; it stays empty when
    /// no model is loaded, which shows the "no tables" alert.
    /// </summary>
    private List<Row> _rows = new();
    /// <summary>
    /// Starts true to match eligible rows being pre-selected, and is recomputed by OnRowChanged so
    /// the header checkbox follows manual ticks.
    /// </summary>
    private bool _selectAll = true;
    /// <summary>
    /// Set for the whole of ConvertSelected so the Convert button is disabled while the async
    /// confirmation and conversion run.
    /// </summary>
    private bool _isConverting;

    /// <summary>
    /// Emitted as raw markup after the dialog component; the class names here are the ones
    /// RenderDialogContent assigns, and the ineligible class dims blocked rows.
    /// </summary>
    private const string DialogStyles = @"<style>
    .convert-dl-content {
        min-width: 460px;
    }

    .convert-dl-header {
        display: flex;
        align-items: center;
        margin-bottom: 4px;
    }

    .convert-dl-list {
        max-height: 320px;
        overflow-y: auto;
    }

    .convert-dl-row {
        display: flex;
        align-items: center;
        gap: 4px;
        padding: 2px 0;
    }

    .convert-dl-row.ineligible {
        opacity: 0.7;
    }

    .convert-dl-info {
        display: flex;
        flex-direction: column;
        line-height: 1.2;
    }
</style>";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddComponentParameter(1, "Class", "convert-dl-dialog");
        builder.AddAttribute(2, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenComponent<MudText>(0);
            title.AddComponentParameter(1, "Typo", Typo.h6);
            title.AddAttribute(2, "ChildContent",
                (RenderFragment)(text => text.AddContent(0, "Convert Tables to Direct Lake")));
            title.CloseComponent();
        }));
        builder.AddAttribute(3, "DialogContent", (RenderFragment)RenderDialogContent);
        builder.AddAttribute(4, "DialogActions", (RenderFragment)RenderDialogActions);
        builder.CloseComponent();
        builder.AddMarkupContent(5, DialogStyles);
    }

    /// <summary>
    /// Each row reuses the same sequence numbers on every loop pass, which is how Blazor identifies
    /// repeated source positions; they must stay constant and must not be computed.
    /// </summary>
    private void RenderDialogContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "convert-dl-content");
        if (_rows.Count == 0)
        {
            builder.OpenComponent<MudAlert>(2);
            builder.AddComponentParameter(3, "Severity", Severity.Info);
            builder.AddAttribute(4, "ChildContent",
                (RenderFragment)(alert => alert.AddContent(0, "This model has no tables.")));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "convert-dl-header");
            builder.OpenComponent<MudCheckBox<bool>>(7);
            builder.AddComponentParameter(8, "Value", _selectAll);
            builder.AddComponentParameter(9, "ValueChanged",
                EventCallback.Factory.Create<bool>(this, (bool v) => OnSelectAllChanged(v)));
            builder.AddComponentParameter(10, "Label", "Select all eligible");
            builder.CloseComponent();
            builder.OpenComponent<MudSpacer>(11);
            builder.CloseComponent();
            builder.OpenComponent<MudText>(12);
            builder.AddComponentParameter(13, "Typo", Typo.caption);
            builder.AddComponentParameter(14, "Color", Color.Secondary);
            builder.AddAttribute(15, "ChildContent", (RenderFragment)(text =>
            {
                // The counter recounts the rows on each render. For example, with five tables of
                // which three are eligible and two ticked, it reads "2 of 3 eligible selected".
                text.AddContent(0, _rows.Count(r => r.Selected));
                text.AddContent(1, " of ");
                text.AddContent(2, _rows.Count(r => r.Eligible));
                text.AddContent(3, " eligible selected");
            }));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "convert-dl-list");
            foreach (var row in _rows)
            {
                builder.OpenElement(18, "div");
                // Eligible rows get a trailing space in the class string, which has no effect on
                // CSS matching.
                builder.AddAttribute(19, "class", "convert-dl-row " + (row.Eligible ? "" : "ineligible"));
                builder.OpenComponent<MudCheckBox<bool>>(20);
                builder.AddComponentParameter(21, "Size", Size.Small);
                builder.AddComponentParameter(22, "Value", row.Selected);
                builder.AddComponentParameter(23, "ValueChanged",
                    EventCallback.Factory.Create<bool>(this, (bool v) => OnRowChanged(row, v)));
                // Blocked rows cannot be ticked here, and OnSelectAllChanged skips them, so only
                // eligible rows can ever become Selected.
                builder.AddComponentParameter(24, "Disabled", !row.Eligible);
                builder.CloseComponent();

                builder.OpenElement(25, "div");
                builder.AddAttribute(26, "class", "convert-dl-info");
                builder.OpenComponent<MudText>(27);
                builder.AddComponentParameter(28, "Typo", Typo.body2);
                builder.AddAttribute(29, "ChildContent",
                    (RenderFragment)(text => text.AddContent(0, row.Table.Name)));
                builder.CloseComponent();
                builder.OpenComponent<MudText>(30);
                builder.AddComponentParameter(31, "Typo", Typo.caption);
                builder.AddComponentParameter(32, "Color", row.Eligible ? Color.Secondary : Color.Warning);
                builder.AddAttribute(33, "ChildContent",
                    (RenderFragment)(text => text.AddContent(0, row.Status)));
                builder.CloseComponent();
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void RenderDialogActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "Variant", Variant.Outlined);
        builder.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Cancel")));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(4);
        builder.AddComponentParameter(5, "Color", Color.Primary);
        builder.AddComponentParameter(6, "Variant", Variant.Filled);
        // All over an empty list is true, so the button is also disabled when the model has no
        // tables.
        builder.AddComponentParameter(7, "Disabled", _rows.All(r => !r.Selected) || _isConverting);
        builder.AddComponentParameter(8, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ConvertSelected));
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(text =>
        {
            text.AddContent(0, "Convert ");
            text.AddContent(1, _rows.Count(r => r.Selected));
            text.AddContent(2, " Table(s)");
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// A table counts as already Direct Lake only by its first partition's source type, and that
    /// check comes before the helper call so such tables are never offered again. Convertible rows
    /// start selected. For blocked rows the helper's out reason becomes the status text, with a
    /// generic fallback when it is null.
    /// </summary>
    protected override void OnInitialized()
    {
        var model = SessionService.ActiveModel?.TomModel?.Model;
        if (model == null)
            return;

        foreach (var t in model.Tables)
        {
            if (t.Partitions.Count > 0 && t.Partitions[0].Source is EntityPartitionSource)
                _rows.Add(new Row { Table = t, Eligible = false, Status = "Already Direct Lake" });
            else if (DirectLakeHelper.CanSwitchToDirectLake(t, model, out var reason))
                _rows.Add(new Row { Table = t, Eligible = true, Status = "Ready to convert", Selected = true });
            else
                _rows.Add(new Row { Table = t, Eligible = false, Status = reason ?? "Not convertible" });
        }
    }

    /// <summary>
    /// Only eligible rows are touched, so blocked rows keep Selected false whatever the header
    /// checkbox says.
    /// </summary>
    private void OnSelectAllChanged(bool selected)
    {
        _selectAll = selected;
        foreach (var r in _rows.Where(r => r.Eligible))
            r.Selected = selected;
    }

    private void OnRowChanged(Row row, bool selected)
    {
        row.Selected = selected;
        // When there are no eligible rows, All returns true, so the header stays checked.
        _selectAll = _rows.Where(r => r.Eligible).All(r => r.Selected);
    }

    /// <summary>
    /// Takes the model and database again from the session rather than from the rows, and returns
    /// early without touching the busy flag when either is missing.
    /// </summary>
    private async Task ConvertSelected()
    {
        var model = SessionService.ActiveModel;
        var db = model?.TomModel;
        if (model == null || db?.Model == null) return;

        _isConverting = true;
        try
        {
            // Direct Lake requires compatibility level 1700.
            if (db.CompatibilityLevel < 1700)
            {
                var confirmed = await DialogService.ShowMessageBoxAsync(
                    "Compatibility Level Upgrade Required",
                    $"Direct Lake mode requires compatibility level 1700. " +
                    $"This model is currently at {db.CompatibilityLevel}. " +
                    $"Level 1700 is supported by Power BI Premium, Azure Analysis Services, and SQL Server 2025. " +
                    $"Older versions of SQL Server Analysis Services do not support this level. " +
                    $"This change cannot be reversed once published. Continue?",
                    yesText: "Upgrade", cancelText: "Cancel");
                // A dismissed or cancelled box gives a value other than true. The early return
                // still runs the finally block, which clears the busy flag and leaves the dialog
                // open.
                if (confirmed != true) return;
                // The level is raised before any table is converted, so it stays raised even if
                // every conversion then fails.
                db.CompatibilityLevel = 1700;
            }

            int converted = 0;
            var failed = new List<string>();
            foreach (var row in _rows.Where(r => r.Selected))
            {
                // A failure reported in the result only adds the table's name to the list, and the
                // loop goes on to the next table. An exception thrown here stops the loop and goes
                // to the catch block, which skips the summary and leaves the dialog open.
                var result = DirectLakeConverter.ToDirectLake(row.Table, db.Model);
                if (result.Success)
                {
                    converted++;
                }
                else
                {
                    failed.Add(row.Table.Name);
                    DebugLogService.LogError("ConvertToDirectLake",
                        $"'{row.Table.Name}' failed: {result.Reason}");
                }
            }

            // Dirty marking, session notification and feature tracking happen only when something
            // changed. Zero successes leave the session as it was.
            if (converted > 0)
            {
                SessionService.MarkDirty(model.Id, true);
                SessionService.NotifySessionChanged();
                FeatureTracker.TrackFeature("convert-direct-lake");
            }

            // Severity is Warning whenever any table failed, even if others succeeded, and the
            // failed names point the user to the debug log entries written in the loop.
            Notifications.Add($"Converted {converted} table(s) to Direct Lake." +
                (failed.Count > 0 ? $" Failed: {string.Join(", ", failed)} (see debug log)." : ""),
                failed.Count > 0 ? Severity.Warning : Severity.Success);
            // The dialog result carries the success count, which can be zero when every selected
            // table failed.
            MudDialog?.Close(DialogResult.Ok(converted));
        }
        catch (Exception ex)
        {
            DebugLogService.LogError("ConvertToDirectLake", $"Bulk convert failed: {ex.Message}", ex.ToString());
            Notifications.Add($"Convert to Direct Lake failed: {ex.Message}", Severity.Error);
        }
        finally
        {
            _isConverting = false;
        }
    }

    private void Cancel() => MudDialog?.Cancel();

    /// <summary>
    /// Table, eligibility and status are fixed when the row is created, and only Selected changes
    /// while the dialog is open.
    /// </summary>
    private sealed class Row
    {
        public required Table Table { get; init; }
        public required bool Eligible { get; init; }
        public bool Selected { get; set; }
        public required string Status { get; init; }
    }
}
