namespace AldaNo.UI.Services;

/// <summary>
/// The host's native file and folder pickers. Every picker returns null when the user cancels (or when the
/// host has no window to show it on).
/// </summary>
public interface INativeDialogService
{
    /// <summary>Shows a folder picker and returns the chosen folder.</summary>
    Task<string?> ShowFolderPickerAsync(string title = "Select Folder");

    /// <summary>
    /// Shows an open-file picker and returns the chosen file. <paramref name="extensionFilter"/> lists
    /// extensions separated by ';', e.g. "*.xlsx;*.ods".
    /// </summary>
    Task<string?> ShowFilePickerAsync(string title = "Select File", string? extensionFilter = null);

    /// <summary>
    /// Shows a save-file picker, writes <paramref name="content"/> to the chosen path and returns that path.
    /// </summary>
    Task<string?> ShowSaveFilePickerAsync(byte[] content, string suggestedFileName, string title = "Save File", string? extensionFilter = null);
}
