/*
 * Renders the active model's object tree and runs the actions of its context menu. It subscribes
 * to session, UI-state and Git events and to a static refresh-schema event, and removes all four
 * handlers in Dispose. On each change it re-renders, and it reads Git status again only when the
 * active model's file path differs from the one last read. Selecting a row writes
 * ActiveObjectPath, opens the properties panel and raises SessionChanged; expanding a row toggles
 * a key in ExpandedNodes and saves the tree state. Menu actions go through Run, which closes the
 * menu and turns exceptions into a logged error and a notification.
 */
using Microsoft.AnalysisServices.Tabular;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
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
/// The object tree of the active model. Selecting a row writes its path to
/// <see cref="OpenModelState.ActiveObjectPath"/> and raises SessionChanged, which the properties
/// panel and the panel surfaces (perspectives, translations, partitions, calculation groups) read.
/// Expanded rows are kept in <see cref="OpenModelState.ExpandedNodes"/>, which the session saves
/// per model file.
/// </summary>
public partial class ModelExplorer : ComponentBase, IDisposable
{
    [Inject] private ModelSessionService SessionService { get; set; } = null!;
    [Inject] private UIStateService UIState { get; set; } = null!;
    [Inject] private ISettingsService SettingsService { get; set; } = null!;
    [Inject] private DiagramObjectActions Actions { get; set; } = null!;
    [Inject] private IGitService GitService { get; set; } = null!;
    [Inject] private IDialogService DialogService { get; set; } = null!;
    [Inject] private ISourceSchemaService SourceSchema { get; set; } = null!;
    [Inject] private IEnvironmentService EnvironmentService { get; set; } = null!;
    [Inject] private IModelSecurityService Security { get; set; } = null!;
    [Inject] private IModelService ModelService { get; set; } = null!;
    [Inject] private IProcessingService Processing { get; set; } = null!;
    [Inject] private ModelEditPersistence Persistence { get; set; } = null!;
    [Inject] private NotificationService Notifications { get; set; } = null!;
    [Inject] private DebugLogService DebugLog { get; set; } = null!;

    /// <summary>Asks the layout to show a table's data in the grid; the parameter is the table name.</summary>
    [Parameter] public EventCallback<string> OnPreviewTable { get; set; }

    /// <summary>
    /// Static, so RequestRefreshSchema can be called without a reference to a component. Every
    /// explorer instance subscribed in OnInitialized handles the request.
    /// </summary>
    private static event Action<string>? RefreshSchemaRequested;

    /// <summary>Runs the schema refresh of <paramref name="tableName"/> in the open explorer.</summary>
    public static void RequestRefreshSchema(string tableName) => RefreshSchemaRequested?.Invoke(tableName);

    /// <summary>What a right-click hit: the kind of row and the names that locate it.</summary>
    private sealed record MenuTarget(string Kind, string Table, string Name = "", string Parent = "", bool Hidden = false);

    /// <summary>
    /// Null while no context menu is open; otherwise it holds the row that was right-clicked.
    /// _menuX and _menuY are that click's client coordinates.
    /// </summary>
    private MenuTarget? _menu;
    private double _menuX;
    private double _menuY;

    /// <summary>
    /// The model file path that _gitStatus was read for; OnChanged compares against it to decide
    /// whether to read again.
    /// </summary>
    private string? _gitModelPath;
    private string? _gitRepoPath;
    /// <summary>
    /// Keyed by repository-relative path, as GetStatus reports it.
    /// </summary>
    private Dictionary<string, GitFileState> _gitStatus = new();

    private OpenModelState? Open => SessionService.ActiveModel;

    protected override void OnInitialized()
    {
        SessionService.SessionChanged += OnChanged;
        UIState.StateChanged += OnChanged;
        GitService.RepositoryChanged += OnRepositoryChanged;
        RefreshSchemaRequested += OnRefreshSchemaRequested;
        // Reads Git status once at start, since no repository event may arrive before the first
        // render.
        OnRepositoryChanged();
    }

    /// <summary>A switch to another model (or file) re-reads the Git status it is badged from.</summary>
    private void OnChanged()
    {
        // A path change includes null to non-null and back, so opening or closing a model also
        // re-reads the status.
        if (Open?.FilePath != _gitModelPath) OnRepositoryChanged();
        else InvokeAsync(StateHasChanged);
    }

