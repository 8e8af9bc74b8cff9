/*
 * Edits one environment profile of the active model and writes each change back immediately. Field
 * edits and the publish dialog result change the Environment copy, then pass through
 * SaveProfileAsync to the environment service and on to PersistAsync, which saves the model and
 * raises OnChanged. Activation, add, duplicate, delete and connection edits call the service
 * themselves and then go straight to PersistAsync. After a rename, add, duplicate or delete,
 * NavigateAsync sets the model's active object path and notifies the session so the panel opens
 * the right place. Most actions stop early when no model is active.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AnalysisServices.Tabular;
using MudBlazor;
using AldaNo.Core.Models;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Interfaces;
using AldaNo.UI.Components.Dialogs;
using AldaNo.UI.Services;

namespace AldaNo.UI.Components;

/// <summary>
/// One environment profile of the active model: name, description and color, activation, its
/// publish target (<see cref="PublishConfigDialog"/>) and its view of the data source connections
/// (<see cref="DataSourceConnectionDialog"/>); also adds, duplicates and deletes environments.
/// </summary>
public partial class EnvironmentEditor : ComponentBase
{
    /// <summary>
    /// The icon colors offered for a profile. OnColorChanged stores the chosen string as given.
    /// </summary>
    private static readonly string[] Colors = { "Blue", "Green", "Orange", "Red", "Purple" };

    [Inject] private IEnvironmentService EnvironmentService { get; set; } = null!;
    [Inject] private ModelSessionService SessionService { get; set; } = null!;
    [Inject] private ModelEditPersistence Persistence { get; set; } = null!;
    [Inject] private IDialogService DialogService { get; set; } = null!;
    [Inject] private NotificationService Notifications { get; set; } = null!;

    /// <summary>A copy read from the model; edits are written back through the environment service.</summary>
    [Parameter, EditorRequired] public EnvironmentProfile Environment { get; set; } = null!;
    [Parameter] public EventCallback OnChanged { get; set; }

    /// <summary>
    /// The last profile loaded into the fields. Only its Id is compared, to tell another
    /// environment from a fresh copy of the same one.
    /// </summary>
    private EnvironmentProfile? _loaded;
    private string _name = "";
    private string _description = "";

    private OpenModelState? Model => SessionService.ActiveModel;

    /// <summary>
    /// Read from the service each time rather than from the copy, so it reflects SetActive at once.
    /// </summary>
    private bool IsActive => Model != null && EnvironmentService.GetEnvironments(Model).ActiveProfileId == Environment.Id;

    /// <summary>The panel hands a fresh copy on every render; the fields reload only for another environment.</summary>
    protected override void OnParametersSet()
    {
        // Returning here keeps unsaved text in _name and _description when the same environment is
        // handed in again.
        if (_loaded?.Id == Environment.Id) return;
        _loaded = Environment;
        _name = Environment.Name;
        _description = Environment.Description ?? "";
    }

    private async Task UpdateName()
    {
        // A blank, unchanged or duplicate name puts the current name back into the field and saves
        // nothing. For example, " Test " trims to "Test", which is refused if another profile is
        // already named "Test". The comparison is ordinal and case-sensitive.
        var name = _name.Trim();
        if (Model == null || name.Length == 0 || name == Environment.Name)
        {
            _name = Environment.Name;
            return;
        }
        if (EnvironmentService.GetEnvironments(Model).Profiles.Any(p => p.Id != Environment.Id && p.Name == name))
        {
            Notifications.Add($"An environment named '{name}' already exists.", Severity.Warning);
            _name = Environment.Name;
            return;
        }
        // The copy changes first, and SaveProfileAsync then writes it back through
        // UpdateEnvironment.
        Environment.Name = name;
        await SaveProfileAsync();
        // The panel finds environments by name, so the open path follows the rename.
        await NavigateAsync($"Environments/{name}");
    }

    private async Task UpdateDescription()
    {
        if (_description == (Environment.Description ?? "")) return;
        // Whitespace-only text is stored as null, which OnParametersSet later reads back as an
        // empty field.
        Environment.Description = string.IsNullOrWhiteSpace(_description) ? null : _description;
        await SaveProfileAsync();
    }

    private async Task OnColorChanged(string color)
    {
        Environment.IconColor = color;
        await SaveProfileAsync();
    }

    private async Task SetActive()
    {
        if (Model == null) return;
        EnvironmentService.SetActiveEnvironment(Model, Environment.Id);
        await PersistAsync();
        Notifications.Add($"'{Environment.Name}' is now the active environment.", Severity.Success);
    }

    /// <summary>Save stores the returned target, Remove (an Ok with null) clears it, Cancel keeps it.</summary>
    private async Task ConfigurePublishTarget()
    {
        var parameters = new DialogParameters<PublishConfigDialog> { { x => x.Config, Environment.PublishTarget } };
        var options = new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true, CloseButton = true };
        var dialog = await DialogService.ShowAsync<PublishConfigDialog>($"Publish Target — {Environment.Name}", parameters, options);
        var result = await dialog.Result;
        // A missing result is treated like Cancel, and the target stays as it was.
        if (result == null || result.Canceled) return;
        Environment.PublishTarget = result.Data as PublishTargetConfig;
        await SaveProfileAsync();
    }

    private async Task EditConnection(string connectionId, DataSourceConnection source)
    {
        if (Model == null) return;
        var parameters = new DialogParameters<DataSourceConnectionDialog>
        {
            { x => x.ConnectionId, connectionId },
            { x => x.DataSource, source },
            { x => x.TablesUsingCount, CountTablesUsing(connectionId) },
        };
        var options = new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true, CloseButton = true };
        var dialog = await DialogService.ShowAsync<DataSourceConnectionDialog>($"Connection — {Environment.Name}", parameters, options);
        var result = await dialog.Result;
        // An Ok result carrying anything other than a ConnectionDialogResult is ignored like
        // Cancel.
        if (result == null || result.Canceled || result.Data is not DataSourceConnectionDialog.ConnectionDialogResult choice) return;

        if (choice.Action == DataSourceConnectionDialog.ConnectionDialogAction.Delete)
        {
            // Unlike the update below, this removal is given no environment id.
            EnvironmentService.RemoveDataSource(Model, connectionId);
        }
        else if (choice.DataSource != null)
        {
            // A blank new name keeps the old one. For example, "Sales " trims to "Sales"; if that
            // differs from the id, the rename runs first so the update below stores the settings
            // under the new name.
            var name = string.IsNullOrWhiteSpace(choice.NewName) ? connectionId : choice.NewName.Trim();
            if (name != connectionId)
                EnvironmentService.RenameConnection(Model, connectionId, name);
            EnvironmentService.UpdateDataSource(Model, Environment.Id, name, choice.DataSource);
        }
        await PersistAsync();
    }

    /// <summary>Tables whose partitions read the connection: by #"name" or one of its web parameters in M, by data source, or by shared expression.</summary>
    private int CountTablesUsing(string connectionId) =>
        Model?.TomModel?.Model is not { } tom ? 0 : tom.Tables.Count(t => t.Partitions.Any(p => p.Source switch
        {
            MPartitionSource m => AldaNo.Core.Helpers.WebSourceParameters.OwnedBy(tom, connectionId).Select(e => e.Name).Prepend(connectionId)
                .Any(name => (m.Expression ?? "").Contains($"#\"{name}\"", StringComparison.Ordinal)),
            QueryPartitionSource q => q.DataSource?.Name == connectionId,
            EntityPartitionSource e => e.ExpressionSource?.Name == connectionId,
            _ => false
        }));

    private async Task AddEnvironment()
    {
        if (Model == null) return;
        // The unique name is chosen before the add so that navigation can open the new profile by
        // that name.
        var added = EnvironmentService.AddEnvironment(Model, UniqueName("New Environment"));
        await PersistAsync();
        await NavigateAsync($"Environments/{added.Name}");
    }

    private async Task DuplicateEnvironment()
    {
        if (Model == null) return;
        // The copy is named "Name (copy)", or "Name (copy) 2" when that name is taken.
        var copy = EnvironmentService.DuplicateEnvironment(Model, Environment.Id, UniqueName($"{Environment.Name} (copy)"));
        await PersistAsync();
        await NavigateAsync($"Environments/{copy.Name}");
    }

    private async Task DeleteEnvironment()
    {
        if (Model == null) return;
        var confirmed = await DialogService.ShowMessageBoxAsync(
            "Delete Environment",
            $"Delete the environment '{Environment.Name}' with its publish target and connection settings?",
            yesText: "Delete", cancelText: "Cancel");
        // Any answer other than Delete, including closing the box (null), keeps the environment.
        if (confirmed != true) return;
        EnvironmentService.DeleteEnvironment(Model, Environment.Id);
        await PersistAsync();
        // Moves the panel to the environment list rather than leaving it on the deleted profile.
        await NavigateAsync("Environments");
    }

    /// <summary>"name", else "name 2", "name 3"… among the model's environments.</summary>
    private string UniqueName(string name)
    {
        // The loop appends 2, 3 and so on until the name is free. With "New Environment" and "New
        // Environment 2" taken, it returns "New Environment 3". It relies on callers having
        // checked that Model is not null.
        var taken = EnvironmentService.GetEnvironments(Model!).Profiles.Select(p => p.Name).ToHashSet();
        var candidate = name;
        for (var i = 2; taken.Contains(candidate); i++) candidate = $"{name} {i}";
        return candidate;
    }

    private async Task SaveProfileAsync()
    {
        if (Model == null) return;
        EnvironmentService.UpdateEnvironment(Model, Environment);
        await PersistAsync();
    }

    /// <summary>Environments live in the model, so every change marks it dirty and saves it.</summary>
    private async Task PersistAsync()
    {
        await Persistence.PersistAsync("EnvironmentEditor");
        // Raised only after the save, so the parent sees the persisted state.
        await OnChanged.InvokeAsync();
    }

    private Task NavigateAsync(string path)
    {
        // Only the path is set here, and NotifySessionChanged prompts listeners to show it. The
        // work is synchronous, so a completed task is returned.
        if (Model != null) Model.ActiveObjectPath = path;
        SessionService.NotifySessionChanged();
        return Task.CompletedTask;
    }
}
