/*
 * Edits one calculated table of a Tabular model, either through a form or as TMDL text. The form
 * copies the table's name, description, hidden flag and first-partition expression into private
 * fields. The Update methods write those fields back only when they differ, and each write goes
 * through MarkDirty so the session and parent see the change. The TMDL mode serializes the table,
 * tracks edits against a baseline and applies them through the model service, then reloads the
 * form fields. PreviewTable saves the model, deploys it to the configured workspace and fully
 * processes just this table inside a progress dialog.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AnalysisServices.Tabular;
using MudBlazor;
using AldaNo.Core.Helpers;
using AldaNo.Core.Models;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Interfaces;
using AldaNo.UI.Services;
using AldaNo.UI.Components.Dialogs;
using SemanticScript.Blazor.Components;
using SemanticScript.Core;
using SemanticScript.Core.Completion;

namespace AldaNo.UI.Components.FormView;

public partial class CalculatedTableEditor : ComponentBase
{
    [Inject] private IDialogService DialogService { get; set; } = null!;
    [Inject] private ThemeService ThemeService { get; set; } = null!;
    [Inject] private DebugLogService DebugLogService { get; set; } = null!;
    [Inject] private IEditorContext EditorContext { get; set; } = null!;
    [Inject] private NotificationService Notifications { get; set; } = null!;
    [Inject] private IModelService ModelService { get; set; } = null!;
    [Inject] private IProcessingService ProcessingService { get; set; } = null!;
    [Inject] private ModelSessionService SessionService { get; set; } = null!;

    [Parameter, EditorRequired]
    public Table Table { get; set; } = null!;

    [Parameter] public EventCallback OnChanged { get; set; }
    [Parameter] public EventCallback<string> OnPreviewRequested { get; set; }

    /// <summary>
    /// Holds "Form" or "TMDL"; only the "TMDL" value changes behaviour in this class.
    /// </summary>
    private string _viewMode = "Form";
    private string _name = "";
    private string _description = "";
    private string _expression = "";
    /// <summary>
    /// True only when the first partition is calculated and the edited text differs from its stored
    /// expression.
    /// </summary>
    private bool _expressionDirty;
    private bool _isHidden;
    /// <summary>
    /// Remembers the Table instance the fields were loaded from, so re-renders with the same object
    /// keep unsaved form edits.
    /// </summary>
    private Table? _loadedTable;
    private string _tmdlContent = "";
    /// <summary>
    /// Baseline the TMDL text is compared against to compute _tmdlDirty.
    /// </summary>
    private string _tmdlOriginal = "";
    private bool _tmdlDirty;
    private string? _tmdlError;

    protected override void OnParametersSet()
    {
        // Reference comparison: only a different Table object triggers a reload, not a parent
        // re-render.
        if (!ReferenceEquals(Table, _loadedTable))
        {
            _loadedTable = Table;
            LoadFromTable();
            // An open TMDL view would otherwise still show the previous table's text.
            if (_viewMode == "TMDL")
                DiscardTmdl();
        }
    }

    private void LoadFromTable()
    {
        _name = Table.Name;
        _description = Table.Description ?? "";
        _isHidden = Table.IsHidden;
        _expressionDirty = false;

        // Only the first partition is read; when it is not calculated, _expression keeps whatever
        // value it already had.
        if (Table.Partitions.Count > 0 && Table.Partitions[0].Source is CalculatedPartitionSource calcSource)
        {
            _expression = calcSource.Expression ?? "";
        }
    }

    private async Task UpdateIsHidden()
    {
        if (_isHidden != Table.IsHidden)
        {
            Table.IsHidden = _isHidden;
            await MarkDirty();
        }
    }

    /// <summary>
    /// Only updates the field and dirty flag; the table itself is not touched until SaveExpression.
    /// A null stored expression counts as "", so clearing the box against a null expression is not
    /// dirty.
    /// </summary>
    private async Task OnExpressionChanged(string value)
    {
        _expression = value;
        _expressionDirty = Table.Partitions.Count > 0
            && Table.Partitions[0].Source is CalculatedPartitionSource calcSource
            && _expression != (calcSource.Expression ?? "");
    }

    /// <summary>
    /// UpdateExpression writes only on a real difference, but the flag is cleared either way.
    /// </summary>
    private async Task SaveExpression()
    {
        await UpdateExpression();
        _expressionDirty = false;
    }

    private async Task OnDiscoveredColumnFormatChanged(Column column)
    {
        // The column already holds the value the user entered; it is normalised with the helper
        // before the change is recorded.
        column.FormatString = FormatStringHelper.ToTomFormatString(column.FormatString);
        await MarkDirty();
    }

    private async Task UpdateName()
    {
        // Blank or unchanged names are ignored, leaving the field as typed.
        if (!string.IsNullOrWhiteSpace(_name) && _name != Table.Name)
        {
            var oldName = Table.Name;
            var attempted = _name;
            try
            {
                // Assigning a name already used by another table throws ArgumentException, handled
                // below.
                Table.Name = _name;
                // Keep the active object path aligned with the renamed table.
                var activeModel = SessionService.ActiveModel;
                // For example, renaming Sales to Revenue while the path is "Tables/Sales" makes it
                // "Tables/Revenue".
                if (activeModel != null && activeModel.ActiveObjectPath == "Tables/" + oldName)
                    activeModel.ActiveObjectPath = "Tables/" + _name;
                await MarkDirty();
                SessionService.NotifyObjectRenamed();
            }
            catch (ArgumentException ex)
            {
                DebugLogService.LogWarning("CalculatedTableEditor",
                    $"Duplicate table name '{attempted}': {ex.Message}");
                // Puts the form field back to the table's unchanged name.
                _name = Table.Name;
                Notifications.Add($"A table named '{attempted}' already exists in this model.", Severity.Warning);
            }
        }
    }

    private async Task UpdateDescription()
    {
        if (_description != (Table.Description ?? ""))
        {
            // Whitespace-only text is stored as null; the comparison above treats null as "".
            Table.Description = string.IsNullOrWhiteSpace(_description) ? null : _description;
            await MarkDirty();
        }
    }

    private async Task UpdateExpression()
    {
        if (Table.Partitions.Count > 0 && Table.Partitions[0].Source is CalculatedPartitionSource calcSource)
        {
            if (_expression != (calcSource.Expression ?? ""))
            {
                calcSource.Expression = _expression;
                await MarkDirty();
            }
        }
    }

    private async Task PreviewTable()
    {
        var model = SessionService.ActiveModel;
        if (model?.TomModel?.Model == null) return;

        // Runs before the checks below, so a pending expression edit is written even if the
        // preview stops early.
        await SaveExpression();

        var workspace = model.ProcessWorkspace;
        var deployedModelName = model.DeployedModelName;
        // Both the workspace and the deployed model name are captured up front so the dialog task
        // uses fixed values.
        if (workspace is null)
        {
            Notifications.Add(
                "A working workspace must be configured before previewing calculated tables. " +
                "Configure one in Settings > Processing.", Severity.Warning);
            return;
        }
        if (string.IsNullOrEmpty(deployedModelName))
        {
            Notifications.Add(
                "Model must be deployed before processing. Switch environments or deploy manually.",
                Severity.Warning);
            return;
        }

        try
        {
            // Save the model first
            await ModelService.SaveAsync(model);

            var tableName = Table.Name;
            var parameters = new DialogParameters
            {
                { "Title", $"Processing calculated table: {tableName}" },
                { "ProcessingTask", new Func<IProgress<ProcessingProgress>, System.Threading.CancellationToken, Task>(
                    async (progress, ct) =>
                    {
                        // Runs inside the dialog: deploy first, then process only this table in
                        // Full mode; a failed deploy aborts with an exception.
                        progress.Report(new ProcessingProgress("Deploying model...", Array.Empty<ProcessingStep>()));
                        var deployed = await ProcessingService.EnsureDeployedAsync(
                            model, workspace, progress, ct);
                        if (!deployed)
                            throw new InvalidOperationException("Failed to deploy model to workspace.");
                        await ProcessingService.ProcessTablesAsync(
                            deployedModelName,
                            new[] { tableName },
                            workspace,
                            ProcessingMode.Full,
                            progress,
                            ct);
                    })
                }
            };
            var options = new DialogOptions
            {
                MaxWidth = MaxWidth.Medium,
                FullWidth = true,
                CloseOnEscapeKey = false,
                BackdropClick = false,
            };

            var dialog = await DialogService.ShowAsync<ProcessingProgressModal>("Processing", parameters, options);
            var result = await dialog.Result;

            // Accept a true result or any dialog close that was not cancelled
            if (result?.Data is true || (result?.Canceled == false))
            {
                // Records the table as processed now, keyed by table name, replacing any earlier
                // entry.
                model.ProcessedTables[tableName] = new TableProcessingState(
                    tableName, true, null, DateTimeOffset.Now);

                Notifications.Add($"Calculated table '{tableName}' processed successfully.", Severity.Success);
                // Tells the parent the table name so it can show the processed data.
                await OnPreviewRequested.InvokeAsync(tableName);
            }
        }
        catch (Exception ex)
        {
            // Failures from saving, deployment or processing all arrive here; a Kerberos hint is
            // shown before the error is logged and reported.
            if (XmlaPlatform.MayNeedKerberos(workspace))
            {
                await DialogService.ShowMessageBoxAsync(
                    "Authentication Failed",
                    XmlaPlatform.KerberosFailureMessage(workspace));
            }

            DebugLogService.LogError("CalculatedTableEditor", $"Failed to preview calculated table: {ex.Message}", ex.ToString());
            Notifications.Add($"Failed to process calculated table: {ex.Message}", Severity.Error);
        }
    }

    /// <summary>
    /// Order: flag the active model dirty, let the parent react through OnChanged, then broadcast
    /// the session change.
    /// </summary>
    private async Task MarkDirty()
    {
        if (SessionService.ActiveModel != null)
            SessionService.MarkDirty(SessionService.ActiveModel.Id);
        await OnChanged.InvokeAsync();
        SessionService.NotifySessionChanged();
    }

    private async Task OpenTmdlDialog()
    {
        var options = new DialogOptions
        {
            CloseButton = true,
            MaxWidth = MaxWidth.ExtraLarge,
            FullWidth = true
        };
        var parameters = new DialogParameters<TmdlViewerDialog>();
        parameters.Add(x => x.Title, "TMDL — " + Table.Name);
        // Seeds the dialog with the current TMDL text, which is only refreshed on entering TMDL
        // mode, discarding or applying.
        parameters.Add(x => x.Value, _tmdlContent);

        var dialog = await DialogService.ShowAsync<TmdlViewerDialog>("TMDL Editor", parameters, options);
        var result = await dialog.Result;

        // Only a non-cancelled close returning a string is applied; anything else leaves the
        // content unchanged.
        if (result?.Canceled == false && result.Data is string updatedTmdl)
        {
            _tmdlContent = updatedTmdl;
            await ApplyTmdl();
        }
    }

    private string GetTmdlContent()
    {
        return ModelService.SerializeTableToOfficialTmdl(Table);
    }

    private void OnViewModeChanged(string mode)
    {
        // Serializes only on entering TMDL mode, so reselecting TMDL keeps in-progress edits.
        if (mode == "TMDL" && _viewMode != "TMDL")
        {
            _tmdlContent = GetTmdlContent();
            _tmdlOriginal = _tmdlContent;
            _tmdlDirty = false;
            _tmdlError = null;
        }
        _viewMode = mode;
    }

    private void OnTmdlChanged(string value)
    {
        _tmdlContent = value;
        // Plain text comparison, so typing back the original text makes the editor clean again.
        _tmdlDirty = _tmdlContent != _tmdlOriginal;
        // Clears any earlier apply error as soon as the text is edited.
        _tmdlError = null;
    }

    private async Task ApplyTmdl()
    {
        // The result carries Success, an Error message and, on success, the re-serialized
        // VerifiedTmdl.
        var result = ModelService.ApplyFullTableTmdl(Table, _tmdlContent);

        if (!result.Success)
        {
            // On failure the table fields are not reloaded and the text stays as typed so it can
            // be corrected.
            _tmdlError = result.Error;
            Notifications.Add($"TMDL error: {result.Error}", Severity.Error);
        }
        else
        {
            _tmdlError = null;
            // Use the verified serialization as the new baseline so the editor is clean after applying.
            _tmdlOriginal = result.VerifiedTmdl ?? _tmdlContent;
            _tmdlContent = _tmdlOriginal;
            _tmdlDirty = false;
            // The applied TMDL may have changed name, description, hidden flag or expression, so
            // the form fields are refreshed from the table.
            LoadFromTable();
            await MarkDirty();
            SessionService.NotifySessionChanged();
        }
    }

    private void DiscardTmdl()
    {
        // Re-serializes the current table, dropping any unapplied text and error.
        _tmdlContent = GetTmdlContent();
        _tmdlOriginal = _tmdlContent;
        _tmdlDirty = false;
        _tmdlError = null;
    }
}
