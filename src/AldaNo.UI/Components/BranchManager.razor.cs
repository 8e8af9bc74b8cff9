/*
 * Code-behind for a Blazor pane that lists a repository's local and remote branches and lets the
 * user fetch, switch, check out remote branches, delete and create branches through IGitService.
 * LoadBranches fills the two lists. It runs on every parameter set, on Reload, after a successful
 * fetch and after a delete. Switching, remote checkout and creation do not reload the lists
 * themselves; they raise OnBranchChanged for the parent instead. Switching and remote checkout
 * share one guard: if any file is not Unmodified, a dialog asks whether to cancel, stash or
 * discard before the git call. Git failures become error notifications rather than exceptions.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Interfaces;
using AldaNo.UI.Services;

namespace AldaNo.UI.Components;

public partial class BranchManager : ComponentBase
{
    /// <summary>
    /// Choice returned by BranchSwitchDialog through its result data. Cancel also stands for a
    /// dismissed or closed dialog.
    /// </summary>
    private enum BranchSwitchAction
    {
        Cancel,
        Stash,
        Discard
    }

    [Inject] private ProjectService ProjectService { get; set; } = null!;
    [Inject] private ModelSessionService SessionService { get; set; } = null!;
    [Inject] private NotificationService Notifications { get; set; } = null!;
    [Inject] private IDialogService DialogService { get; set; } = null!;
    /// <summary>
    /// Resolves fetch credentials from the remote URL and the active project id, which may be null.
    /// </summary>
    [Inject] private GitCredentialsResolver CredentialsResolver { get; set; } = null!;
    [Inject] private IGitService GitService { get; set; } = null!;

    /// <summary>
    /// When empty, loading and every action return early and do nothing.
    /// </summary>
    [Parameter] public string RepoPath { get; set; } = "";
    /// <summary>
    /// Raised only after a successful switch, remote checkout or create, not after a delete or
    /// fetch.
    /// </summary>
    [Parameter] public EventCallback OnBranchChanged { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }

    private string _searchText = "";
    private string _newBranchName = "";
    private List<GitBranchInfo> _localBranches = [];
    private List<GitBranchInfo> _remoteBranches = [];
    /// <summary>
    /// Toggles the create form. It stays set when creation fails, so the typed name can be
    /// corrected.
    /// </summary>
    private bool _isCreating = false;
    private bool _showRemoteBranches = false;
    /// <summary>
    /// True while FetchAndReload awaits the fetch; its finally block always clears it.
    /// </summary>
    private bool _isFetching = false;

    /// <summary>
    /// Case-insensitive substring match, so "feat" matches "Feature/login". A blank or
    /// whitespace-only search shows every branch.
    /// </summary>
    private IEnumerable<GitBranchInfo> FilteredLocalBranches =>
        string.IsNullOrWhiteSpace(_searchText)
            ? _localBranches
            : _localBranches.Where(b => b.FriendlyName.Contains(_searchText, StringComparison.OrdinalIgnoreCase));

    private IEnumerable<GitBranchInfo> FilteredRemoteBranches =>
        string.IsNullOrWhiteSpace(_searchText)
            ? _remoteBranches
            : _remoteBranches.Where(b => b.FriendlyName.Contains(_searchText, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Runs on every parameter set, so a new RepoPath reloads both lists.
    /// </summary>
    protected override void OnParametersSet() => LoadBranches();

    /// <summary>Reloads both lists after the repository changed, from this pane or elsewhere.</summary>
    internal void Reload()
    {
        LoadBranches();
        StateHasChanged();
    }

    /// <summary>
    /// Does not call StateHasChanged, so callers outside the render lifecycle must, as Reload does.
    /// </summary>
    private void LoadBranches()
    {
        // With no path, the previous lists are left as they were.
        if (string.IsNullOrEmpty(RepoPath)) return;
        try
        {
            _localBranches = [.. GitService.GetLocalBranches(RepoPath)];
            // The inner try lets a remote-listing failure leave the local list intact. A failure
            // listing local branches clears both lists.
            try
            {
                _remoteBranches = [.. GitService.GetRemoteBranches(RepoPath)];
            }
            catch
            {
                // No remote configured or no remote branches — not a failure
                _remoteBranches = [];
            }
        }
        catch (Exception ex)
        {
            Notifications.Add($"Failed to load branches: {ex.Message}", Severity.Error);
            _localBranches = [];
            _remoteBranches = [];
        }
    }

    private async Task FetchAndReload()
    {
        if (string.IsNullOrEmpty(RepoPath)) return;
        // The flag is rendered before the await so the pane can show fetch progress.
        _isFetching = true;
        StateHasChanged();
        try
        {
            // Only the "origin" remote is used. A missing URL becomes an empty string for the
            // credentials resolver.
            var remoteUrl = GitService.GetRemoteUrl(RepoPath, "origin") ?? "";
            var creds = CredentialsResolver.Resolve(remoteUrl, ProjectService.ActiveProject?.Id);
            await GitService.FetchAsync(RepoPath, creds);
            LoadBranches();
            Notifications.Add("Fetch complete", Severity.Success);
        }
        catch (Exception ex)
        {
            Notifications.Add($"Fetch failed: {ex.Message}", Severity.Error);
        }
        finally
        {
            _isFetching = false;
            StateHasChanged();
        }
    }

    private async Task SwitchToBranch(string branchName)
    {
        if (string.IsNullOrEmpty(RepoPath)) return;

        // Check if already on this branch
        var current = _localBranches.FirstOrDefault(b => b.IsCurrentRepositoryHead)?.FriendlyName;
        // Choosing the current branch just closes the pane, without calling git.
        if (current == branchName) { await OnClose.InvokeAsync(); return; }

        // Check for uncommitted changes
        var statuses = GitService.GetStatus(RepoPath).ToList();
        if (statuses.Any(f => f.State != GitFileState.Unmodified))
        {
            // Passes the number of status entries returned, not just the changed ones counted by
            // the check above.
            var action = await ShowBranchSwitchSafetyDialog(branchName, statuses.Count);
            if (action == BranchSwitchAction.Cancel)
                return;

            try
            {
                if (action == BranchSwitchAction.Stash)
                {
                    GitService.StashChanges(RepoPath, $"Auto-stash before switching to {branchName}");
                    Notifications.Add("Changes stashed", Severity.Info);
                }
                else if (action == BranchSwitchAction.Discard)
                {
                    GitService.ResetHard(RepoPath);
                    Notifications.Add("Changes discarded", Severity.Warning);
                }
            }
            catch (Exception ex)
            {
                // The message names stash or discard, whichever the user chose.
                Notifications.Add($"Failed to {(action == BranchSwitchAction.Stash ? "stash" : "discard")} changes: {ex.Message}", Severity.Error);
                // Returning here means the switch is never attempted while the stash or reset has
                // failed.
                return;
            }
        }

        try
        {
            GitService.SwitchBranch(RepoPath, branchName);
            Notifications.Add($"Switched to branch '{branchName}'", Severity.Success);
            // The parent is notified only after SwitchBranch succeeds, so it can refresh dependent
            // state.
            await OnBranchChanged.InvokeAsync();
        }
        catch (Exception ex)
        {
            Notifications.Add($"Failed to switch branch: {ex.Message}", Severity.Error);
        }
    }

    private async Task<BranchSwitchAction> ShowBranchSwitchSafetyDialog(string targetBranch, int changedFileCount)
    {
        var parameters = new DialogParameters
        {
            ["TargetBranch"] = targetBranch,
            ["ChangedFileCount"] = changedFileCount
        };
        var options = new DialogOptions { MaxWidth = MaxWidth.Small, CloseButton = true };
        var dialog = await DialogService.ShowAsync<BranchSwitchDialog>("Uncommitted Changes", parameters, options);
        var result = await dialog.Result;

        // A null result or a canceled dialog, such as one closed with its close button, maps to
        // Cancel.
        if (result is null || result.Canceled)
            return BranchSwitchAction.Cancel;

        // Relies on the dialog returning a BranchSwitchAction as its data, since the cast throws
        // otherwise.
        return (BranchSwitchAction)result.Data!;
    }

    private async Task CheckoutRemoteBranch(string remoteBranchName)
    {
        if (string.IsNullOrEmpty(RepoPath)) return;

        // Derive local name by stripping the remote prefix
        var localName = remoteBranchName;
        // Strips everything up to the first slash, so "origin/feature/x" gives "feature/x". A name
        // with no slash is kept whole.
        var slashIdx = remoteBranchName.IndexOf('/');
        if (slashIdx >= 0)
            localName = remoteBranchName[(slashIdx + 1)..];

        // Guard: don't overwrite existing local branch
        if (_localBranches.Any(b => b.FriendlyName == localName))
        {
            // Checkout stops here so an existing local branch of that name is not touched.
            Notifications.Add($"Local branch '{localName}' already exists. Switch to it instead.", Severity.Warning);
            return;
        }

        // Safety check: dirty working directory
        var statuses = GitService.GetStatus(RepoPath).ToList();
        if (statuses.Any(f => f.State != GitFileState.Unmodified))
        {
            // The dialog shows the derived local name, not the full remote name.
            var action = await ShowBranchSwitchSafetyDialog(localName, statuses.Count);
            if (action == BranchSwitchAction.Cancel)
                return;

            try
            {
                if (action == BranchSwitchAction.Stash)
                {
                    GitService.StashChanges(RepoPath, $"Auto-stash before checking out {localName}");
                    Notifications.Add("Changes stashed", Severity.Info);
                }
                else if (action == BranchSwitchAction.Discard)
                {
                    GitService.ResetHard(RepoPath);
                    Notifications.Add("Changes discarded", Severity.Warning);
                }
            }
            catch (Exception ex)
            {
                Notifications.Add($"Failed to {(action == BranchSwitchAction.Stash ? "stash" : "discard")} changes: {ex.Message}", Severity.Error);
                return;
            }
        }

        try
        {
            // The full remote name is passed on. The derived local name is used only for the guard
            // and the messages.
            GitService.CheckoutRemoteBranch(RepoPath, remoteBranchName);
            Notifications.Add($"Checked out '{localName}' from remote", Severity.Success);
            await OnBranchChanged.InvokeAsync();
        }
        catch (Exception ex)
        {
            Notifications.Add($"Failed to checkout remote branch: {ex.Message}", Severity.Error);
        }
    }

    private async Task DeleteBranch(string branchName)
    {
        if (string.IsNullOrEmpty(RepoPath)) return;

        var confirmed = await DialogService.ShowMessageBoxAsync(
            "Delete Branch",
            $"Are you sure you want to delete branch '{branchName}'?",
            "Delete", null, "Cancel");

        // The message box result is nullable, so a dismissed box counts as not confirmed, just
        // like Cancel.
        if (confirmed != true) return;

        try
        {
            GitService.DeleteBranch(RepoPath, branchName);
            // The lists are reloaded here so the deleted branch disappears, because
            // OnBranchChanged is not raised for deletes.
            LoadBranches();
            Notifications.Add($"Deleted branch '{branchName}'", Severity.Success);
        }
        catch (Exception ex)
        {
            Notifications.Add($"Failed to delete branch: {ex.Message}", Severity.Error);
        }
    }

    private void ShowCreateBranch()
    {
        _isCreating = true;
        _newBranchName = "";
    }

    private void CancelCreate()
    {
        _isCreating = false;
        _newBranchName = "";
    }

    private async Task CreateBranch()
    {
        // A blank or whitespace-only name does nothing and keeps the form open.
        if (string.IsNullOrEmpty(RepoPath) || string.IsNullOrWhiteSpace(_newBranchName)) return;

        try
        {
            // Both calls use the trimmed name, so " dev " creates and switches to "dev".
            GitService.CreateBranch(RepoPath, _newBranchName.Trim());
            // The switch follows creation directly, with no uncommitted-change dialog, unlike
            // SwitchToBranch.
            GitService.SwitchBranch(RepoPath, _newBranchName.Trim());
            Notifications.Add($"Created and switched to branch '{_newBranchName}'", Severity.Success);
            // The form is reset only on success. If CreateBranch throws, nothing is switched; if
            // SwitchBranch throws, the new branch remains.
            _isCreating = false;
            _newBranchName = "";
            await OnBranchChanged.InvokeAsync();
        }
        catch (Exception ex)
        {
            Notifications.Add($"Failed to create branch: {ex.Message}", Severity.Error);
        }
    }
}
