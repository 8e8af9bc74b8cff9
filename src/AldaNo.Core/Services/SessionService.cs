using System.Text.Json;
using Microsoft.Extensions.Logging;
using AldaNo.Core.Models;

namespace AldaNo.Core.Services;

/// <summary>
/// Saves and restores the last session (open model paths) on desktop so the app can restore
/// when the user navigates Home and Open from the title bar.
/// </summary>
public class SessionService
{
    private readonly ILogger<SessionService> _logger;
    private readonly DebugLogService _debugLog;
    private readonly string _sessionFilePath;
    private readonly string _legacySessionFilePath;
    private const string SessionFileName = ".sme-session";
    private const string AppDataFolderName = "AldaNo";
    private const string LegacyAppDataFolderName = "SemanticModelEditor";

    // Coalesces concurrent SaveSessionAsync calls. Without this, programmatic tab-selection
    // churn during project import races on a shared .tmp file (write -> replace -> File Not Found),
    // surfacing as nondeterministic import failures.
    private readonly SemaphoreSlim _saveGate = new(1, 1);

    public SessionService(ILogger<SessionService> logger, DebugLogService debugLog)
    {
        _logger = logger;
        _debugLog = debugLog;
        var root = GetConfigRootPath();
        _sessionFilePath = Path.Combine(root, AppDataFolderName, SessionFileName);
        _legacySessionFilePath = Path.Combine(root, LegacyAppDataFolderName, SessionFileName);
    }

    /// <summary>
    /// Takes explicit paths so both files can be placed outside the user's config folder.
    /// </summary>
    internal SessionService(ILogger<SessionService> logger, DebugLogService debugLog, string sessionFilePath, string legacySessionFilePath)
    {
        _logger = logger;
        _debugLog = debugLog;
        _sessionFilePath = sessionFilePath;
        _legacySessionFilePath = legacySessionFilePath;
    }

    /// <summary>
    /// Last session loaded from disk (call LoadSessionAsync at app startup). Null if none or failed to load.
    /// </summary>
    public SessionData? LastSession { get; private set; }

    /// <summary>
    /// Loads the last session from disk into LastSession. Call once at app startup.
    /// </summary>
    public async Task LoadSessionAsync()
    {
        try
        {
            // The legacy folder is read only when the current file is missing; once a current file
            // exists the legacy one is never consulted again. Nothing is written back here, so the
            // first save moves the session to the new folder.
            if (!File.Exists(_sessionFilePath))
            {
                if (File.Exists(_legacySessionFilePath))
                {
                    _logger.LogInformation("Current session not found, loading legacy session from {Path}", _legacySessionFilePath);
                    await LoadFromPathAsync(_legacySessionFilePath);
                    return;
                }

                _logger.LogDebug("No session file found at {Path}", _sessionFilePath);
                return;
            }

            await LoadFromPathAsync(_sessionFilePath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load session from {Path}", _sessionFilePath);
            _debugLog.LogWarning("Session", $"Failed to load session: {ex.Message}");
            // Any read or parse failure leaves no session rather than a partial one, so startup
            // restores nothing instead of throwing.
            LastSession = null;
        }
    }

    /// <summary>
    /// Saves the current open models so they can be restored after navigating to Home and back (e.g. from title bar Open menu).
    /// </summary>
    /// <param name="openModels">Currently open models (only desktop models with FilePath are saved).</param>
    /// <param name="activeModelPath">File path of the active model, or null.</param>
    /// <param name="manualGitRepoPath">Manually chosen Git repository path. Used as fallback
    /// when the model's specified/parent folder lookup fails (e.g. symlinked save path).</param>
    public async Task SaveSessionAsync(IEnumerable<OpenModelState> openModels, string? activeModelPath, string? manualGitRepoPath = null)
    {
        // Only one save runs at a time; a caller that arrives mid-save waits and then writes its
        // own snapshot, so the last caller to get the gate decides what is on disk.
        await _saveGate.WaitAsync();
        try
        {
        // Models without a file path are dropped, so an unsaved model never reaches the session
        // and the active path may then name no entry. Empty dictionaries are stored as null to
        // keep the JSON short, and copies are taken so later edits to the open model do not change
        // this snapshot.
        var entries = openModels
            .Where(m => !string.IsNullOrEmpty(m.FilePath))
            .Select(m => new SessionModelEntry
            {
                Path = m.FilePath!,
                Format = m.Format.ToString(),
                ProcessedTables = m.ProcessedTables.Count > 0 ? new Dictionary<string, TableProcessingState>(m.ProcessedTables) : null,
                DiagramNodePositions = m.DiagramNodePositions.Count > 0 ? new Dictionary<string, Point>(m.DiagramNodePositions) : null,
                DiagramPanX = m.CanvasState.PanX,
                DiagramPanY = m.CanvasState.PanY,
                DiagramZoom = m.CanvasState.Zoom,
                ProcessWorkspace = m.ProcessWorkspace
            })
            .ToList();

        var sessionData = new SessionData
        {
            OpenModels = entries,
            ActiveModelPath = activeModelPath,
            ManualGitRepoPath = manualGitRepoPath
        };

        // The session folder may not exist on first run; creating it here lets the atomic write
        // succeed.
        var dir = Path.GetDirectoryName(_sessionFilePath);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }

        var json = JsonSerializer.Serialize(sessionData, new JsonSerializerOptions { WriteIndented = true });
        // Written through AtomicFile so a crash during the write should not leave a half-written
        // session file.
        await AldaNo.Core.Helpers.AtomicFile.WriteAllTextAsync(_sessionFilePath, json);
        _logger.LogDebug("Saved session with {Count} open models", sessionData.OpenModels.Count);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to save session to {Path}", _sessionFilePath);
            _debugLog.LogWarning("Session", $"Failed to save session: {ex.Message}");
        }
        finally
        {
            _saveGate.Release();
        }
    }

