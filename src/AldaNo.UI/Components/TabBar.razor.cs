using Microsoft.AnalysisServices.Tabular;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using AldaNo.Core.Connectors;
using AldaNo.Core.Helpers;
using AldaNo.Core.Models;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Interfaces;
using AldaNo.UI.Components.Dialogs;
using AldaNo.UI.Services;

namespace AldaNo.UI.Components;

/// <summary>
/// One tab per open model. A click makes the model active; the close mark asks through
/// <see cref="CloseModelDialog"/> when the model has unsaved changes, saves on "Save", and closes.
/// The menu before the tabs holds the model-level actions of the active model.
/// </summary>
public partial class TabBar : ComponentBase, IDisposable
{
    [Inject] private ModelSessionService SessionService { get; set; } = null!;
    [Inject] private IModelService ModelService { get; set; } = null!;
    [Inject] private IDialogService DialogService { get; set; } = null!;
    [Inject] private NotificationService Notifications { get; set; } = null!;
    [Inject] private DebugLogService DebugLog { get; set; } = null!;
    [Inject] private ProjectService ProjectService { get; set; } = null!;
    [Inject] private IEnvironmentService EnvironmentService { get; set; } = null!;
    [Inject] private IProcessingService Processing { get; set; } = null!;
    [Inject] private IModelSecurityService Security { get; set; } = null!;
    [Inject] private ModelEditPersistence Persistence { get; set; } = null!;

    private bool _synonymsOpen;

    protected override void OnInitialized() => SessionService.SessionChanged += OnSessionChanged;

    private void OnSessionChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Cancel keeps the tab open; a failed save keeps it open too, so no edit is lost.
    /// </summary>
    private async Task CloseAsync(OpenModelState model)
    {
        if (model.IsDirty)
        {
            var parameters = new DialogParameters<CloseModelDialog> { { x => x.ModelName, model.DisplayName } };
            var dialog = await DialogService.ShowAsync<CloseModelDialog>("Close Model", parameters);
            var result = await dialog.Result;
            if (result == null || result.Canceled) return;
            if (result.Data as string == "Save")
            {
                try
                {
                    await ModelService.SaveAsync(model);
                }
                catch (Exception ex)
                {
                    DebugLog.LogError("TabBar", $"Save before close failed: {ex.Message}", ex.ToString());
                    Notifications.Add($"Couldn't save '{model.DisplayName}': {ex.Message}", Severity.Error);
                    return;
                }
            }
        }
        SessionService.CloseModel(model.Id);
    }

    /// <summary>Runs a menu action on the active model; a failure is logged and shown.</summary>
    private async Task Run(Func<OpenModelState, Task> action)
    {
        if (SessionService.ActiveModel is not { } model) return;
        try
        {
            await action(model);
        }
        catch (Exception ex)
        {
            DebugLog.LogError("TabBar", $"Action failed: {ex.Message}", ex.ToString());
            Notifications.Add($"The action failed: {ex.Message}", Severity.Error);
        }
    }

    /// <summary>Shows the dialog and returns its result, or null when it was cancelled.</summary>
    private async Task<object?> ShowAsync<T>(string title, DialogParameters<T>? parameters = null) where T : IComponent
    {
        var dialog = await DialogService.ShowAsync<T>(title, parameters ?? new DialogParameters<T>(),
            new DialogOptions { MaxWidth = MaxWidth.Medium, FullWidth = true });
        return await dialog.Result is { Canceled: false } result ? result.Data : null;
    }

    /// <summary>The dialog creates nothing: the model is created, written at its path, listed in the project and opened here.</summary>
    private async Task NewModelAsync(OpenModelState _)
    {
        if (await ShowAsync<NewModelDialog>("New Model") is not NewModelResult r) return;
        var model = await ModelService.CreateNewModelAsync(r.Name, r.Format, r.CompatibilityLevel);
        model.FilePath = r.SavePath; // a plain save keeps the typed name, which the path only sanitises
        await ModelService.SaveAsync(model);
        await ProjectService.AddModelToManifestAsync(ProjectService.ActiveProject!.FolderPath!, r.SavePath);
        SessionService.AddModel(model);
    }

    private async Task SaveAsAsync(OpenModelState model)
    {
        var parameters = new DialogParameters<SaveAsDialog>
        {
            { x => x.CurrentName, model.DisplayName }, { x => x.CurrentFormat, model.Format }, { x => x.DefaultPath, model.FilePath }
        };
        if (await ShowAsync("Save As", parameters) is not SaveAsResult r) return;
        await ModelService.SaveAsAsync(model, r.Path, r.Format);
        SessionService.NotifySessionChanged();
    }

    /// <summary>The copy goes into the active project as its own model folder, is listed there and opened.</summary>
    private async Task DuplicateAsync(OpenModelState model)
    {
        if (ProjectService.ActiveProject?.FolderPath is not { Length: > 0 } root)
        {
            Notifications.Add("Open a project to duplicate the model into.", Severity.Warning);
            return;
        }
        var parameters = new DialogParameters<DuplicateModelDialog>
        {
            { x => x.CurrentName, model.DisplayName }, { x => x.CurrentFormat, model.Format },
            { x => x.ExistingNames, Directory.GetDirectories(root).Select(d => Path.GetFileName(d)).ToList() }
        };
        if (await ShowAsync("Duplicate Model", parameters) is not DuplicateModelDialog.DuplicateModelResult r) return;
        var path = ModelLayout.PathFor(root, r.Name, r.Format);
        var copy = await ModelService.DuplicateAsync(model, path, r.Format, r.Name);
        await ProjectService.AddModelToManifestAsync(root, path);
        SessionService.AddModel(copy);
    }

