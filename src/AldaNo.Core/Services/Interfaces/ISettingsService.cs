/*
 * Holds the app settings in memory, with explicit or queued saving and a list of recent paths.
 */
using AldaNo.Core.Models;

namespace AldaNo.Core.Services.Interfaces;

public interface ISettingsService
{
    // ── Properties ───────────────────────────────────────────────────
    
    AppSettings Settings { get; }
    
    // ── Methods ──────────────────────────────────────────────────────
    
    Task LoadAsync();
    /// <summary>
    /// SaveAsync is awaited; QueueSave only schedules a save.
    /// </summary>
    Task SaveAsync();
    
    
    // Schedules a save.
    void QueueSave();

    void AddRecentPath(string path);
    void RemoveRecentPath(string path);
    void ClearRecentPaths();
}