    private void OnRepositoryChanged() => _ = InvokeAsync(async () =>
    {
        // Recorded before the await, so a session event that arrives during the read sees the same
        // path and only re-renders.
        var modelPath = _gitModelPath = Open?.FilePath;
        var repoPath = string.IsNullOrEmpty(modelPath) ? null : GitService.FindRepoRoot(modelPath);
        var fresh = new Dictionary<string, GitFileState>();
        if (repoPath != null)
        {
            try
            {
                // GetStatus runs off the dispatcher thread. A relative path reported twice keeps
                // its last state.
                await Task.Run(() => { foreach (var s in GitService.GetStatus(repoPath)) fresh[s.RelativePath] = s.State; });
            }
            catch (Exception ex)
            {
                // On failure the status map stays empty, so rows show no badges.
                DebugLog.LogWarning("ModelExplorer", $"Git status failed: {ex.Message}");
            }
        }
        // Repository root and status are swapped together after the read, so the old badges stay
        // until then.
        _gitRepoPath = repoPath;
        _gitStatus = fresh;
        StateHasChanged();
    });

    private void OnRefreshSchemaRequested(string tableName) => _ = InvokeAsync(() => RefreshSchemaAsync(tableName));

    /// <summary>
    /// Comparing with true turns "no active model" into false.
    /// </summary>
    private bool IsExpanded(string key) => Open?.ExpandedNodes.Contains(key) == true;

    private void Toggle(string key)
    {
        var open = Open;
        if (open == null) return;
        // Remove returns false when the key is absent, and the key is then added, which toggles
        // the row.
        if (!open.ExpandedNodes.Remove(key)) open.ExpandedNodes.Add(key);
        SessionService.SaveActiveModelTreeState();
    }

    private bool IsSelected(string? path) => path != null && Open?.ActiveObjectPath == path;

    /// <summary>
    /// Selects the object at <paramref name="path"/> and opens the properties panel, as a
    /// selection in the diagram does.
    /// </summary>
    private async Task Select(string path)
    {
        var open = Open;
        if (open == null) return;
        open.ActiveObjectPath = path;
        // Settings are saved only when the panel was hidden, so a selection with the panel already
        // open does no settings write.
        if (!SettingsService.Settings.PropertiesPanelVisible)
        {
            SettingsService.Settings.PropertiesPanelVisible = true;
            await SettingsService.SaveAsync();
        }
        SessionService.NotifySessionChanged();
    }

    /// <summary>The Git letter a row shows, or null for none.</summary>
    private (string Glyph, string Css, string Tip)? Badge(ModelTreeGitBadge.NodeKind kind, string name, string? table = null)
    {
        var open = Open;
        // A model without a file path shows no badges.
        if (open?.FilePath == null) return null;
        var b = ModelTreeGitBadge.Compute(_gitRepoPath, _gitStatus, open.FilePath, open.Format, kind, name, table);
        // Null when Compute reports no state; otherwise the state gives the glyph, CSS class and
        // tooltip.
        return b.State is { } s ? (ModelTreeGitBadge.Glyph(s), ModelTreeGitBadge.CssClass(s), ModelTreeGitBadge.Tooltip(s)) : null;
    }

    private void ShowMenu(MouseEventArgs e, MenuTarget target)
    {
        _menu = target;
        _menuX = e.ClientX;
        _menuY = e.ClientY;
    }

    private void CloseMenu() => _menu = null;

