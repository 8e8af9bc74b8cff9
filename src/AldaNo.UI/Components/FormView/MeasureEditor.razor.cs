/*
 * Edits one Tabular model measure in two views: a form with a field per property, and a TMDL text
 * view. Each form edit is written straight onto the bound TOM Measure, then SaveToDisk marks the
 * session dirty, raises OnChanged, and writes the model file when the model has a path.
 * OnParametersSet reloads the form buffers only when a different Measure instance arrives, and
 * health broadcasts refresh the error and data type label. A rename validates the name, can
 * rewrite DAX references and keeps the active object path in step. A move clones the measure into
 * the target table, then deploys and recalculates. The HealthChanged handler attached in
 * OnInitialized stays attached until Dispose runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AnalysisServices.Tabular;
using Microsoft.JSInterop;
using MudBlazor;
using AldaNo.Core.Helpers;
using AldaNo.Core.Models;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Interfaces;
using AldaNo.UI.Components.Dialogs;
using AldaNo.UI.Services;
using SemanticScript.Core.Completion;

namespace AldaNo.UI.Components.FormView;

public partial class MeasureEditor : ComponentBase, IDisposable
{
    /// <summary>
    /// The form writes edits directly onto this object, so every change lands in the live model.
    /// </summary>
    [Parameter, EditorRequired] public Measure Measure { get; set; } = null!;
    /// <summary>
    /// When null, delete and move do nothing, and rename skips both name validation and the
    /// active-path update.
    /// </summary>
    [Parameter] public Table? Table { get; set; }
    /// <summary>
    /// Raised by MarkDirty after each persisted change, before the file save is attempted.
    /// </summary>
    [Parameter] public EventCallback OnChanged { get; set; }

    [Inject] private AldaNo.Core.Services.MeasureHealthService HealthService { get; set; } = null!;
    [Inject] private DebugLogService DebugLogService { get; set; } = null!;

    protected override void OnInitialized()
    {
        // Paired with the unsubscribe in Dispose; without it the service would keep calling into a
        // disposed component.
        HealthService.HealthChanged += OnHealthChanged;
    }

    /// <summary>
    /// Ignores broadcasts for other models. Re-renders only when the measure's error or its data
    /// type label differs from what is shown.
    /// </summary>
    private void OnHealthChanged(Guid modelId)
    {
        if (SessionService.ActiveModel?.Id != modelId || Measure == null)
            return;

        var newError = HealthService.GetError(modelId, Measure.Name);

        var newDataTypeLabel = AldaNo.Core.Helpers.MeasureDataTypeMapper.GetEffectiveDataType(Measure) is { } t
            ? AldaNo.Core.Helpers.MeasureDataTypeMapper.ToLabel(t)
            : null;

        // The format filter is refreshed only past this check, so it stays as it was when neither
        // the error nor the label changed.
        if (newError == _evalError && newDataTypeLabel == _dataTypeLabel)
            return;

        _evalError = newError;
        _dataTypeLabel = newDataTypeLabel;
        _formatDataTypeFilter = AldaNo.Core.Helpers.MeasureDataTypeMapper.ToFormatFilter(
            AldaNo.Core.Helpers.MeasureDataTypeMapper.GetEffectiveDataType(Measure));
        // InvokeAsync runs the render through the component's dispatcher, whatever context raises
        // the event.
        InvokeAsync(StateHasChanged);
    }

    public void Dispose()
    {
        HealthService.HealthChanged -= OnHealthChanged;
    }

    // --- Form state ---
    private string _viewMode = "Form";  // "Form" or "TMDL"
    /// <summary>
    /// Edit buffer for the name. It is copied to Measure.Name only in UpdateName and reset to
    /// Measure.Name when a rename is rejected.
    /// </summary>
    private string _name = "";
    /// <summary>
    /// Instance last loaded into the buffers; OnParametersSet compares references against it.
    /// </summary>
    private Measure? _loadedMeasure;
    /// <summary>
    /// True while the normalized editor text differs from _savedExpression.
    /// </summary>
    private bool _expressionDirty;
    private string _expression = "";
    /// <summary>
    /// Normalized expression last committed to the measure; this is the baseline for the dirty
    /// check and for RevertExpression.
    /// </summary>
    private string _savedExpression = "";
    /// <summary>
    /// Format string in the UI's form, converted to and from the TOM form by FormatStringHelper.
    /// </summary>
    private string _formatString = "";
    private string? _dataCategory;
    /// <summary>
    /// Derived from the effective data type and recomputed whenever that type may have changed.
    /// </summary>
    private string _formatDataTypeFilter = "";
    private string _displayFolder = "";
    private string _description = "";
    private string _dataTypeLabel = "";
    /// <summary>
    /// Bound to the table selector and reset to the current table when a move is rejected or
    /// cancelled.
    /// </summary>
    private string _targetTableName = "";
    private bool _isHidden;
    private List<string> _synonyms = new();

    // --- TMDL state ---
    private string _tmdlContent = "";
    /// <summary>
    /// TMDL text as last generated or applied; _tmdlDirty compares against it.
    /// </summary>
    private string _tmdlOriginal = "";
    private bool _tmdlDirty;
    private string? _tmdlError;

    // --- Health ---
    private string? _evalError;

    [Inject] private MudBlazor.IDialogService DialogService { get; set; } = null!;
    [Inject] private AldaNo.UI.Services.NotificationService Notifications { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private ISettingsService SettingsService { get; set; } = null!;
    [Inject] private IProcessingService ProcessingService { get; set; } = null!;
    [Inject] private ThemeService ThemeService { get; set; } = null!;
    [Inject] private IEditorContext EditorContext { get; set; } = null!;
    [Inject] private IModelService ModelService { get; set; } = null!;
    [Inject] private ModelSessionService SessionService { get; set; } = null!;

    /// <summary>
    /// Reloading only on a new instance keeps parent re-renders with the same measure from
    /// overwriting unsaved buffers such as _name or the expression. In TMDL view the text is
    /// regenerated as well, dropping unapplied TMDL edits.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (Measure != _loadedMeasure)
        {
            _loadedMeasure = Measure;
            LoadFromMeasure();
            if (_viewMode == "TMDL")
                DiscardTmdl();
        }
    }

    /// <summary>
    /// Called for a new measure and after TMDL is applied, so the form shows whatever the TMDL
    /// changed. It also clears the expression dirty flag.
    /// </summary>
    private void LoadFromMeasure()
    {
        _name = Measure.Name;
        _expression = Measure.Expression ?? "";
        _savedExpression = _expression;
        _expressionDirty = false;
        _formatString = AldaNo.Core.Helpers.FormatStringHelper.FromTomFormatString(Measure.FormatString);
        _dataCategory = Measure.DataCategory;
        _displayFolder = Measure.DisplayFolder ?? "";
        _description = Measure.Description ?? "";
        var effectiveType = AldaNo.Core.Helpers.MeasureDataTypeMapper.GetEffectiveDataType(Measure);
        _dataTypeLabel = AldaNo.Core.Helpers.MeasureDataTypeMapper.ToLabel(effectiveType);
        _formatDataTypeFilter = AldaNo.Core.Helpers.MeasureDataTypeMapper.ToFormatFilter(effectiveType);
        _isHidden = Measure.IsHidden;
        _targetTableName = Table?.Name ?? "";
        _synonyms = AldaNo.Core.Helpers.SynonymHelper.GetSynonyms(Measure);
        // Without an active model there is no health lookup and the error is cleared.
        _evalError = SessionService.ActiveModel is { } am ? HealthService.GetError(am.Id, Measure.Name) : null;
    }

    /// <summary>
    /// Maps the label to a type and writes it as an annotation. The format filter is computed from
    /// the effective type read back from the measure, not from the chosen label.
    /// </summary>
    private async Task OnDataTypeChanged(string label)
    {
        _dataTypeLabel = label;
        var type = AldaNo.Core.Helpers.MeasureDataTypeMapper.FromLabel(label);
        var changed = AldaNo.Core.Helpers.MeasureDataTypeMapper.SetDataTypeAnnotation(Measure, type);

        var effective = AldaNo.Core.Helpers.MeasureDataTypeMapper.GetEffectiveDataType(Measure);
        _formatDataTypeFilter = AldaNo.Core.Helpers.MeasureDataTypeMapper.ToFormatFilter(effective);

        // Only persist when something we store actually changed.
        if (changed)
            await SaveToDisk();
    }

    /// <summary>
    /// Returns an empty list when no model is loaded; otherwise it returns the table names sorted
    /// with the default string comparer.
    /// </summary>
    private List<string> GetAllTableNames()
    {
        var tom = SessionService.ActiveModel?.TomModel;
        if (tom == null) return new List<string>();
        return tom.Model.Tables.Select(t => t.Name).OrderBy(n => n).ToList();
    }

    /// <summary>
    /// Hides the properties panel and notifies session listeners so the layout updates.
    /// </summary>
    private void Close()
    {
        SettingsService.Settings.PropertiesPanelVisible = false;
        SessionService.NotifySessionChanged();
    }

    private async Task DeleteMeasure()
    {
        // Without a containing table there is nothing to remove the measure from.
        if (Table == null) return;

        var confirmed = await DialogService.ShowMessageBoxAsync(
            "Delete Measure",
            $"Are you sure you want to delete '{Measure.Name}'?",
            yesText: "Delete", cancelText: "Cancel");
        // The message box returns a nullable bool, so both Cancel and dismissal abort.
        if (confirmed != true) return;

        try
        {
            // The name is captured before removal so the notification can use it.
            var measureName = Measure.Name;
            Table.Measures.Remove(Measure);

            await SaveToDisk();
            Notifications.Add($"Deleted measure '{measureName}'", Severity.Success);
            Close();
        }
        catch (Exception ex)
        {
            // SaveToDisk reports its own save failures, so this catch mainly covers the removal
            // and the OnChanged callback.
            DebugLogService.LogError("MeasureEditor", $"Delete measure failed: {ex.Message}", ex.ToString());
            Notifications.Add($"Delete failed: {ex.Message}", Severity.Error);
        }
    }

    /// <summary>
    /// The UI value is converted to TOM form first, and the model is saved only when that converted
    /// value differs from what is stored.
    /// </summary>
    private async Task OnFormatStringChanged(string value)
    {
        _formatString = value;
        var tomFormat = AldaNo.Core.Helpers.FormatStringHelper.ToTomFormatString(_formatString);
        if (tomFormat != Measure.FormatString)
        {
            Measure.FormatString = tomFormat;
            await SaveToDisk();
            SessionService.NotifySessionChanged();
        }
    }

    private async Task OnDisplayFolderChanged(string value)
    {
        _displayFolder = value;
        // Null and empty count as the same folder. For example, DisplayFolder null with value ""
        // triggers no save, and clearing the field stores null.
        if (_displayFolder != (Measure.DisplayFolder ?? ""))
        {
            Measure.DisplayFolder = string.IsNullOrEmpty(_displayFolder) ? null : _displayFolder;
            await SaveToDisk();
        }
    }

    private async Task OnDataCategoryChanged(string value)
    {
        // An empty selection maps to null so it compares equal to an unset category.
        _dataCategory = string.IsNullOrEmpty(value) ? null : value;
        if (_dataCategory != Measure.DataCategory)
        {
            Measure.DataCategory = _dataCategory;
            await SaveToDisk();
        }
    }

    /// <summary>
    /// _isHidden is already bound from the UI when this runs; the model is saved only if it
    /// differs.
    /// </summary>
    private async Task UpdateIsHidden()
    {
        if (_isHidden != Measure.IsHidden)
        {
            Measure.IsHidden = _isHidden;
            await SaveToDisk();
            SessionService.NotifySessionChanged();
        }
    }

    /// <summary>
    /// Rejects same-table selections, then checks the name against the target table before asking
    /// for confirmation. If the target table is not found, validation is skipped and MoveTableAsync
    /// later returns without acting.
    /// </summary>
    private async Task OnTargetTableChanged(string value)
    {
        var currentTableName = Table?.Name ?? "";
        if (value == currentTableName) return;

        // Check for name conflict before confirming
        var targetModel = SessionService.ActiveModel?.TomModel?.Model;
        if (targetModel != null)
        {
            var targetTable = targetModel.Tables.Find(value);
            if (targetTable != null)
            {
                var error = AldaNo.Core.Helpers.MeasureNameValidator.Validate(targetModel, targetTable, Measure.Name, Measure);
                if (error != null)
                {
                    // Resetting the bound field and re-rendering puts the selector back on the
                    // current table.
                    _targetTableName = currentTableName;
                    Notifications.Add(error, Severity.Warning);
                    StateHasChanged();
                    return;
                }
            }
        }

        var confirmed = await DialogService.ShowMessageBoxAsync(
            "Move Measure",
            $"Move '{Measure.Name}' to '{value}'? This will redeploy and recalculate the target table.",
            yesText: "Move", cancelText: "Cancel");

        if (confirmed != true)
        {
            _targetTableName = currentTableName;
            StateHasChanged();
            return;
        }

        // MoveTableAsync reads the target from this field, so it must be set first.
        _targetTableName = value;
        await MoveTableAsync();
    }

    /// <summary>
    /// Repeats the guards because it reads state again after the awaited dialog. It returns quietly
    /// when there is no model, no table, or no matching target.
    /// </summary>
    private async Task MoveTableAsync()
    {
        var currentTableName = Table?.Name ?? "";
        if (string.IsNullOrEmpty(_targetTableName) || _targetTableName == currentTableName)
            return;

        var tom = SessionService.ActiveModel?.TomModel;
        if (tom == null || Table == null) return;

        var targetTable = tom.Model.Tables.Find(_targetTableName);
        if (targetTable == null) return;

        // Clone to target table BEFORE removing from source.
        var cloned = Measure.Clone();
        targetTable.Measures.Add(cloned);
        Table.Measures.Remove(Measure);

        // Points the active object at the clone in its new table so the selection follows the
        // moved measure.
        if (SessionService.ActiveModel != null)
            SessionService.ActiveModel.ActiveObjectPath = $"Tables/{_targetTableName}/Measures/{cloned.Name}";
        if (SessionService.ActiveModel != null)
            SessionService.MarkDirty(SessionService.ActiveModel.Id);
        SessionService.NotifySessionChanged();

        await DeployAndProcessTableAsync(_targetTableName);
    }

    /// <summary>
    /// Marks dirty and raises OnChanged first, then saves only when the model has a file path.
    /// Success clears the dirty flag. A failure leaves the model dirty and shows a notification
    /// instead of throwing.
    /// </summary>
    private async Task SaveToDisk()
    {
        await MarkDirty();
        var model = SessionService.ActiveModel;
        if (model != null && !string.IsNullOrEmpty(model.FilePath))
        {
            try
            {
                await ModelService.SaveAsync(model);
                SessionService.MarkDirty(model.Id, false);
            }
            catch (Exception ex)
            {
                Notifications.Add($"Save failed: {ex.Message}", Severity.Error);
            }
        }
    }

    /// <summary>
    /// A whitespace-only or unchanged name is ignored and the buffer is kept. A conflicting name
    /// resets the buffer and warns.
    /// </summary>
    private async Task UpdateName()
    {
        if (!string.IsNullOrWhiteSpace(_name) && _name != Measure.Name)
        {
            // Check for name conflict in the same table
            var model = SessionService.ActiveModel?.TomModel?.Model;
            if (model != null && Table != null)
            {
                var error = AldaNo.Core.Helpers.MeasureNameValidator.Validate(model, Table, _name, Measure);
                if (error != null)
                {
                    _name = Measure.Name;
                    Notifications.Add(error, Severity.Warning);
                    return;
                }
            }

            var oldName = Measure.Name;
            var attempted = _name;
            var renameModel = SessionService.ActiveModel?.TomModel?.Model;

            // Ask whether measures/calc columns referencing the old name should be rewritten.
            var propagate = false;
            if (renameModel != null)
            {
                // Counts measures and calculated columns whose DAX would be rewritten; the prompt
                // appears only when at least one would change.
                var analysis = AldaNo.Core.Helpers.DaxRenamePropagator.AnalyzeMeasureRename(renameModel, oldName, _name);
                if (analysis.TotalRewritten > 0)
                {
                    var choice = await AldaNo.UI.Services.RenameReferencesPrompt.ShowAsync(
                        DialogService, oldName, _name, analysis);
                    // A null choice means the prompt was dismissed, so the rename is abandoned and
                    // the buffer restored.
                    if (choice == null)
                    {
                        _name = Measure.Name;
                        return;
                    }
                    // Any other choice renames the measure but leaves existing references
                    // untouched.
                    propagate = choice == RenameReferencesDialog.Choice.UpdateReferences;
                }
            }

            try
            {
                // Setting the name can throw ArgumentException, handled below; in that case
                // nothing after this line runs.
                Measure.Name = _name;

                // Preserve the active object's identity if it pointed at this measure.
                var sessionModel = SessionService.ActiveModel;
                // The path is compared as text built from the old name, so it is updated only when
                // it pointed at exactly this measure.
                if (sessionModel != null && Table != null &&
                    sessionModel.ActiveObjectPath == $"Tables/{Table.Name}/Measures/{oldName}")
                {
                    sessionModel.ActiveObjectPath = $"Tables/{Table.Name}/Measures/{_name}";
                }

                if (propagate && renameModel != null)
                {
                    var result = AldaNo.Core.Helpers.DaxRenamePropagator.PropagateMeasureRename(
                        renameModel, oldName, _name);
                    DebugLogService.Log("MeasureEditor",
                        $"Rename [{oldName}]→[{_name}] updated: {string.Join("; ", result.UpdatedObjects)}");
                    Notifications.Add(
                        AldaNo.UI.Services.RenameReferencesPrompt.Summary(result),
                        Severity.Success);
                }

                await SaveToDisk();
                // Raised after the save so listeners see the persisted name.
                SessionService.NotifyObjectRenamed();
            }
            catch (ArgumentException ex)
            {
                // Metadata.Add wraps duplicate-name as ArgumentException. Roll back the UI
                // display so the property pane doesn't show a name that wasn't persisted.
                DebugLogService.LogWarning("MeasureEditor", $"Duplicate measure name '{attempted}': {ex.Message}");
                _name = Measure.Name;
                Notifications.Add($"A measure named '{attempted}' already exists in this table.", Severity.Warning);
            }
        }
    }

    private async Task UpdateDescription()
    {
        // A null description compares as "". A whitespace-only entry differs from "", so it
        // triggers a save that stores null.
        if (_description != (Measure.Description ?? ""))
        {
            Measure.Description = string.IsNullOrWhiteSpace(_description) ? null : _description;
            await SaveToDisk();
        }
    }

    /// <summary>
    /// Synonyms are saved on every call, without comparing against the stored list.
    /// </summary>
    private async Task OnSynonymsChanged(List<string> synonyms)
    {
        _synonyms = synonyms;
        AldaNo.Core.Helpers.SynonymHelper.SetSynonyms(Measure, synonyms);
        await SaveToDisk();
    }

    /// <summary>
    /// Dirty-marking needs an active model, but OnChanged is raised regardless.
    /// </summary>
    private async Task MarkDirty()
    {
        if (SessionService.ActiveModel != null)
        {
            SessionService.MarkDirty(SessionService.ActiveModel.Id);
        }
        await OnChanged.InvokeAsync();
    }

    /// <summary>
    /// Returns silently without an active model, a processing workspace or a deployed model name.
    /// Otherwise it deploys first and then recalculates only the given table.
    /// </summary>
    private async Task DeployAndProcessTableAsync(string tableName)
    {
        var active = SessionService.ActiveModel;
        if (active == null) return;
        var ws = active.ProcessWorkspace;
        if (ws == null) return;
        var modelName = active.DeployedModelName;
        if (string.IsNullOrEmpty(modelName)) return;
        try
        {
            Notifications.Add($"Publishing changes to '{modelName}'...", Severity.Info);

            string? deployError = null;
            // Keeps the last non-empty error message reported while deploying, for the failure
            // message.
            var deployProgress = new Progress<AldaNo.Core.Models.ProcessingProgress>(p =>
            {
                if (!string.IsNullOrEmpty(p.ErrorMessage)) deployError = p.ErrorMessage;
            });
            var deployed = await ProcessingService.EnsureDeployedAsync(
                active, ws, deployProgress);
            // A failed deploy stops here, so the table is never recalculated against a stale
            // deployment.
            if (!deployed)
            {
                DebugLogService.LogError("MeasureEditor",
                    $"Recalculate after move aborted — deploy of '{modelName}' failed: {deployError ?? "unknown"}");
                Notifications.Add($"Publish of '{modelName}' failed: {deployError ?? "see debug log"} — table was not recalculated.", Severity.Error);
                return;
            }

            await ProcessingService.ProcessTablesAsync(
                modelName,
                new[] { tableName },
                ws,
                AldaNo.Core.Models.ProcessingMode.Calculate);
            Notifications.Add($"Published '{modelName}'. Table '{tableName}' recalculated.", Severity.Success);
        }
        catch (Exception ex)
        {
            // Show a sign-in hint only when the workspace may need Kerberos.
            if (AldaNo.Core.Helpers.XmlaPlatform.MayNeedKerberos(ws))
            {
                // The sign-in dialog is awaited before the failure is logged and notified.
                await DialogService.ShowMessageBoxAsync("Authentication Failed",
                    AldaNo.Core.Helpers.XmlaPlatform.KerberosFailureMessage(ws),
                    "OK");
            }
            DebugLogService.LogError("MeasureEditor", $"Recalculate failed after move: {ex.Message}", ex.ToString());
            Notifications.Add($"Recalculate failed after move: {ex.Message}", Severity.Warning);
        }
    }

    /// <summary>
    /// The dirty check compares normalized text. For example, "= SUM(x) " against a saved "SUM(x)"
    /// is not dirty.
    /// </summary>
    private void OnExpressionChanged(string value)
    {
        _expression = value;
        _expressionDirty = NormalizeDaxExpression(_expression) != _savedExpression;
    }

    /// <summary>
    /// Replaces the buffer with its normalized form, so a leading '=' or surrounding spaces vanish
    /// from the editor on save.
    /// </summary>
    private async Task SaveExpression()
    {
        var normalized = NormalizeDaxExpression(_expression);
        _expression = normalized;
        _savedExpression = normalized;
        _expressionDirty = false;
        Measure.Expression = normalized;
        // Drop cached "Pending first refresh" / per-measure error for this measure so the
        // verdict cache is re-decided against the new expression on next broadcast.
        if (Table != null)
            SessionService.NotifyMeasureExpressionSaved(Table.Name, Measure.Name);
        await SaveToDisk();
    }

    private void RevertExpression()
    {
        _expression = _savedExpression;
        _expressionDirty = false;
    }

    /// <summary>
    /// Opens the dialog with the unsaved buffer. The result is compared to the stored
    /// Measure.Expression, not the buffer: with buffer "A+1" unsaved and stored "A", a returned "A"
    /// changes nothing and the buffer stays "A+1".
    /// </summary>
    private async Task OpenDaxModal()
    {
        var parameters = new DialogParameters<DaxEditorDialog>
        {
            { x => x.Title, $"{Measure.Name} — Expression" },
            { x => x.Value, _expression },
        };
        var options = new DialogOptions { MaxWidth = MaxWidth.ExtraLarge, FullWidth = true };
        var dialog = await DialogService.ShowAsync<DaxEditorDialog>("DAX Editor", parameters, options);
        var result = await dialog.Result;
        if (result != null && !result.Canceled && result.Data is string dialogValue)
        {
            var normalized = NormalizeDaxExpression(dialogValue);
            var oldValue = Measure.Expression ?? "";
            if (normalized != oldValue)
            {
                _expression = normalized;
                _savedExpression = normalized;
                _expressionDirty = false;
                Measure.Expression = normalized;
                if (Table != null)
                    SessionService.NotifyMeasureExpressionSaved(Table.Name, Measure.Name);
                await SaveToDisk();
            }
        }
    }

    /// <summary>
    /// Trims the text and drops one leading '=' plus the spaces after it. "  = SUM(T[c]) " becomes
    /// "SUM(T[c])", while "==x" becomes "=x".
    /// </summary>
    private static string NormalizeDaxExpression(string expr)
    {
        var trimmed = expr.Trim();
        if (trimmed.Length > 0 && trimmed[0] == '=')
            return trimmed[1..].TrimStart();
        return trimmed;
    }

    // --- TMDL methods ---

    private async Task OpenTmdlDialog()
    {
        // Unlike inline TMDL edits, which wait for an explicit apply, text confirmed in this
        // dialog is applied at once.
        var options = new DialogOptions { CloseButton = true, MaxWidth = MaxWidth.ExtraLarge, FullWidth = true };
        var parameters = new DialogParameters<TmdlViewerDialog>
        {
            { x => x.Title, $"TMDL — {Measure.Name}" },
            { x => x.Value, _tmdlContent },
        };
        var dialog = await DialogService.ShowAsync<TmdlViewerDialog>("TMDL Editor", parameters, options);
        var result = await dialog.Result;
        if (result is { Canceled: false } && result.Data is string newValue)
        {
            _tmdlContent = newValue;
            await ApplyTmdl();
        }
    }

    private string GetTmdlContent()
    {
        // The text comes from the model service's serialization of the current measure, so it
        // reflects any unsaved form edits already written to it.
        return ModelService.SerializeObjectToTmdl(Measure);
    }

    /// <summary>
    /// The text is regenerated only on entering TMDL view from another mode. Choosing TMDL while
    /// already in it keeps the current buffer and its error.
    /// </summary>
    private void OnViewModeChanged(string mode)
    {
        if (mode == "TMDL" && _viewMode != "TMDL")
        {
            _tmdlContent = GetTmdlContent();
            _tmdlOriginal = _tmdlContent;
            _tmdlDirty = false;
            _tmdlError = null;
        }
        _viewMode = mode;
    }

    /// <summary>
    /// Any edit clears the previous apply error; dirty means the text differs from the last
    /// generated or applied text.
    /// </summary>
    private void OnTmdlChanged(string value)
    {
        _tmdlContent = value;
        _tmdlDirty = _tmdlContent != _tmdlOriginal;
        _tmdlError = null;
    }

    /// <summary>
    /// On failure the text stays as typed and the error is shown. On success the baseline resets,
    /// the form reloads from the changed measure, and the model is saved.
    /// </summary>
    private async Task ApplyTmdl()
    {
        var result = ModelService.ApplyTmdlToObject(Measure, _tmdlContent);
        if (!result.Success)
        {
            _tmdlError = result.Error;
            Notifications.Add($"TMDL error: {result.Error}", Severity.Error);
            return;
        }

        _tmdlError = null;
        _tmdlOriginal = _tmdlContent;
        _tmdlDirty = false;

        LoadFromMeasure();
        await SaveToDisk();
    }

    /// <summary>
    /// Regenerates the text from the measure and clears the dirty flag and error; OnParametersSet
    /// also calls this when a new measure loads in TMDL view.
    /// </summary>
    private void DiscardTmdl()
    {
        _tmdlContent = GetTmdlContent();
        _tmdlOriginal = _tmdlContent;
        _tmdlDirty = false;
        _tmdlError = null;
    }
}
