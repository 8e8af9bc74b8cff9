using AldaNo.Core.Services;
using System.IO;
using MudBlazor;

namespace AldaNo.UI.Services;

/// <summary>
/// Saves a freshly-generated file to a user-chosen path — either from a byte buffer or from text — via
/// INativeDialogService.ShowSaveFilePickerAsync, surfacing a toast on success or failure and returning the final
/// path (null when the user cancels or the write fails).
/// </summary>
public class FileSaveService
{
    private readonly INativeDialogService _dialog;
    private readonly NotificationService _notifications;
    private readonly DebugLogService _debugLog;

    public FileSaveService(INativeDialogService dialog, NotificationService notifications, DebugLogService debugLog)
    {
        _dialog = dialog;
        _notifications = notifications;
        _debugLog = debugLog;
    }

    /// <summary>The file-type filter is inferred from the suggested filename's extension, or none when it has
    /// no extension.</summary>
    /// <returns>The saved path, or null when the user cancelled or the save failed.</returns>
    public async Task<string?> SaveAsync(byte[] content, string suggestedFileName, string title = "Save File")
    {
        try
        {
            // The picker writes the bytes itself; this method only reports the outcome.
            var path = await _dialog.ShowSaveFilePickerAsync(content, suggestedFileName, title, FilterFor(suggestedFileName));
            // Null or empty means the user cancelled, which is neither success nor error, so no
            // toast is shown.
            if (string.IsNullOrEmpty(path)) return null;
            _notifications.Add($"Saved to {path}", Severity.Success);
            return path;
        }
        catch (Exception ex)
        {
            _debugLog.LogError("FileSave", $"Saving '{suggestedFileName}' failed: {ex.Message}", ex.ToString());
            // Errors are turned into a toast and null, so callers never see an exception from a
            // save.
            _notifications.Add($"Couldn't save {suggestedFileName}: {ex.Message}", Severity.Error);
            return null;
        }
    }

    /// <summary>Overload for callers that have the file as text rather than bytes — encodes it as UTF-8 and defers
    /// to SaveAsync, so the OS shows the same native dialog it would for any other save. Returns the final chosen
    /// path, or null on cancel/failure.</summary>
    public Task<string?> SaveTextAsync(string text, string suggestedFileName, string title = "Save File")
        => SaveAsync(System.Text.Encoding.UTF8.GetBytes(text), suggestedFileName, title);

    /// <summary>
    /// "report.csv" gives "*.csv"; "README" and a trailing dot as in "name." give null, meaning no
    /// filter.
    /// </summary>
    public static string? FilterFor(string fileName)
    {
        var extension = Path.GetExtension(fileName);
        return string.IsNullOrEmpty(extension) || extension == "." ? null : $"*{extension}";
    }
}
