using System.Collections.Concurrent;
using Microsoft.AnalysisServices.Tabular;
using AldaNo.Core.Helpers;
using AldaNo.Core.Models;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.Core.Services;

public record MeasureHealthIssue(string TableName, string MeasureName, string Error);

/// <summary>
/// Keeps a cached per-model map of measure evaluation errors. Each measure's DAX is checked
/// with a background <c>EVALUATE ROW(...)</c> query against the copy published to the
/// model's process workspace, and the result lives in this service until the next
/// validation run replaces it.
///
/// A validation run fires in one of two ways:
/// <list type="bullet">
/// <item>A measure expression is saved (<see cref="ModelSessionService.MeasureExpressionSaved"/>)
/// — a burst of saves is debounced into one run for the active model.</item>
/// <item><see cref="DeployAndValidateAsync"/> is called directly.</item>
/// </list>
/// </summary>
public class MeasureHealthService : IDisposable
{
    public event Action<Guid>? RunStarted;
    /// <summary>
    /// Arguments are the model id, the issue count and a message. The message is null only on
    /// success, and the count is 0 whenever a message is given.
    /// </summary>
    public event Action<Guid, int, string?>? RunCompleted;
    public event Action<Guid>? HealthChanged;

    /// <summary>
    /// Number of measures evaluated per <c>ROW(...)</c> query. A chunk that fails is
    /// re-checked one measure at a time.
    /// </summary>
    private const int ChunkSize = 50;

    /// <summary>Window for coalescing a burst of saves into one validation run.</summary>
    private const int DebounceMs = 600;

    private readonly object _lock = new();
    private readonly Dictionary<Guid, Dictionary<string, MeasureHealthIssue>> _issuesByModel = new();
    private readonly Dictionary<Guid, CancellationTokenSource> _pendingRuns = new();
    private readonly Dictionary<Guid, SemaphoreSlim> _runGates = new();

    private readonly IProcessingService _processingService;
    private readonly ModelSessionService _sessionService;
    private readonly DebugLogService _debugLog;

    public MeasureHealthService(IProcessingService processingService, ModelSessionService sessionService, DebugLogService debugLog)
    {
        _processingService = processingService;
        _sessionService = sessionService;
        _debugLog = debugLog;
        _sessionService.MeasureExpressionSaved += OnMeasureExpressionSaved;
        _sessionService.SessionChanged += OnSessionChanged;
    }

    /// <summary>
    /// Null when the model, or this measure, has no cached error.
    /// </summary>
    public string? GetError(Guid modelId, string measureName)
    {
        lock (_lock)
            return _issuesByModel.TryGetValue(modelId, out var issues) && issues.TryGetValue(measureName, out var issue)
                ? issue.Error
                : null;
    }

    /// <summary>
    /// Returns a sorted copy taken under the lock; an unknown model gives an empty list.
    /// </summary>
    public IReadOnlyList<MeasureHealthIssue> GetIssues(Guid modelId)
    {
        lock (_lock)
            return _issuesByModel.TryGetValue(modelId, out var issues)
                ? issues.Values.OrderBy(i => i.TableName).ThenBy(i => i.MeasureName).ToList()
                : new List<MeasureHealthIssue>();
    }

    /// <summary>
    /// Writes a single measure's already-known validation outcome straight into the cached
    /// issue map, without deploying or re-evaluating anything. Passing <c>null</c> clears
    /// whatever this cache previously recorded for the measure; no other measure's entry is
    /// touched. Raises <see cref="HealthChanged"/> only when this actually changes something.
    /// </summary>
    public void ReportEvaluationResult(Guid modelId, string tableName, string measureName, string? error)
    {
        bool changed;
        lock (_lock)
        {
            var issues = GetOrAddIssues(modelId);
            if (error == null)
            {
                // Remove returns false when nothing was cached, so clearing an absent entry raises
                // no event.
                changed = issues.Remove(measureName);
            }
            else
            {
                // A new entry or different error text counts as a change. The same error under a
                // different table name is stored but raises no event.
                changed = !issues.TryGetValue(measureName, out var existing) || existing.Error != error;
                issues[measureName] = new MeasureHealthIssue(tableName, measureName, error);
            }
        }
        // Raised after the lock is released, so handlers never run while it is held.
        if (changed) HealthChanged?.Invoke(modelId);
    }

    /// <summary>
    /// Re-raises <see cref="HealthChanged"/> for the model so listeners refresh; the cached
    /// issues stay as they are until the next validation run.
    /// </summary>
    public void NotifyMeasureMetadataChanged(Guid modelId)
    {
        HealthChanged?.Invoke(modelId);
    }

