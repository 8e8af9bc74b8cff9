/*
 * Loads commit history page by page from the git service on a background thread, maps each commit
 * to a chart node, and keeps the accumulated list with paging, loading and error state for the
 * markup. Initialization subscribes to session, repository and theme events and starts the first
 * load. Change events that arrive during a load set a flag instead of starting a second load, and
 * LoadPageAsync runs that queued reload once it finishes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using BelveFen.Blazor.Charts.Models;
using BelveFen.Blazor.Charts.Themes;
using BelveFen.TelemetryForge.Desktop;
using MudBlazor;
using AldaNo.Core.Services;

namespace AldaNo.UI.Components;

/// <summary>
/// Renders the repository commit history using the BlazorCharts <see cref="BelveFen.Blazor.Charts.Components.CommitGraph"/>
/// renderer. The component only performs I/O — it pages commits out of
/// <see cref="AldaNo.Core.Services.Interfaces.IGitService.GetCommitGraph"/> and hands plain node models to the
/// package, which owns the SVG/ref-badge rendering.
/// </summary>
public partial class CommitGraphView : ComponentBase, IDisposable
{
    /// <summary>
    /// Commits requested per call; after two pages, LoadMoreAsync passes a skip of 600.
    /// </summary>
    private const int PageSize = 300;

    [Inject] private IFeatureTracker FeatureTracker { get; set; } = null!;
    [Inject] private DebugLogService DebugLogService { get; set; } = null!;
    [Inject] private ThemeService ThemeService { get; set; } = null!;
    [Inject] private UIStateService UIState { get; set; } = null!;
    [Inject] private ProjectService ProjectService { get; set; } = null!;
    [Inject] private ModelSessionService SessionService { get; set; } = null!;
    [Inject] private AldaNo.Core.Services.Interfaces.IGitService GitService { get; set; } = null!;

    private List<CommitNode> _nodes = new();
    private string? _repoPath;
    private bool _hasMore;
    private bool _loading;
    private bool _reloadQueued;
    private string? _error;
    private CommitNode? _selected;

    protected override void OnInitialized()
    {
        SessionService.SessionChanged += OnExternalChange;
        GitService.RepositoryChanged += OnExternalChange;
        ThemeService.ThemeChanged += OnThemeChanged;
        _ = ReloadAsync();
        FeatureTracker.TrackFeature("git-diff-view");
    }

    private void OnThemeChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// InvokeAsync puts the _loading check and the reload on the component's dispatcher, whichever
    /// thread raised the event.
    /// </summary>
    private void OnExternalChange() => InvokeAsync(async () =>
    {
        if (_loading)
        {
            // Queued rather than dropped, because LoadPageAsync would reject a reload while
            // _loading is set.
            _reloadQueued = true;
            return;
        }

        await ReloadAsync();
    });

    private async Task ReloadAsync()
    {
        _repoPath = UIState.GetGitRepoPath(ProjectService);
        // State is cleared before the repository check, so switching to a non-repository path
        // shows an empty graph rather than stale commits.
        _nodes = new List<CommitNode>();
        _hasMore = false;
        _error = null;

        if (_repoPath == null || !GitService.IsGitRepo(_repoPath))
        {
            StateHasChanged();
            return;
        }

        await LoadPageAsync(0);
    }

    private Task LoadMoreAsync() => LoadPageAsync(_nodes.Count);

    private async Task LoadPageAsync(int skip)
    {
        if (_loading) return;
        _loading = true;
        StateHasChanged();

        try
        {
            // The path is captured so a page fetched for a path that is no longer current is
            // discarded; finally still clears _loading.
            var path = _repoPath!;
            var page = await Task.Run(() => GitService.GetCommitGraph(path, PageSize, skip));
            if (path != _repoPath) return;

            var nodes = page.Commits.Select(c => new CommitNode
            {
                Id = c.Sha,
                ParentIds = c.ParentShas,
                Message = c.Message,
                Author = c.Author,
                Date = c.When,
                Refs = c.Refs,
                FilesChanged = c.FilesChanged,
                Insertions = c.Insertions,
                Deletions = c.Deletions
            });

            // A skip of 0 replaces the list; any other skip appends the page to the nodes already
            // shown.
            _nodes = skip == 0 ? nodes.ToList() : _nodes.Concat(nodes).ToList();
            _hasMore = page.HasMore;
            _error = null;
        }
        catch (AldaNo.Core.Services.Interfaces.GitOperationException ex)
        {
            // Git operation failures show their own message; other exceptions show generic text,
            // and both are logged in full.
            DebugLogService.LogError("CommitGraphView", "Commit graph load failed", ex.ToString());
            _error = ex.Message;
        }
        catch (Exception ex)
        {
            DebugLogService.LogError("CommitGraphView", "Commit graph load failed", ex.ToString());
            _error = "Could not read the repository history.";
        }
        finally
        {
            _loading = false;
            StateHasChanged();

            // The queued reload runs after _loading is cleared, since otherwise the guard at the
            // top would return at once.
            if (_reloadQueued)
            {
                _reloadQueued = false;
                await ReloadAsync();
            }
        }
    }

    private void OnCommitClick(CommitNode commit) => _selected = commit;

    /// <summary>
    /// A 40-character SHA yields its first seven characters; shorter strings are returned
    /// unchanged.
    /// </summary>
    private static string ShortSha(string sha) => sha.Length > 7 ? sha[..7] : sha;

    /// <summary>
    /// Removes the same three handlers added in OnInitialized, so the services stop calling back
    /// into a disposed component.
    /// </summary>
    public void Dispose()
    {
        SessionService.SessionChanged -= OnExternalChange;
        GitService.RepositoryChanged -= OnExternalChange;
        ThemeService.ThemeChanged -= OnThemeChanged;
    }
}