    /// <summary>
    /// Deletes the session file. Call when all models are closed to avoid restoring on revisit.
    /// </summary>
    public void ClearSession()
    {
        try
        {
            if (File.Exists(_sessionFilePath))
            {
                File.Delete(_sessionFilePath);
                _logger.LogDebug("Deleted session file");
            }
            // Cleared only when the delete succeeds or there was no file; after a failed delete
            // the in-memory session stays as it was.
            LastSession = null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to delete session file");
            _debugLog.LogWarning("Session", $"Failed to delete session file: {ex.Message}");
        }
    }

    /// <summary>
    /// Windows uses the roaming application-data folder; other systems use ~/.config, so the
    /// session and settings files sit side by side.
    /// </summary>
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
        // A file containing the JSON literal null deserializes to null, which the log line below
        // reports as zero models.
        LastSession = JsonSerializer.Deserialize<SessionData>(json);
        _logger.LogInformation("Loaded session with {Count} open models", LastSession?.OpenModels.Count ?? 0);
    }
}

/// <summary>
/// Persisted session: list of open model file paths, which tab was active, and the manually chosen Git repository path.
/// Restored when the user navigates to Home and back (e.g. from title bar Open menu) on desktop.
/// </summary>
public class SessionData
{
    /// <summary>
    /// File paths of open models (.bim or TMDL folder path) in order. Only desktop models with a file path are included.
    /// </summary>
    public List<SessionModelEntry> OpenModels { get; set; } = new();

    /// <summary>
    /// File path of the active model tab, or null if none was active.
    /// </summary>
    public string? ActiveModelPath { get; set; }

    /// <summary>
    /// The user's manually specified Git repository path (if any). Null when auto-detected.
    /// </summary>
    public string? ManualGitRepoPath { get; set; }
}

/// <summary>
/// Session entry for one open model: path, format, and processing/diagram state.
/// </summary>
public class SessionModelEntry
{
    public string Path { get; set; } = "";
    /// <summary>
    /// Defaults apply when a field is missing from older JSON: zoom 1.0 and pan 0,0 mean an unmoved
    /// diagram.
    /// </summary>
    public string Format { get; set; } = nameof(ModelFormat.Tmdl);

    /// <summary>
    /// Tables marked as Processed by the user in this session (persisted so state survives app restart).
    /// </summary>
    public Dictionary<string, TableProcessingState>? ProcessedTables { get; set; }

    /// <summary>
    /// Display path of the object the user was last inspecting for this model.
    /// Null when the model was last inspected at model level.
    /// </summary>
    public string? ActiveObjectPath { get; set; }

    /// <summary>
    /// Per-model process workspace config. Null when none has been set for this model.
    /// </summary>
    public ProcessWorkspaceConfig? ProcessWorkspace { get; set; }

    /// <summary>
    /// Diagram node positions (path -> X/Y) for this model so they are persisted in the session.
    /// </summary>
    public Dictionary<string, Point>? DiagramNodePositions { get; set; }

    /// <summary>
    /// Diagram canvas state (pan and zoom) for this model.
    /// </summary>
    public double DiagramPanX { get; set; }
    public double DiagramPanY { get; set; }
    public double DiagramZoom { get; set; } = 1.0;
}
