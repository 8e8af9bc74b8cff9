using AldaNo.Core.Models;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.Core.Services;

/// <summary>
/// Deploys an open model to its working server (the model's process workspace) in the background, through
/// <see cref="IProcessingService.EnsureDeployedAsync"/>, so the model can be queried and validated there. It
/// runs only while the auto-deploy setting is on, never starts an interactive sign-in, and runs one deploy per
/// model at a time.
/// </summary>
public class WorkingModelAutoDeployService : IDisposable
{
    private readonly IProcessingService _processing;
    private readonly ISettingsService _settings;
    private readonly IAuthService _auth;
    private readonly DebugLogService _debugLog;

    /// <summary>Cancelled by <see cref="Dispose"/>, which ends every deploy still running.</summary>
    private readonly CancellationTokenSource _cts = new();

    /// <summary>Ids of the models being deployed; guarded by a lock on itself.</summary>
    private readonly HashSet<Guid> _running = new();

    public WorkingModelAutoDeployService(IProcessingService processing, ISettingsService settings,
        IAuthService auth, DebugLogService debugLog)
    {
        _processing = processing;
        _settings = settings;
        _auth = auth;
        _debugLog = debugLog;
    }

    /// <summary>Raised when a deploy starts.</summary>
    public event Action<OpenModelState>? DeployStarted;

    /// <summary>
    /// Raised when a started deploy ends, with Deployed, Failed (and the error when one was reported) or
    /// Cancelled. Attempts that never start report their outcome only as the return value.
    /// </summary>
    public event Action<OpenModelState, AutoDeployOutcome, string?>? DeployFinished;

    /// <summary>Deploys the model to its working server when auto-deploy applies to it.</summary>
    public async Task<AutoDeployOutcome> TryAutoDeployAsync(OpenModelState model)
    {
        if (!_settings.Settings.AutoDeployOnOpen) return AutoDeployOutcome.Disabled;
        if (model.ProcessWorkspace is not { } workspace || model.TomModel?.Model == null)
            return AutoDeployOutcome.NoWorkingServer;
        // A workspace reached with the signed-in account waits for the user to sign in; a background
        // deploy never opens the sign-in window.
        if (workspace.AuthType is ProcessWorkspaceAuthType.EntraIdMfa or ProcessWorkspaceAuthType.Token
            && !_auth.IsAuthenticated)
        {
            _debugLog.Log("AutoDeploy", $"Skipped '{model.DisplayName}': sign-in required");
            return AutoDeployOutcome.SignInRequired;
        }
        lock (_running)
        {
            if (!_running.Add(model.Id)) return AutoDeployOutcome.AlreadyRunning;
        }

        DeployStarted?.Invoke(model);
        var outcome = AutoDeployOutcome.Failed;
        string? error = null;
        try
        {
            // Keeps the last error reported while deploying, for the failure message.
            var progress = new Progress<ProcessingProgress>(p => { if (!string.IsNullOrEmpty(p.ErrorMessage)) error = p.ErrorMessage; });
            if (await _processing.EnsureDeployedAsync(model, workspace, progress, _cts.Token))
                outcome = AutoDeployOutcome.Deployed;
        }
        catch (OperationCanceledException)
        {
            outcome = AutoDeployOutcome.Cancelled;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            _debugLog.LogError("AutoDeploy", $"Auto-deploy of '{model.DisplayName}' failed: {ex.Message}", ex.ToString());
        }
        finally
        {
            lock (_running) _running.Remove(model.Id);
        }

        if (outcome == AutoDeployOutcome.Failed)
            _debugLog.LogWarning("AutoDeploy", $"'{model.DisplayName}' was not deployed: {error ?? "unknown"}");
        DeployFinished?.Invoke(model, outcome, error);
        return outcome;
    }

    /// <summary>Cancels the deploys still running; called once when the app shuts down.</summary>
    public void Dispose() => _cts.Cancel();
}
