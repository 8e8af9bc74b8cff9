/*
 * Computes a health report for the active model, taken either from the working copy or from the
 * copy deployed to a named environment. It then scores that report with best-practice rules, can
 * add AI checks, and merges AI findings cached from earlier scans. The shared fields _isComputing,
 * _cts, _stats, _report and _error connect the flow, and rendering reads them through
 * StateHasChanged. Each run replaces the cancellation token source, and Dispose cancels it when
 * the page goes away.
 */
using System.Text.Json;
using System.Threading;
using BelveFen.TelemetryForge.Desktop;
using M = Microsoft.AnalysisServices.Tabular;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Microsoft.JSInterop;
using AldaNo.Core.Connectors;
using AldaNo.Core.Helpers;
using AldaNo.Core.Models;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Interfaces;
using AldaNo.UI.Services;

namespace AldaNo.UI.Components;

public partial class ModelHealthDashboard : ComponentBase, IDisposable
{
    [Inject] private DebugLogService DebugLogService { get; set; } = default!;
    [Inject] private IJSRuntime JSRuntime { get; set; } = default!;
    [Inject] private IFeatureTracker FeatureTracker { get; set; } = default!;
    [Inject] private ModelHealthAiCacheService AiCache { get; set; } = default!;
    [Inject] private ModelHealthXlsxService HealthXlsx { get; set; } = default!;
    [Inject] private IDialogService DialogService { get; set; } = default!;
    [Inject] private NotificationService Notifications { get; set; } = default!;
    [Inject] private UIStateService UIState { get; set; } = default!;
    [Inject] private OntologySessionService OntologySession { get; set; } = default!;
    [Inject] private ProjectService ProjectService { get; set; } = default!;
    [Inject] private IModelService ModelService { get; set; } = default!;
    [Inject] private ISettingsService SettingsService { get; set; } = default!;
    [Inject] private ConnectorRegistry ConnectorRegistry { get; set; } = default!;
    [Inject] private IEnvironmentService EnvironmentService { get; set; } = default!;
    [Inject] private IProcessingService ProcessingService { get; set; } = default!;
    [Inject] private BestPracticeAnalyzerService BpaService { get; set; } = default!;
    [Inject] private ModelHealthService HealthService { get; set; } = default!;
    [Inject] private ModelSessionService SessionService { get; set; } = default!;

    // ── Target ("Recent activity" source) ────────────────────────────────────
    private string _source = "Working Model";
    private List<string> _environmentNames = [];

    // ── Volume & Structure toggles ────────────────────────────────────────────
    private bool _showHiddenTables = true;

