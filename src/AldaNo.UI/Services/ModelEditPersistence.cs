using AldaNo.Core.Models;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using MudBlazor;
namespace AldaNo.UI.Services;


/// <summary>
/// Persists the active model after an edit: marks it dirty and, when it is file-backed, saves it through
/// IModelService. Models without a file path stay session-only. Save failures log and notify -- the edit
/// already succeeded in memory, so the user shouldn't be blocked by a flaky save. While autosave runs, every
/// changed, file-backed open model is saved the same way each AutoSaveIntervalSeconds.
/// </summary>
public class ModelEditPersistence
{
    private readonly ModelSessionService _session;
    private readonly IModelService _modelService;
    private readonly NotificationService _notifications;
    private readonly DebugLogService _debugLog;
    private readonly ISettingsService _settings;

    /// <summary>Null exactly when the autosave loop is not running.</summary>
    private CancellationTokenSource? _autoSave;

    public ModelEditPersistence(
        ModelSessionService session,
        IModelService modelService,
        NotificationService notifications,
        DebugLogService debugLog,
        ISettingsService settings)
    {
        _session = session;
        _modelService = modelService;
        _notifications = notifications;
        _debugLog = debugLog;
        _settings = settings;
    }

    public async Task PersistAsync(string source)
    {
        var model = _session.ActiveModel;
        if (model == null) return;

        // The model is marked dirty before any save attempt, so a session-only model or a failed
        // save still shows unsaved changes.
        _session.MarkDirty(model.Id, true);

        if (string.IsNullOrEmpty(model.FilePath)) return;  // session-only sources don't save
        await SaveAsync(model, source);
    }

    /// <summary>Starts the autosave loop; a second call while it runs does nothing.</summary>
    public void StartAutoSave()
    {
        if (_autoSave != null) return;
        _autoSave = new CancellationTokenSource();
        _ = AutoSaveAsync(_autoSave.Token);
    }

    public void StopAutoSave()
    {
        _autoSave?.Cancel();
        _autoSave = null;
    }

    /// <summary>
    /// The settings are read on every pass, so a changed interval or switch applies from the next wait. A
    /// setting below one second waits one second.
    /// </summary>
    private async Task AutoSaveAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, _settings.Settings.AutoSaveIntervalSeconds)), ct); }
            catch (OperationCanceledException) { break; }
            if (!_settings.Settings.AutoSaveEnabled) continue;
            foreach (var model in _session.OpenModels.Where(m => m.IsDirty && !string.IsNullOrEmpty(m.FilePath)).ToList())
                await SaveAsync(model, "AutoSave");
        }
    }

    private async Task SaveAsync(OpenModelState model, string source)
    {
        try
        {
            await _modelService.SaveAsync(model);
            // Cleared only after SaveAsync returns; a throwing save leaves the dirty flag set for
            // the next attempt.
            _session.MarkDirty(model.Id, false);
        }
        catch (Exception ex)
        {
            // The source label ties the logged failure to the edit that triggered the save; the
            // exception is caught here so the in-memory edit stands.
            _debugLog.LogError(source, $"Save failed: {ex.Message}", ex.ToString());
            _notifications.Add($"Save failed: {ex.Message}", Severity.Error);
        }
    }
}
