using Microsoft.AspNetCore.Components;
using MudBlazor;
using AldaNo.Core.Models;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.UI.Components.Dialogs;

/// <summary>
/// Pulls a published model's Build grants from its Fabric / Power BI dataset;
/// the user selects which found grants to import, add-only.
/// </summary>
public partial class PullModelSecurityDialog
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
    [Inject] private DebugLogService DebugLogService { get; set; } = null!;
    [Inject] private ModelSessionService SessionService { get; set; } = null!;
    [Inject] private IDeploymentService DeploymentService { get; set; } = null!;
    [Inject] private IEnvironmentService EnvironmentService { get; set; } = null!;

    private List<EnvironmentProfile> _environments = new();
    private Guid _selectedEnvironmentId;
    private EnvironmentProfile? _selectedEnvironment;
    private bool _isFetching;
    private string _status = "";
    private string? _error;
    private bool _hasFetched;
    private List<PulledModelSecurityGrant> _pulled = new();
    private readonly HashSet<string> _selected = new();

    /// <summary>
    /// False when nothing was pulled, so an empty result never shows as all selected.
    /// </summary>
    private bool AllSelected => _pulled.Count > 0 && _selected.Count == _pulled.Count;

    protected override void OnInitialized()
    {
        var model = SessionService.ActiveModel;
        if (model == null) return;
        var envSet = EnvironmentService.GetEnvironments(model);
        _environments = envSet?.Profiles
            .Where(e => e.PublishTarget != null
                        && (e.PublishTarget.ServerUrl?.StartsWith("powerbi://", StringComparison.OrdinalIgnoreCase) ?? false))
            .ToList() ?? new List<EnvironmentProfile>();
        // Prefers the active profile if it passed the filter, else the first one; with none,
        // nothing is selected and FetchAsync returns at once.
        var initial = _environments.FirstOrDefault(e => e.Id == envSet?.ActiveProfileId) ?? _environments.FirstOrDefault();
        if (initial != null) { _selectedEnvironmentId = initial.Id; _selectedEnvironment = initial; }
    }

    private void OnEnvironmentChanged(Guid id)
    {
        _selectedEnvironmentId = id;
        _selectedEnvironment = _environments.FirstOrDefault(e => e.Id == id);
        _error = null;
    }

    /// <summary>
    /// The semantic-model (database) name on the target — the env's captured name when present,
    /// else the active model's name.
    /// </summary>
    private string TargetDatabaseName()
    {
        if (!string.IsNullOrWhiteSpace(_selectedEnvironment?.PublishTarget?.TargetDatabaseName))
            return _selectedEnvironment!.PublishTarget!.TargetDatabaseName!;
        // Falls back to the TOM model name, then the display name, then an empty string.
        return SessionService.ActiveModel?.TomModel?.Model?.Name ?? SessionService.ActiveModel?.DisplayName ?? "";
    }

    private async Task FetchAsync()
    {
        if (_selectedEnvironment?.PublishTarget == null) return;
        _isFetching = true; _error = null; _status = "Connecting...";
        StateHasChanged();
        try
        {
            // Each progress report replaces the status text and asks for a re-render through
            // InvokeAsync.
            var progress = new Progress<string>(s => { _status = s; InvokeAsync(StateHasChanged); });
            var grants = await DeploymentService.GetModelSecurityGrantsAsync(
                _selectedEnvironment.PublishTarget!.ServerUrl!, TargetDatabaseName(), progress);
            _pulled = grants.ToList();
            _selected.Clear();
            // Every fetched grant starts selected; grants sharing a key collapse into one set
            // entry.
            foreach (var g in _pulled) _selected.Add(Key(g));
            _hasFetched = true;
        }
        catch (Exception ex)
        {
            // The full exception text goes to the debug log, while the dialog shows only the
            // message.
            DebugLogService.LogError("PullModelSecurity", "Fetch failed: " + ex.Message, ex.ToString());
            _error = ex.Message;
        }
        finally { _isFetching = false; StateHasChanged(); }
    }

    private void ToggleOne(string key, bool selected)
    {
        if (selected) _selected.Add(key); else _selected.Remove(key);
    }

    private void ToggleSelectAll(bool selectAll)
    {
        _selected.Clear();
        if (selectAll) foreach (var g in _pulled) _selected.Add(Key(g));
    }

    private void Back()
    {
        // Returns to the pre-fetch view but keeps the chosen environment.
        _hasFetched = false;
        _pulled.Clear();
        _selected.Clear();
        _error = null;
    }

    private void Import()
    {
        // Matches by key, so grants that share a key are imported or dropped together.
        var grants = _pulled.Where(g => _selected.Contains(Key(g))).ToList();
        MudDialog.Close(DialogResult.Ok(new PullResult(_selectedEnvironmentId, grants)));
    }

    private void Cancel() => MudDialog.Cancel();

    /// <summary>
    /// The identifier is lower-cased, so for a type T and identifier "AbC" the key is "T|abc", the
    /// same as for "abc".
    /// </summary>
    private static string Key(PulledModelSecurityGrant g) => $"{g.PrincipalType}|{g.Identifier.ToLowerInvariant()}";

    private static string PermissionLabel(ModelSecurityPermission p)
    {
        // Any value with ReShare set reads "Build + Reshare"; all others, including no flags, read
        // "Build".
        return p.HasFlag(ModelSecurityPermission.ReShare) ? "Build + Reshare" : "Build";
    }

    public record PullResult(Guid EnvironmentId, List<PulledModelSecurityGrant> Grants);
}