    /// <summary>
    /// Computes model health for the selected source.
    /// </summary>
    /// <param name="runAi">
    ///   Whether to include AI smell detection.
    /// </param>
    private async Task RunAnalysisAsync(bool runAi, bool manual)
    {
        var state = SessionService.ActiveModel;
        // A call made while a run is in progress, or while no model is loaded, returns at once; it
        // is neither queued nor retried.
        if (state?.TomModel?.Model == null || _isComputing) return;

        if (runAi) FeatureTracker.TrackFeature("health-run-ai-analysis");
        else if (manual) FeatureTracker.TrackFeature(_source == WorkingModelSource ? "health-run-analysis" : "health-run-analysis-environment");

        // The old source is cancelled before a new one is made, and the new token is passed to
        // every awaited call below.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;

        _isComputing = true;
        // The model id is recorded before any await, so the finally block can tell whether the
        // active model changed during the run.
        _stateModelId = state.Id;
        _error = null;
        // Renders the busy state and clears any old error before the first await.
        StateHasChanged();

        try
        {
            var workspacePath = ProjectService.ActiveProject?.FolderPath;
            M.Model model;
            if (_source == WorkingModelSource)
            {
                _stats = await HealthService.ComputeWorkingModelAsync(state, workspacePath, ct);
                model = state.TomModel.Model;
            }
            else
            {
                IReadOnlyDictionary<string, long?> rowCounts;
                var profileSet = EnvironmentService.GetEnvironments(state);
                var profile = profileSet?.Profiles.FirstOrDefault(p => p.Name == _source);
                // An environment with no publish target or a blank database name ends the run with
                // a message; the finally block still resets _isComputing.
                if (profile?.PublishTarget is null || string.IsNullOrWhiteSpace(profile.PublishTarget.TargetDatabaseName))
                {
                    _error = $"'{_source}' has no publish target configured.";
                    return;
                }

                var targetDb = profile.PublishTarget.TargetDatabaseName;
                var config = profile.PublishTarget.ToProcessWorkspaceConfig();
                // Query authentication is put on the config before it is used for both remote
                // calls below.
                DaxQueryTargetService.ApplyQueryAuth(config);

                Microsoft.AnalysisServices.Tabular.Database? remote =
                    await ProcessingService.GetRemoteModelStructureAsync(targetDb, config, ct);
                if (remote?.Model == null)
                {
                    _error = $"Model '{targetDb}' was not found on {_source} — it may not be published there yet.";
                    return;
                }

                // These names drive the row-count query and also the fallback map, so both hold
                // the same keys.
                var tableNames = remote.Model.Tables.Cast<M.Table>().Select(t => t.Name).ToList();
                try
                {
                    rowCounts = await ProcessingService.GetTableRowCountsAsync(targetDb, tableNames, config, ct);
                }
                catch (Exception ex)
                {
                    // Non-fatal: structural analysis still works without row counts.
                    DebugLogService.LogWarning("ModelHealth", $"Row counts unavailable for {_source}: {ex.Message}");
                    // Every table maps to null, so the lookup handed to ComputeFor reports the
                    // count as unknown instead of failing.
                    rowCounts = tableNames.ToDictionary(t => t, _ => (long?)null);
                }

                // Drift of this environment's deployed model vs the Working Model.
                var drift = ModelSchemaComparer.Compare(state.TomModel.Model, remote.Model);

                // The lookup returns null for a table name that has no entry, which matches the
                // fallback map.
                _stats = HealthService.ComputeFor(
                    remote.Model,
                    state.DisplayName,
                    _source,
                    t => rowCounts.TryGetValue(t, out var c) ? c : null,
                    HealthService.LoadProjectOntologies(workspacePath),
                    drift);
                model = remote.Model;
            }

            // Validate the source model against governance ontologies.
            _sourceValidation = await RunSourceSchemaValidationAsync(state, ct);

            // The options come from _settings, so disabled rules and skipped severities apply to
            // this run.
            var options = new BpaOptions(
                IncludeAiChecks: runAi,
                SkipInfo: _settings.SkipInfo,
                SkipSuggestions: _settings.SkipSuggestions,
                DisabledRuleIds: _settings.DisabledRuleIds);

            _report = BpaService.Analyze(
                _stats, model,
                options, _settings.Weights, _settings.GrainMismatchThresholdPercent, _settings.QualityWeights, SourceSchemaHealthOrNull());
            // This runs after Analyze so that the source-schema findings are added to the report
            // that was just built.
            AppendSourceSchemaFindings();

            if (runAi && BpaService.IsAiAvailable)
            {
                // AI checks run only when both the caller asked for them and the service reports
                // AI is available.
                var aiOutcome = await BpaService.RunAiChecksAsync(_stats, model, progress: null!, ct: ct);
                if (!aiOutcome.Success)
                {
                    Notifications.Add($"AI checks failed: {aiOutcome.ErrorMessage}", Severity.Error);
                }
                else
                {
                    // Only a successful scan is cached, keyed by model and source, so a failed
                    // scan leaves the earlier cached findings in place.
                    AiCache.SaveScan(workspacePath, ModelCacheKey(state, workspacePath), _source, aiOutcome.Findings);
                    // For example, one finding gives "AI checks added 1 finding." with Success,
                    // while zero findings gives the "no additional issues" text with Info.
                    Notifications.Add(
                        aiOutcome.Findings.Count > 0
                            ? $"AI checks added {aiOutcome.Findings.Count} finding{(aiOutcome.Findings.Count == 1 ? "" : "s")}."
                            : "AI checks ran — no additional issues found.",
                        aiOutcome.Findings.Count == 0 ? Severity.Info : Severity.Success);
                }
            }

            // The merge runs on every successful run, including those without AI, so findings from
            // earlier cached scans still appear.
            MergeCachedAiFindings(state, workspacePath);
        }
        catch (OperationCanceledException) { /* superseded or user left the page */ }
        catch (Exception ex)
        {
            DebugLogService.LogError("ModelHealth", $"Health computation failed: {ex.Message}", ex.ToString());
            // The exception message is shown to the user, and the full trace goes to the debug
            // log.
            _error = ex.Message;
        }
        finally
        {
            // The flag is reset before the recompute check, so the recompute call is not blocked
            // by the guard at the top.
            _isComputing = false;
            StateHasChanged();
            // If the model changed while computing, recompute for the current one.
            if (!StateMatchesActive && _settings.AutoComputeOnOpen && _source == WorkingModelSource
                && SessionService.ActiveModel?.TomModel?.Model != null)
                _ = ComputeAsync(false, false);
        }
    }

