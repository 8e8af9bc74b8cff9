using Microsoft.AnalysisServices.Tabular;
using AldaNo.Core.Helpers;
using AldaNo.Core.Models;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.UI.Services;

/// <summary>
/// Workspace-scoped state for the DAX Query tab: the model whose query surface is on screen, its
/// deployment targets, the current selection and a human-readable identity. Held per workspace
/// (keyed by model path) so switching model tabs swaps the whole query editor.
/// </summary>
public class DaxQuerySessionState
{
    private readonly DaxQueryTargetService _targets;
    private readonly ModelSessionService _session;
    private readonly WorkingModelAutoDeployService _autoDeploy;
    private readonly IProcessingService _processing;
    private readonly IModelService _models;

    // Cancels the in-flight reachability check when the selection changes or the model is cleared.
    private CancellationTokenSource? _probeCts;

    public DaxQuerySessionState(DaxQueryTargetService targets, ModelSessionService session,
        WorkingModelAutoDeployService autoDeploy, IProcessingService processing, IModelService models)
    {
        _targets = targets;
        _session = session;
        _autoDeploy = autoDeploy;
        _processing = processing;
        _models = models;
    }

    /// <summary>The active model key — the saved file path, or the open-model id for an unsaved model.</summary>
    public string? SelectedModelPath { get; private set; }

    /// <summary>Reachability of the selected target, for the toolbar status dot.</summary>
    public TargetProbeState ProbeState { get; private set; }
    /// <summary>Summary of a failed probe, for the status tooltip.</summary>
    public string? ProbeError { get; private set; }
    /// <summary>How long the last successful probe round trip took.</summary>
    public long ProbeDurationMs { get; private set; }

    /// <summary>Display name of the loaded model (tab caption copy).</summary>
    public string? SelectedModelName { get; private set; }

    /// <summary>True when the selected model is a TMDL file rather than a JSON TOM file.</summary>
    public bool SelectedModelIsTmdl { get; private set; }

    public Model? SelectedModel { get; private set; }
    public DaxQueryTarget? SelectedTarget { get; private set; }

    /// <summary>
    /// Optional UPN for EffectiveUserName impersonation on the next query execution. Ephemeral,
    /// and cleared together with the model.
    /// </summary>
    public string? ImpersonatedUpn { get; private set; }

    public IReadOnlyList<DaxQueryTarget> Targets { get; private set; } = Array.Empty<DaxQueryTarget>();
    public bool IsLoading { get; private set; }

    /// <summary>Raised whenever any part of the state changes; the host re-renders on it.</summary>
    public event Action? Changed;

    /// <summary>
    /// Raised when another tab asks for a fresh authoring surface pre-filled with DAX. The hosting
    /// tab's component listens for this, opens a new query, and executes it — making a "open in new
    /// query" request behave exactly like typing it in fresh and running it.
    /// </summary>
    public event Action<NewQueryRequest>? NewQueryRequested;

    /// <summary>Ask the hosting tab to open a new query named <paramref name="tabName"/> and run <paramref name="dax"/> in it.</summary>
    public void RequestNewQuery(string tabName, string dax)
        => NewQueryRequested?.Invoke(new NewQueryRequest(tabName, dax));

    /// <summary>
    /// These are the same conditions the probe requires, so a target that can execute always passes
    /// that part of the probe check.
    /// </summary>
    public bool CanExecute => SelectedTarget is { IsQueryable: true, Config: not null } && !string.IsNullOrEmpty(SelectedTarget.DeployedModelName);

    /// <summary>A model was opened or switched to: discover its targets and pick the best default.</summary>
    /// <param name="preferTargetLabel">
    /// A target label to select once its targets resolve, taking precedence over the automatic choice.
    /// The DAX Query tab uses it to restore the target a model was last worked against. Left empty
    /// (or naming a target this model no longer has) selection falls back to the prioritised default.
    /// </param>
    /// <param name="preferTargetKind">
    /// When <paramref name="preferTargetLabel"/> is blank — e.g. the model is shared or imported and has no
    /// remembered workspace target — select the first target of this kind instead (Desktop over Server), so
    /// the workspace opens where there's actually something to query. A stale label still wins.
    /// </param>
    public async Task SelectModelAsync(string openPath, string displayName, bool isTmdl, string? preferTargetLabel = null, DaxTargetKind? preferTargetKind = null)
    {
        // The identity and IsLoading are published before the awaited load, so the host shows the
        // new model as loading at once.
        SelectedModelPath = openPath;
        SelectedModelName = displayName;
        SelectedModelIsTmdl = isTmdl;
        IsLoading = true;
        Changed?.Invoke();

        // A model open this session is reused as it stands. Only otherwise is the file read from
        // disk, and a failed read gives null, which leaves Targets empty.
        var openModel = FindOpenModel(openPath);
        var tomModel = openModel?.TomModel
            ?? await Task.Run(() => TryDeserialize(openPath, isTmdl)); // disk/JSON work off the UI thread

        SelectedModel = tomModel?.Model;
        // A model is deployed under the display name its open gives it, so the working target is
        // named from that name too, whether or not the model is open.
        Targets = tomModel is not null
            ? _targets.GetTargets(tomModel, openModel?.DisplayName ?? _models.ResolveDisplayName(tomModel, openPath, isTmdl))
            : Array.Empty<DaxQueryTarget>();
        // A remembered label wins over the kind. A label this model no longer has falls back to
        // the prioritised default.
        SelectedTarget = DaxQueryTargetService.PickPreferred(Targets, preferTargetLabel, preferTargetKind);

        IsLoading = false;
        Changed?.Invoke();
        // The probe is not awaited. It starts after loading is announced as finished and repaints
        // the chip through its own Changed calls.
        _ = ProbeSelectedTargetAsync();

        // Auto-deploy when the model is open this session. Fire-and-forget.
        if (openModel is not null)
        {
            // Only models open this session are auto-deployed; a model read only from disk never
            // is.
            _ = _autoDeploy.TryAutoDeployAsync(openModel);
        }
    }