    /// <summary>
    /// Drops cached issues for models that are no longer open (see
    /// <see cref="ModelSessionService.OpenModels"/>) and for measures that no longer exist
    /// in an open model. Notifies for any model whose cached state actually changed.
    /// </summary>
    public void ReconcileWithSession()
    {
        var changedModels = new List<Guid>();
        lock (_lock)
        {
            var openModels = _sessionService.OpenModels.ToDictionary(m => m.Id);
            // Materialised first because removing from a dictionary while enumerating its keys
            // throws.
            foreach (var id in _issuesByModel.Keys.Where(id => !openModels.ContainsKey(id)).ToList())
                _issuesByModel.Remove(id);
            foreach (var (id, issues) in _issuesByModel)
            {
                if (issues.Count == 0) continue;
                // The indexer can't miss here, because the loop above removed every model that is
                // not open.
                var model = openModels[id].TomModel?.Model;
                if (model == null) continue;
                HashSet<string> liveNames;
                try { liveNames = model.Tables.SelectMany(t => t.Measures.Select(m => m.Name)).ToHashSet(); }
                catch { continue; } // model mid-edit; next reconcile pass handles it
                var stale = issues.Keys.Where(name => !liveNames.Contains(name)).ToList();
                if (stale.Count == 0) continue;
                foreach (var name in stale) issues.Remove(name);
                changedModels.Add(id);
            }
        }
        foreach (var id in changedModels) HealthChanged?.Invoke(id);
    }

    private void OnSessionChanged() => ReconcileWithSession();