    /// <summary>Closes the menu, then runs the chosen action.</summary>
    private async Task Run(Func<Task> action)
    {
        // The menu is cleared before the action runs, so it closes even when the action throws.
        _menu = null;
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            DebugLog.LogError("ModelExplorer", $"Action failed: {ex.Message}", ex.ToString());
            Notifications.Add($"The action failed: {ex.Message}", Severity.Error);
        }
    }

    private async Task AddHierarchy(string table)
    {
        var name = Actions.AddHierarchy(table);
        // A null name means no hierarchy was added, and nothing is selected.
        if (name != null) await Actions.SelectAsync(table, name, isMeasure: false, isHierarchy: true);
    }

    private async Task DeleteHierarchy(string table, string hierarchy)
    {
        if (await Actions.DeleteHierarchyAsync(table, hierarchy)) SessionService.NotifySessionChanged();
    }

    private async Task DeleteTable(string table)
    {
        if (await Actions.DeleteTableAsync(table)) SessionService.NotifySessionChanged();
    }

    private async Task DuplicateTable(string table)
    {
        var name = await Actions.DuplicateTableAsync(table);
        // Selects the new table itself: no object name, neither measure nor hierarchy.
        if (name != null) await Actions.SelectAsync(name, null, false, false);
    }

    private Task SetHidden(string table, string name, FieldKind kind, bool hidden) =>
        Actions.HideShowAsync(new[] { new FieldKey(table, name, kind) }, hidden);

    private Task MoveLevel(string table, string hierarchy, string level, int direction)
    {
        // A missing model, table or hierarchy ends the move without a change.
        var h = Open?.TomModel?.Model?.Tables.Find(table)?.Hierarchies.Find(hierarchy);
        if (h == null) return Task.CompletedTask;
        // The current level names in Ordinal order are passed along, with the direction as given.
        var order = h.Levels.OrderBy(l => l.Ordinal).Select(l => l.Name).ToList();
        if (Actions.MoveLevel(table, hierarchy, level, direction, order)) SessionService.NotifySessionChanged();
        return Task.CompletedTask;
    }

    /// <summary>Adds a Model Security grant picked in the grant dialog and selects it.</summary>
    private async Task AddGrant()
    {
        var open = Open;
        if (open == null) return;
        var dialog = await DialogService.ShowAsync<AddModelSecurityGrantDialog>("Add grant");
        var result = await dialog.Result;
        // Null, cancelled or non-request results end the method with nothing added.
        if (result == null || result.Canceled || result.Data is not ModelSecurityGrantRequest request) return;
        var grant = Security.AddAssignment(open, request.Identifier, request.PrincipalType);
        SessionService.MarkDirty(open.Id);
        // The path is built from the returned grant's values, for example
        // "ModelSecurity/User/name".
        await Select($"ModelSecurity/{grant.PrincipalType}/{grant.Identifier}");
    }

    private async Task RemoveGrant(string principalType, string identifier)
    {
        var open = Open;
        // A principal type string that does not parse to the enum returns silently before any
        // prompt.
        if (open == null || !Enum.TryParse<ModelSecurityPrincipalType>(principalType, out var type)) return;
        var confirm = await DialogService.ShowMessageBoxAsync("Remove grant", $"Remove the grant for '{identifier}'?",
            yesText: "Remove", cancelText: "Cancel");
        if (confirm != true) return;
        Security.RemoveAssignment(open, identifier, type);
        // If the removed grant was selected, the selection moves up to the ModelSecurity folder.
        if (open.ActiveObjectPath == $"ModelSecurity/{principalType}/{identifier}") open.ActiveObjectPath = "ModelSecurity";
        SessionService.MarkDirty(open.Id);
        SessionService.NotifySessionChanged();
    }

    /// <summary>"stem", else "stem 2", "stem 3"… — the first name <paramref name="taken"/> refuses.</summary>
    private static string FreeName(string stem, Func<string, bool> taken)
    {
        var name = stem;
        // With "New Role" and "New Role 2" taken, the loop tries "New Role 2" next and returns
        // "New Role 3".
        for (var i = 2; taken(name); i++) name = $"{stem} {i}";
        return name;
    }

    /// <summary>The Roles folder's "New Role" (the roles summary points here): adds a role and opens it.</summary>
    private async Task AddRole()
    {
        // Both TomModel and its Model must be present; db is the TomModel, which AddRole receives.
        if (Open?.TomModel is not { Model: { } model } db) return;
        var role = ModelService.AddRole(db, FreeName("New Role", n => model.Roles.Find(n) != null));
        await Persistence.PersistAsync("ModelExplorer");
        await Select("Roles/" + role.Name);
    }

    /// <summary>The Environments folder's "New Environment" (the environments summary points here).</summary>
    private async Task AddEnvironment()
    {
        var open = Open;
        if (open == null) return;
        // With no environments the taken set is empty, so the first name tried, "New Environment",
        // is used.
        var taken = EnvironmentService.GetEnvironments(open)?.Profiles.Select(p => p.Name).ToHashSet() ?? [];
        var added = EnvironmentService.AddEnvironment(open, FreeName("New Environment", taken.Contains));
        await Persistence.PersistAsync("ModelExplorer");
        await Select("Environments/" + added.Name);
    }

    /// <summary>
    /// Processes the table on the model's working server in the mode the user picks (the grid's
    /// "Not processed" hint sends the user here), and records it as processed when that succeeds.
    /// </summary>
    private async Task ProcessTable(string tableName)
    {
        var open = Open;
        if (open == null) return;
        // Processing needs a working server; without one the user is warned and nothing is
        // deployed.
        if (open.ProcessWorkspace is not { } workspace)
        {
            Notifications.Add("Set a working server in the model's Processing Settings before processing.", Severity.Warning);
            return;
        }
        var pick = await DialogService.ShowAsync<ProcessingModeDialog>("Process Table",
            new DialogParameters<ProcessingModeDialog> { { x => x.Description, $"Select the processing mode for '{tableName}'." } });
        // Continues only for a non-null, non-cancelled result whose data is a ProcessingMode.
        if (await pick.Result is not { Canceled: false, Data: ProcessingMode mode }) return;

        // Captured by the task below and set only after deploy and processing both finish without
        // throwing.
        var processed = false;
        var parameters = new DialogParameters
        {
            { "Title", $"Processing table: {tableName}" },
            { "ProcessingTask", new Func<IProgress<ProcessingProgress>, CancellationToken, Task>(async (progress, ct) =>
            {
                // A failed deploy throws inside the modal's task, so processed stays false.
                if (!await Processing.EnsureDeployedAsync(open, workspace, progress, ct))
                    throw new InvalidOperationException("Failed to deploy model to workspace.");
                await Processing.ProcessTablesAsync(open.DeployedModelName!, new[] { tableName }, workspace, mode, progress, ct);
                processed = true;
            }) }
        };
        // Escape and backdrop clicks cannot close this modal while the task runs.
        var dialog = await DialogService.ShowAsync<ProcessingProgressModal>("Processing", parameters,
            new DialogOptions { MaxWidth = MaxWidth.Medium, FullWidth = true, CloseOnEscapeKey = false, BackdropClick = false });
        await dialog.Result;
        if (!processed) return;
        // Replaces any earlier entry for the table with a processed state stamped with the current
        // time.
        open.ProcessedTables[tableName] = new TableProcessingState(tableName, true, null, DateTimeOffset.Now);
        SessionService.NotifySessionChanged();
    }

    /// <summary>
    /// Switches a Direct Lake on OneLake table back to Import from the source table the user picks
    /// in one of the active environment's connections.
    /// </summary>
    private async Task SwitchToImport(Table table)
    {
        // Precondition: OneLakeImportSwitch.Entity must return a value for this table, or this
        // line throws.
        var (schema, entity) = OneLakeImportSwitch.Entity(table)!.Value;
        var parameters = new DialogParameters<ImportSourcePickerDialog>
        {
            { x => x.TableName, table.Name }, { x => x.EntityName, entity }, { x => x.EntitySchema, schema }
        };
        var dialog = await DialogService.ShowAsync<ImportSourcePickerDialog>("Switch to Import", parameters,
            new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true });
        if (await dialog.Result is not { Canceled: false, Data: ImportSourcePickerDialog.Choice choice }) return;
        // Rewrites the table's source from the chosen connection, schema and table, then persists
        // and notifies.
        OneLakeImportSwitch.Apply(table, choice.ConnectionName, choice.Connection.ConnectorType, choice.Connection.Properties, choice.Schema, choice.Table);
        await Persistence.PersistAsync("ModelExplorer");
        SessionService.NotifySessionChanged();
    }

    /// <summary>
    /// Reads the table's source, shows the column differences and applies the ones the user keeps:
    /// new source columns are added, dropped ones removed and changed types taken over.
    /// </summary>
    private async Task RefreshSchemaAsync(string tableName)
    {
        var open = Open;
        var table = open?.TomModel?.Model?.Tables.Find(tableName);
        // A missing model or table returns before any dialog opens.
        if (open == null || table == null) return;

        // Shows a progress dialog that cannot be dismissed while the source is read; the finally
        // block below closes it.
        var progress = await DialogService.ShowAsync<RefreshSchemaProgressDialog>("Refresh Schema",
            new DialogParameters { ["Message"] = $"Reading the source of '{tableName}'…" },
            new DialogOptions { BackdropClick = false, CloseOnEscapeKey = false });
        SourceSchemaResult source;
        try
        {
            source = await SourceSchema.GetSourceTablesAsync(open, table);
        }
        catch (Exception ex)
        {
            // Exceptions become a failed result, so both kinds of failure are reported through the
            // same notification below.
            source = SourceSchemaResult.Fail(ex.Message);
        }
        finally
        {
            progress.Close();
        }
        if (!source.Success)
        {
            Notifications.Add(source.Error ?? $"Couldn't read the source of '{tableName}'.", Severity.Error);
            return;
        }
        // Relies on a successful result carrying a non-null table list.
        var sourceTable = SchemaDiff.FindSourceTable(table, source.Tables!);
        if (sourceTable == null)
        {
            Notifications.Add($"'{tableName}' was not found in its source.", Severity.Warning);
            return;
        }

        // Splits the differences into columns added in the source, columns missing from it and
        // columns whose type changed.
        var diff = SchemaDiff.DiffColumns(table, sourceTable);
        var parameters = new DialogParameters
        {
            ["TableName"] = tableName,
            ["AddedColumns"] = diff.AddedInSource.Select(c => new RefreshSchemaDialog.ColumnSchemaItem(c.Name, c.DataType, c.IsNullable)).ToList(),
            ["RemovedColumns"] = diff.MissingFromSource.Select(c => new RefreshSchemaDialog.ExistingColumnItem(c.Name, c.DataType)).ToList(),
            ["ChangedColumns"] = diff.TypeChanged.Select(c => new RefreshSchemaDialog.ChangedColumnItem(c.ColumnName, c.ModelType, c.SourceMappedType, c.SourceRawType, c.SourceNullable)).ToList(),
        };
        var dialog = await DialogService.ShowAsync<RefreshSchemaDialog>("Refresh Schema", parameters,
            new DialogOptions { MaxWidth = MaxWidth.Medium, FullWidth = true });
        var result = await dialog.Result;
        // The dialog returns the subsets the user kept; null, cancelled or other data changes
        // nothing.
        if (result == null || result.Canceled || result.Data is not RefreshSchemaDialog.RefreshSchemaResult apply) return;

        foreach (var c in apply.ToAdd)
        {
            // The source type is mapped to a model data type. The default format string comes from
            // that type and the date format in settings.
            var dataType = ConnectorTypeMapper.MapDataType(c.DataType);
            var column = new DataColumn
            {
                Name = c.Name,
                DataType = dataType,
                SourceColumn = c.Name,
                IsNullable = c.IsNullable,
                FormatString = FormatStringHelper.DefaultFormatString(dataType, SettingsService.Settings.DefaultDateFormatString)
            };
            // Only numeric columns get the summarize-by setting from settings; other columns keep
            // the DataColumn default.
            if (SummarizeByMapper.IsNumeric(dataType))
                column.SummarizeBy = SummarizeByMapper.FromLabel(SettingsService.Settings.DefaultColumnSummarizeBy);
            table.Columns.Add(column);
        }
        foreach (var c in apply.ToRemove)
        {
            // Columns the user kept but that are already gone are skipped.
            if (table.Columns.Find(c.Name) is { } column) table.Columns.Remove(column);
        }
        foreach (var c in apply.ToChange)
        {
            // Only DataColumn instances change type; a name that resolves to another column kind
            // is skipped.
            if (table.Columns.Find(c.ColumnName) is DataColumn column) column.DataType = c.NewType;
        }
        // The model is marked dirty rather than persisted here.
        SessionService.MarkDirty(open.Id);
        SessionService.NotifySessionChanged();
        // Counts are those of the user's kept lists, including entries the loops above skipped.
        Notifications.Add($"Schema of '{tableName}' refreshed ({apply.ToAdd.Count} added, {apply.ToRemove.Count} removed, {apply.ToChange.Count} changed)", Severity.Success);
    }

    public void Dispose()
    {
        // Unsubscribing from the static event matters most: a static event's handler list would
        // otherwise keep this component reachable.
        SessionService.SessionChanged -= OnChanged;
        UIState.StateChanged -= OnChanged;
        GitService.RepositoryChanged -= OnRepositoryChanged;
        RefreshSchemaRequested -= OnRefreshSchemaRequested;
    }
}