    /// <summary>
    /// A null tier, or a value not listed here, falls through to "Not Ready".
    /// </summary>
    private static string TierLabel(AiReadinessTier? tier) => tier switch
    {
        AiReadinessTier.AiReady      => "AI Ready",
        AiReadinessTier.MostlyReady  => "Mostly Ready",
        AiReadinessTier.NeedsWork    => "Needs Work",
        _                            => "Not Ready"
    };

    /// <summary>
    /// MostlyReady and NeedsWork share the Warning color and are told apart only by the label from
    /// TierLabel.
    /// </summary>
    private static Color TierColor(AiReadinessTier? tier) => tier switch
    {
        AiReadinessTier.AiReady      => Color.Success,
        AiReadinessTier.MostlyReady  => Color.Warning,
        AiReadinessTier.NeedsWork    => Color.Warning,
        _                            => Color.Error
    };

    // Inline 24x24 viewBox outlines for the severity badges.
    private static string SeverityIcon(BpaSeverity s) => s switch
    {
        BpaSeverity.Error      => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm1 15h-2v-2h2v2zm0-4h-2V7h2v6z\"/>",
        BpaSeverity.Warning    => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M1 21h22L12 2 1 21zm12-3h-2v-2h2v2zm0-4h-2v-4h2v4z\"/>",
        BpaSeverity.Suggestion => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M9 21c0 .55.45 1 1 1h4c.55 0 1-.45 1-1v-1H9v1zm3-19C8.14 2 5 5.14 5 9c0 2.38 1.19 4.47 3 5.74V17c0 .55.45 1 1 1h6c.55 0 1-.45 1-1v-2.26c1.81-1.27 3-3.36 3-5.74 0-3.86-3.14-7-7-7zm2.85 11.1l-.85.6V16h-4v-2.3l-.85-.6C7.8 12.16 7 10.63 7 9c0-2.76 2.24-5 5-5s5 2.24 5 5c0 1.63-.8 3.16-2.15 4.1z\"/>",
        _                      => "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M11 7h2v2h-2zm0 4h2v6h-2zm1-9C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm0 18c-4.41 0-8-3.59-8-8s3.59-8 8-8 8 3.59 8 8-3.59 8-8 8z\"/>"
    };

    /// <summary>
    /// A severity not listed here gets the Default color, which matches the fallback case of
    /// SeverityIcon.
    /// </summary>
    private static Color SeverityColor(BpaSeverity s) => s switch
    {
        BpaSeverity.Error      => Color.Error,
        BpaSeverity.Warning    => Color.Warning,
        BpaSeverity.Suggestion => Color.Info,
        _                      => Color.Default
    };

    /// <summary>
    /// Quotes a field only when it contains a comma, a double quote or a newline. For example, a"b
    /// becomes "a""b", a,b becomes "a,b", and null becomes an empty field.
    /// </summary>
    private static string Csv(string? s) =>
        s == null
            ? ""
            : (s.Contains(',') || s.Contains('"') || s.Contains('\n'))
                ? "\"" + s.Replace("\"", "\"\"") + "\""
                : s;

    /// <summary>
    /// Unsubscribes from session changes first, so a late event cannot start work on a component
    /// that is being disposed.
    /// </summary>
    public void Dispose()
    {
        SessionService.SessionChanged -= OnSessionChanged;
        _debounce?.Dispose();
        // Cancelling ends any awaited call that is still running; the OperationCanceledException
        // handler then swallows it without setting _error.
        _cts?.Cancel();
    }

    // ── Findings table controls ────────────────────────────────────────────────
    private readonly HashSet<string> _expandedFindingGroups = new();
    /// <summary>
    /// RunAnalysisAsync reads skip flags, disabled rules, weights and the grain threshold from
    /// here, so changes take effect on the next run.
    /// </summary>
    private ModelHealthSettings _settings = new();
    /// <summary>
    /// "All" means no severity filter; the category filter uses the same value.
    /// </summary>
    private string _findingSeverity = "All";
    private string _findingCategory = "All";
    /// <summary>
    /// An empty search string means no text filter.
    /// </summary>
    private string _findingSearch = "";

    /// <summary>
    /// Filter text per finding group and per table column, keyed by group or column; cleared on each
    /// compute together with the group expansion.
    /// </summary>
    private Dictionary<string, string> _findingFilters = new();
    /// <summary>
    /// Keyed by table column, alongside the per-group finding filters above.
    /// </summary>
    private Dictionary<string, string> _tableFilters = new();
}