    /// <summary>
    /// Debounces saves into one validation run for the active model; a newer save cancels
    /// the pending run.
    /// </summary>
    private void OnMeasureExpressionSaved(string tableName, string measureName)
    {
        // The model is taken at save time, so the run validates the model that was active then,
        // even if another becomes active during the delay.
        var model = _sessionService.ActiveModel;
        if (model == null) return;

        CancellationToken token;
        lock (_lock)
        {
            // Cancelling the earlier run ends it during its delay, or at its next cancellation
            // check if it is already validating.
            if (_pendingRuns.TryGetValue(model.Id, out var existing))
                existing.Cancel();
            var cts = new CancellationTokenSource();
            _pendingRuns[model.Id] = cts;
            token = cts.Token;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                // A cancelled delay throws OperationCanceledException, which is caught below, so a
                // superseded save never starts a run.
                await Task.Delay(DebounceMs, token);
                // Auto-validation never publishes a model for the first time; it only refreshes
                // one that already has a deployed name.
                await DeployAndValidateAsync(model, tableName, requireExistingDeployment: true, token);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { _debugLog.LogError("MeasureHealth", $"Validation run failed: {ex.Message}", ex.ToString()); }
        });
    }

    /// <summary>
    /// Makes sure the model is published to its process workspace, recalculates the changed
    /// table when one is given, then evaluates every measure with per-chunk multi-measure
    /// <c>ROW(...)</c> queries (one EVALUATE round-trip per <see cref="ChunkSize"/> measures)
    /// and replaces the cached issues. The outcome is reported through
    /// <see cref="RunStarted"/> and <see cref="RunCompleted"/>.
    /// </summary>
    public async Task DeployAndValidateAsync(OpenModelState model, string? changedTableName = null,
        bool requireExistingDeployment = false, CancellationToken ct = default)
    {
        // Returns without raising RunStarted or RunCompleted when there is no workspace or no
        // loaded model.
        if (model.ProcessWorkspace is not { } workspace || model.TomModel?.Model == null)
            return;

        // Checked before taking the gate, so a skipped run neither waits behind another run nor
        // blocks one.
        if (requireExistingDeployment && string.IsNullOrEmpty(model.DeployedModelName))
        {
            _debugLog.Log("MeasureHealth", "Skipping auto-validation: the model has not been published to the process workspace yet.",
                null, LogLevel.Debug);
            return;
        }

        var gate = GetRunGate(model.Id);
        // Waits without the token so that every run past the checks above raises RunStarted and a
        // matching RunCompleted. Cancellation is observed just below, inside the try, where the
        // finally always releases the gate.
        await gate.WaitAsync(CancellationToken.None);
        // Raised only once the gate is held, so a queued run announces itself after the previous
        // run for this model has finished.
        RunStarted?.Invoke(model.Id);
        try
        {
            ct.ThrowIfCancellationRequested();

            string? deployError = null;
            // The progress callback keeps the last non-empty error message reported while
            // deploying, for the failure message below.
            var deployOk = await _processingService.EnsureDeployedAsync(model, workspace, new Progress<ProcessingProgress>(p =>
            {
                if (!string.IsNullOrEmpty(p.ErrorMessage)) deployError = p.ErrorMessage;
            }), ct);
            // A failed publish leaves the cached issues as they were.
            if (!deployOk)
            {
                _debugLog.Log("MeasureHealth", $"Validation skipped — deploy failed: {deployError ?? "unknown"}", null, LogLevel.Debug);
                RunCompleted?.Invoke(model.Id, 0, $"Validation skipped — publish failed: {deployError ?? "see debug log"}");
                return;
            }

            // Read again after publishing rather than relying on the check above, which only runs
            // for automatic runs.
            var deployedName = model.DeployedModelName;
            if (string.IsNullOrEmpty(deployedName))
            {
                RunCompleted?.Invoke(model.Id, 0, "The model has not been deployed to the process workspace yet.");
                return;
            }

            // Recalculate the changed table on the deployed database before its
            // measures are evaluated.
            if (!string.IsNullOrEmpty(changedTableName))
                await _processingService.ProcessTablesAsync(deployedName, new[] { changedTableName },
                    workspace, ProcessingMode.Calculate, null, ct);

            var issueCount = await ValidateAllMeasuresAsync(model, deployedName, workspace, ct);
            RunCompleted?.Invoke(model.Id, issueCount, null);
        }
        catch (OperationCanceledException)
        {
            RunCompleted?.Invoke(model.Id, 0, "Validation was superseded by a newer change.");
            // Rethrown so the debounced caller's empty cancellation handler ends that task
            // quietly, while a direct caller still sees the cancellation.
            throw;
        }
        catch (Exception ex)
        {
            _debugLog.LogError("MeasureHealth", $"Deploy-and-validate failed: {ex.Message}", ex.ToString());
            // When the workspace may need Kerberos, the platform's explanation leads and the
            // engine message follows in brackets.
            var msg = XmlaPlatform.MayNeedKerberos(model.ProcessWorkspace)
                ? $"{XmlaPlatform.KerberosFailureMessage(model.ProcessWorkspace!)} ({ex.Message})"
                : ex.Message;
            RunCompleted?.Invoke(model.Id, 0, msg);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Evaluates every measure against the just-deployed copy using a per-chunk multi-measure
    /// <c>ROW(...)</c> query (one EVALUATE round-trip per <see cref="ChunkSize"/> measures
    /// instead of one per measure). A chunk that fails as a whole is only then re-checked one
    /// measure at a time to attribute the error; if every measure fails with the *same*
    /// error, the model as a whole isn't queryable, so no individual measures are flagged
    /// and the caller is told to surface that instead.
    /// </summary>
    private async Task<int> ValidateAllMeasuresAsync(OpenModelState model, string deployedName,
        ProcessWorkspaceConfig workspace, CancellationToken ct)
    {
        List<(string TableName, string MeasureName)> measures;
        try
        {
            // Snapshot the measure list first. A concurrent edit can throw
            // mid-enumeration — this pass is then deferred rather than failed.
            measures = model.TomModel!.Model.Tables
                .SelectMany(t => t.Measures.Select(m => (t.Name, m.Name))).ToList();
        }
        catch (Exception ex)
        {
            _debugLog.LogWarning("MeasureHealth", $"Model changed while snapshotting measures — validation deferred: {ex.Message}");
            // The cached map is left untouched and its count is reported as this run's result.
            return GetIssues(model.Id).Count; // keep whatever was already cached until a pass that sticks
        }

        // Keyed by measure name alone, matching the lookup in GetError.
        var newIssues = new Dictionary<string, MeasureHealthIssue>(); // keyed by measure name
        // 120 measures run as chunks of 50, 50 and 20: three queries when all succeed, plus one
        // query per measure in each failing chunk.
        foreach (var chunk in measures.Chunk(ChunkSize))
        {
            ct.ThrowIfCancellationRequested();
            // Measures Sales and Margin % give EVALUATE ROW("Sales", [Sales], "Margin %", [Margin
            // %]), one column per measure in a single round-trip.
            var query = "EVALUATE ROW(" + string.Join(", ", chunk.Select(m =>
                $"\"{EscapeAlias(m.MeasureName)}\", [{EscapeRef(m.MeasureName)}]")) + ")";
            var chunkResult = await _processingService.ExecuteDaxAsync(deployedName, query, workspace, model.ImpersonatedUpn, ct);
            // Only failures are recorded; measures in a successful chunk get no entry.
            if (chunkResult.IsSuccess) continue;

            // A failing chunk is re-checked per measure so the error is attributed
            // to the measures that actually fail.
            foreach (var (table, measure) in chunk)
            {
                ct.ThrowIfCancellationRequested();
                var result = await _processingService.ExecuteDaxAsync(
                    deployedName, $"EVALUATE ROW(\"Value\", [{EscapeRef(measure)}])", workspace, model.ImpersonatedUpn, ct);
                if (!result.IsSuccess)
                    newIssues[measure] = new MeasureHealthIssue(table, measure,
                        result.ErrorMessage ?? "Evaluation failed with an unknown error.");
            }
        }

        // With more than one measure in the model, identical errors on *every* measure
        // means the deployed model itself isn't queryable at all (a Direct Lake model must
        // be processed once before live queries work) — don't flag each measure the same
        // way; let the caller surface the single underlying problem instead.
        if (measures.Count > 1 && newIssues.Count == measures.Count && newIssues.Values.Select(i => i.Error).Distinct().Count() == 1)
        {
            var commonError = newIssues.Values.First().Error;
            _debugLog.LogWarning("MeasureHealth", $"All {measures.Count} measures failed with the same error — treating as a model-level problem, not flagging individual measures.", commonError);
            bool hadAny;
            lock (_lock)
            {
                hadAny = GetOrAddIssues(model.Id).Count > 0;
                // The cache is emptied rather than kept, so no stale per-measure errors stay
                // visible. The exception thrown next reaches the general handler in
                // DeployAndValidateAsync, which reports it through RunCompleted with a count of 0.
                _issuesByModel[model.Id] = new Dictionary<string, MeasureHealthIssue>();
            }
            if (hadAny) HealthChanged?.Invoke(model.Id);
            throw new InvalidOperationException(
                "Every measure failed with the same error — the deployed model itself is likely not queryable " +
                $"(a Direct Lake model must be processed once before measures can be validated). Engine error: {commonError}");
        }

        bool changed;
        lock (_lock)
        {
            var existing = GetOrAddIssues(model.Id);
            // With equal counts, finding every new key in the old map means the key sets match.
            // This catches added errors, vanished errors and changed error text.
            changed = existing.Count != newIssues.Count ||
                      newIssues.Any(kv => !existing.TryGetValue(kv.Key, out var old) || old.Error != kv.Value.Error);
            // Replaced whole, so a measure that now evaluates drops out of the cache.
            _issuesByModel[model.Id] = newIssues;
        }
        if (changed) HealthChanged?.Invoke(model.Id);
        _debugLog.Log("MeasureHealth", $"Validated {measures.Count} measure(s): {newIssues.Count} error(s)", null, LogLevel.Debug);
        return newIssues.Count;
    }

    /// <summary>
    /// One gate per model: runs for the same model are serialised, while runs for different models
    /// proceed together. Gates are kept for the life of the service.
    /// </summary>
    private SemaphoreSlim GetRunGate(Guid modelId)
    {
        lock (_lock)
        {
            if (!_runGates.TryGetValue(modelId, out var gate))
                _runGates[modelId] = gate = new SemaphoreSlim(1, 1);
            return gate;
        }
    }

    /// <summary>
    /// Callers must hold _lock. An empty map is created for an unknown model.
    /// </summary>
    private Dictionary<string, MeasureHealthIssue> GetOrAddIssues(Guid modelId)
    {
        if (!_issuesByModel.TryGetValue(modelId, out var issues))
            _issuesByModel[modelId] = issues = new Dictionary<string, MeasureHealthIssue>();
        return issues;
    }

    /// <summary>
    /// A DAX string literal escapes a double quote by doubling it, so Net "Adj" becomes Net
    /// ""Adj"".
    /// </summary>
    public static string EscapeAlias(string name) => name.Replace("\"", "\"\"");
    /// <summary>
    /// A bracketed DAX name escapes a closing bracket by doubling it, so A]B becomes [A]]B].
    /// </summary>
    public static string EscapeRef(string name) => name.Replace("]", "]]");

    public void Dispose()
    {
        _sessionService.MeasureExpressionSaved -= OnMeasureExpressionSaved;
        _sessionService.SessionChanged -= OnSessionChanged;
        lock (_lock)
        {
            // Cancels debounced runs still waiting; a run already validating stops at its next
            // cancellation check.
            foreach (var cts in _pendingRuns.Values) cts.Cancel();
            _pendingRuns.Clear();
        }
    }
}