    /// <summary>User picked a target chip — re-derive the endpoint label.</summary>
    public void SelectTarget(DaxQueryTarget target)
    {
        SelectedTarget = target;
        Changed?.Invoke();
        _ = ProbeSelectedTargetAsync();
    }

    /// <summary>
    /// Check that the selected target still answers. Only local Desktop targets are probed;
    /// every other target stays Unknown. Cancelled the moment the selection moves on, so a slow link
    /// can't paint a stale result onto the new target's chip.
    /// </summary>
    private async Task ProbeSelectedTargetAsync()
    {
        // The target is captured before any await, so the result is compared against the selection
        // this probe started for.
        var target = SelectedTarget;
        // The previous probe is cancelled first, so at most one probe can write the chip.
        _probeCts?.Cancel();
        _probeCts?.Dispose();
        _probeCts = null;

        if (target is null || target.Kind != DaxTargetKind.LocalDesktop || !target.IsQueryable
            || target.Config is null || string.IsNullOrEmpty(target.DeployedModelName))
        {
            // Server targets stay Unknown until the first Execute. Local Desktop targets are probed
            // up front: this is what catches "the Desktop process died" before a query goes nowhere.
            ProbeState = TargetProbeState.Unknown;
            ProbeError = null;
            Changed?.Invoke();
            return;
        }

        // The local cts stays with this probe even after _probeCts is replaced, so its own
        // cancellation can still be tested below.
        var cts = new CancellationTokenSource();
        _probeCts = cts;
        ProbeState = TargetProbeState.Checking;
        ProbeError = null;
        Changed?.Invoke();

        try
        {
            var ping = await _processing.PingModelAsync(target.DeployedModelName, target.Config, cts.Token);
            // The ping may complete without observing the token. Both checks stop a finished but
            // superseded probe from painting over the newer target.
            if (cts.IsCancellationRequested || !ReferenceEquals(SelectedTarget, target))
                return; // selection moved on; that target's own probe owns the chip now

            ProbeState = ping.IsReachable ? TargetProbeState.Reachable : TargetProbeState.Unreachable;
            ProbeError = ping.Error;
            // The duration is updated only when the ping returns; the exception path leaves the
            // previous value.
            ProbeDurationMs = ping.DurationMs;
        }
        catch (OperationCanceledException)
        {
            // Cancelled by the next selection — that target's own probe has already run (or is
            // running) and owns the chip.
            return;
        }
        catch (Exception ex)
        {
            // A superseded probe that throws is ignored in the same way, so its error never
            // reaches the new target's chip.
            if (cts.IsCancellationRequested || !ReferenceEquals(SelectedTarget, target))
                return;
            ProbeState = TargetProbeState.Unreachable;
            ProbeError = ex.Message;
        }

        // This is reached only when a result was written; every early return leaves the chip to
        // the newer probe.
        Changed?.Invoke();
    }

    /// <summary>Set (or clear, with blank) the impersonation UPN for the next query execution.</summary>
    public void SetImpersonation(string? upn)
    {
        // Blank or whitespace input clears impersonation; any other value is stored trimmed.
        ImpersonatedUpn = string.IsNullOrWhiteSpace(upn) ? null : upn.Trim();
        Changed?.Invoke();
    }

    /// <summary>
    /// The open (in-session) model for this path, matched on the normalised full path
    /// (case-insensitive, trailing separator ignored).
    /// </summary>
    private OpenModelState? FindOpenModel(string openPath)
    {
        // Example: "C:\Models\Sales\" and "c:\models\sales" both normalise and compare equal. Any
        // path that GetFullPath rejects counts as not open.
        try
        {
            var wanted = Path.GetFullPath(openPath).TrimEnd(Path.DirectorySeparatorChar);
            return _session.OpenModels.FirstOrDefault(m =>
                !string.IsNullOrEmpty(m.FilePath)
                && Path.GetFullPath(m.FilePath).TrimEnd(Path.DirectorySeparatorChar)
                    .Equals(wanted, StringComparison.OrdinalIgnoreCase));
        }
        catch { return null; }
    }

    private static Database? TryDeserialize(string openPath, bool isTmdl)
    {
        try { return ModelDeserializer.Deserialize(openPath, isTmdl); }
        catch { return null; }
    }

    /// <summary>No saved model to target (unsaved, or the open model was closed). Clears every target so the query surface falls back to the unsaved-model placeholder.</summary>
    public void Clear()
    {
        // Cancelling first stops a late probe result from repainting the chip after the reset.
        _probeCts?.Cancel();
        _probeCts?.Dispose();
        _probeCts = null;
        SelectedModelPath = null;
        SelectedModelName = null;
        SelectedModel = null;
        Targets = Array.Empty<DaxQueryTarget>();
        SelectedTarget = null;
        ImpersonatedUpn = null;
        IsLoading = false;
        ProbeState = TargetProbeState.Unknown;
        ProbeError = null;
        Changed?.Invoke();
    }
}

/// <summary>
/// A request to open a fresh DAX query tab pre-filled with <see cref="Dax"/>. Published by any tab that
/// wants to run a query through the DAX Query surface and consumed by the DAX Query tab itself, which
/// opens the tab and executes it — so the new query runs exactly as if the user had typed the DAX in
/// and hit Execute.
/// </summary>
public record NewQueryRequest(string TabName, string Dax);