    /// <summary>The dialog imports, saves and lists the model itself; it is opened here.</summary>
    private async Task ImportAsync(OpenModelState _)
    {
        if (await ShowAsync<ImportDialog>("Import Model") is OpenModelState imported) SessionService.AddModel(imported);
    }

    /// <summary>
    /// Get data: a source from the catalog, named and added to the model's environments as a
    /// connection, then its tables picked and added by the import dialog.
    /// </summary>
    private async Task GetDataAsync(OpenModelState model)
    {
        if (await ShowAsync<ConnectorWizard>("Add Data Source") is not ConnectorConfig config) return;
        var suggested = config.GetProperty("Database") ?? config.GetProperty("Server") ?? config.GetProperty("SqlEndpoint") ?? config.ConnectorType;
        if (await ShowAsync("Connection Name", new DialogParameters<ConnectionNameDialog> { { x => x.SuggestedName, suggested } }) is not string entered) return;
        var name = string.IsNullOrWhiteSpace(entered) ? suggested : entered;
        var taken = EnvironmentService.GetAllDataSourceIds(model).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var id = name;
        for (var i = 2; taken.Contains(id); i++) id = $"{name} ({i})";
        EnvironmentService.AddDataSource(model, id, config.ConnectorType, config.Properties);
        SessionService.MarkDirty(model.Id, true);
        await ShowAsync("Import Tables", new DialogParameters<ImportTablesDialog>
        {
            { x => x.ConnectionId, id }, { x => x.ConnectionName, id }, { x => x.ConnectorType, config.ConnectorType },
            { x => x.ConnectionProperties, config.Properties },
            { x => x.CredentialKey, EnvironmentService.GetActiveEnvironment(model).DataSources.GetValueOrDefault(id)?.CredentialKey }
        });
    }

    /// <summary>Refreshes every table of the model published to the chosen environment, in the chosen mode.</summary>
    private async Task ProcessAsync(OpenModelState model)
    {
        if (await ShowAsync<ProcessRemoteDialog>("Process") is not ProcessRemoteDialog.ProcessRemoteRequest r) return;
        var target = EnvironmentService.GetEnvironments(model).Profiles.First(e => e.Id == r.EnvironmentId).PublishTarget!;
        var tables = model.TomModel!.Model.Tables.Select(t => t.Name).ToList();
        var parameters = new DialogParameters
        {
            { "Title", $"Processing {target.TargetDatabaseName}" },
            { "ProcessingTask", new Func<IProgress<ProcessingProgress>, CancellationToken, Task>((progress, ct) =>
                Processing.ProcessTablesAsync(target.TargetDatabaseName!, tables, target.ToProcessWorkspaceConfig(), r.Mode, progress, ct)) }
        };
        var dialog = await DialogService.ShowAsync<ProcessingProgressModal>("Processing", parameters,
            new DialogOptions { MaxWidth = MaxWidth.Medium, FullWidth = true, CloseOnEscapeKey = false, BackdropClick = false });
        await dialog.Result;
    }

    /// <summary>The dialog returns the published model, or the local one with the picked changes merged in; it replaces the local model.</summary>
    private async Task SyncAsync(OpenModelState model)
    {
        if (await ShowAsync<SyncFromRemoteDialog>("Sync from Published") is not Database merged) return;
        model.TomModel = merged;
        await Persistence.PersistAsync("TabBar");
        SessionService.NotifySessionChanged();
    }

    /// <summary>The picked Build grants are added in the environment they were pulled from.</summary>
    private async Task PullSecurityAsync(OpenModelState model)
    {
        if (await ShowAsync<PullModelSecurityDialog>("Pull Model Security") is not PullModelSecurityDialog.PullResult r) return;
        foreach (var g in r.Grants) Security.GrantInEnvironment(model, g.Identifier, g.PrincipalType, r.EnvironmentId, g.Permission);
        SessionService.MarkDirty(model.Id);
        SessionService.NotifySessionChanged();
    }

    /// <summary>Adds the what-if parameter's table, column and measure, and selects the table.</summary>
    private async Task NewParameterAsync(OpenModelState model)
    {
        var db = model.TomModel!;
        if (CompatibilityLevelGate.GateMessage(db.CompatibilityLevel, CompatibilityLevelGate.MinWhatIfParameter, "What-If parameters") is { } gate)
        {
            Notifications.Add(gate, Severity.Warning);
            return;
        }
        if (await ShowAsync<NewParameterDialog>("New Parameter") is not NewParameterDialog.ParameterSpec s) return;
        var created = WhatIfParameterBuilder.Create(db.Model, s.Name, s.Minimum, s.Maximum, s.Increment, s.DataType);
        await Persistence.PersistAsync("TabBar");
        model.ActiveObjectPath = "Tables/" + created.Table.Name;
        SessionService.NotifySessionChanged();
    }

    public void Dispose() => SessionService.SessionChanged -= OnSessionChanged;
}
