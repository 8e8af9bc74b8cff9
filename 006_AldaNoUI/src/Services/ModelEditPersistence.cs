using AldaNo.Core.Models;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using MudBlazor;
namespace AldaNo.UI.Services;


/// <summary>
/// Persists the active model after an edit: marks it dirty and, when it is file-backed, saves it through
/// IModelService. Models without a file path stay session-only. Save failures log and notify -- the edit
/// already succeeded in memory, so the user shouldn't be blocked by a flaky save.
/// </summary>
public class ModelEditPersistence
{
    private readonly ModelSessionService _session;
    private readonly IModelService _modelService;
    private readonly NotificationService _notifications;
    private readonly DebugLogService _debugLog;

    public ModelEditPersistence(
        ModelSessionService session,
        IModelService modelService,
        NotificationService notifications,
        DebugLogService debugLog)
    {
        _session = session;
        _modelService = modelService;
        _notifications = notifications;
        _debugLog = debugLog;
    }

    public async Task PersistAsync(string source)
    {
        var model = _session.ActiveModel;
        if (model == null) return;

        // The model is marked dirty before any save attempt, so a session-only model or a failed
        // save still shows unsaved changes.
        _session.MarkDirty(model.Id, true);

        if (string.IsNullOrEmpty(model.FilePath)) return;  // session-only sources don't save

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
