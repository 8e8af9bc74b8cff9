using System.Text.Json;
using Microsoft.Extensions.Logging;
using AldaNo.Core.Helpers;
using AldaNo.Core.Models;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.Core.Services;

/// <summary>
/// Implementation of the settings service for managing user preferences.
/// </summary>
public class SettingsService : ISettingsService
{
    private readonly ILogger<SettingsService> _logger;
    private readonly DebugLogService _debugLog;
    private readonly string _settingsFilePath;
    private const int MaxRecentPaths = 10;
    private const string AppDataFolderName = "AldaNo";
    private const string LegacyAppDataFolderName = "SemanticModelEditor";

    /// <summary>
    /// The current application settings.
    /// </summary>
    public AppSettings Settings { get; private set; }

    public SettingsService(ILogger<SettingsService> logger, DebugLogService debugLog, string? settingsFilePathOverride = null)
    {
        _logger = logger;
        _debugLog = debugLog;
        _settingsFilePath = settingsFilePathOverride ?? GetSettingsFilePath();
        Settings = new AppSettings();
    }

    // Set while LoadAsync is reading so a save triggered during the read is skipped (otherwise
    // partial defaults could clobber the settings file before the real contents are loaded).
    private volatile bool _loadInProgress;
    private Helpers.CoalescingSaver? _saver;
    /// <summary>
    /// Created on first use so the 400 ms debounce timer exists only once something saves;
    /// QueueSave calls within that window collapse into one write.
    /// </summary>
    private Helpers.CoalescingSaver Saver => _saver ??= new Helpers.CoalescingSaver(SaveCoreAsync, 400);

    /// <summary>
    /// Loads settings from disk or creates defaults if file doesn't exist.
    /// </summary>
    public async Task LoadAsync()
    {
        // Raised before any file access so a QueueSave fired by something reacting to the load is
        // dropped rather than writing the still-default settings over the file.
        _loadInProgress = true;
        try
        {
            if (!File.Exists(_settingsFilePath))
            {
                var legacyPath = GetLegacySettingsFilePath();
                if (File.Exists(legacyPath))
                {
                    _logger.LogInformation("Current settings not found, loading legacy settings from {Path}", legacyPath);
                    await LoadFromPathAsync(legacyPath);

                    // Lowered early so this save is not skipped: the migrated legacy settings are
                    // written once to the current folder, and later starts load from there.
                    _loadInProgress = false;
                    // Called directly rather than through the saver so the copy is on disk before
                    // LoadAsync returns.
                    await SaveCoreAsync();
                    return;
                }

                _logger.LogInformation("Settings file not found at {Path}, using defaults", _settingsFilePath);
                return;
            }

            // A failure here keeps whatever Settings held before, which is the defaults on a first
            // load, and nothing is saved in response.
            await LoadFromPathAsync(_settingsFilePath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load settings from {Path}", _settingsFilePath);
            _debugLog.LogError("Settings", $"Failed to load settings: {ex.Message}", ex.ToString());
        }
        finally
        {
            _loadInProgress = false;
        }
    }

    /// <summary>
    /// Saves settings to disk (immediate, awaited — for tests and deterministic flushes).
    /// </summary>
    public Task SaveAsync() => Saver.FlushAsync();

    /// <summary>
    /// Saves settings to disk, debounced and coalesced — the standard path for incidental
    /// user-driven changes. Marks state dirty immediately and writes after a short quiet period.
    /// </summary>
    public void QueueSave() => Saver.Trigger();

    private async Task SaveCoreAsync()
    {
        // Skipped saves are not retried; a change made during the load is only persisted by a
        // later save.
        if (_loadInProgress)
        {
            _debugLog.LogInfo("Settings", "Skipped save during startup load (avoids clobbering saved settings)");
            return;
        }
        try
        {
            var dir = Path.GetDirectoryName(_settingsFilePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var json = JsonSerializer.Serialize(Settings, new JsonSerializerOptions { WriteIndented = true });
            await AtomicFile.WriteAllTextAsync(_settingsFilePath, json);
            _logger.LogInformation("Settings saved to {Path}", _settingsFilePath);
            _debugLog.LogInfo("Settings", $"Saved settings to {_settingsFilePath}", $"AiProvider={Settings.AiProvider}, AiOpenAiBaseUrl='{Settings.AiOpenAiBaseUrl}'");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save settings to {Path}", _settingsFilePath);
            _debugLog.LogError("Settings", $"Failed to save settings: {ex.Message}", ex.ToString());
        }
    }

    /// <summary>
    /// Adds a path to the recent paths list (most recent first).
    /// </summary>
    public void AddRecentPath(string path)
    {
        // An existing entry is moved to the front instead of duplicated, and the list keeps at
        // most 10 entries, so the 11th path pushes out the oldest one. The comparison uses the
        // list's default string equality, so paths differing only by case count as different
        // entries.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        // Remove if already exists
        Settings.RecentPaths.Remove(path);

        // Add at beginning
        Settings.RecentPaths.Insert(0, path);

        // Trim to max size
        if (Settings.RecentPaths.Count > MaxRecentPaths)
        {
            // Drops everything from index 10 onward; with 11 entries this removes one.
            Settings.RecentPaths.RemoveRange(MaxRecentPaths, Settings.RecentPaths.Count - MaxRecentPaths);
        }
    }

    /// <summary>
    /// Removes a path from the recent paths list.
    /// </summary>
    public void RemoveRecentPath(string path)
    {
        Settings.RecentPaths.Remove(path);
    }

    /// <summary>
    /// Clears all recent paths.
    /// </summary>
    public void ClearRecentPaths()
    {
        Settings.RecentPaths.Clear();
    }

    private static string GetSettingsFilePath()
    {
        return Path.Combine(GetConfigRootPath(), AppDataFolderName, "settings.json");
    }

    private static string GetLegacySettingsFilePath()
    {
        return Path.Combine(GetConfigRootPath(), LegacyAppDataFolderName, "settings.json");
    }

    private static string GetConfigRootPath()
    {
        if (OperatingSystem.IsWindows())
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        }

        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return Path.Combine(userProfile, ".config");
    }

    private async Task LoadFromPathAsync(string path)
    {
        var json = await File.ReadAllTextAsync(path);
        var loaded = JsonSerializer.Deserialize<AppSettings>(json);
        // A null result, which comes from a file holding just null, keeps the current settings
        // unchanged.
        if (loaded != null)
        {
            Settings = loaded;
            // Migrations run on every load so older files are upgraded in memory; the upgraded
            // form reaches disk with the next save.
            Settings.ModelHealth.MigrateSourceSchemaWeight();
            Settings.MigrateRetiredAiProviders();
            _logger.LogInformation("Settings loaded from {Path}", path);
            _debugLog.LogInfo("Settings", $"Loaded settings from {path}",
                $"AiProvider={Settings.AiProvider}, AiOpenAiBaseUrl='{Settings.AiOpenAiBaseUrl}', AiOpenAiModel='{Settings.AiOpenAiModel}'");
        }
    }
}
