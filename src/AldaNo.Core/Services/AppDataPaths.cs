namespace AldaNo.Core.Services;

public static class AppDataPaths
{
    // Current folder name.
    public const string FolderName = "AldaNo";
    // Folder name used before the rename.
    public const string LegacyFolderName = "SemanticModelEditor";

    /// <summary>
    /// On Windows, returns %APPDATA%; on macOS/Linux, returns ~/.config.
    /// </summary>
    public static string GetConfigRoot()
    {
        if (OperatingSystem.IsWindows())
            return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // macOS also lands here and uses ~/.config rather than its Library folder.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
    }

    public static string GetAppDataDirectory() => Path.Combine(GetConfigRoot(), FolderName);

    // Deletes both the new and legacy folders.
    public static void DeleteAllAppData()
    {
        var root = GetConfigRoot();
        foreach (var folder in new[] { FolderName, LegacyFolderName })
        {
            var dir = Path.Combine(root, folder);
            // The Exists check skips missing folders instead of throwing. Any other delete failure
            // propagates and stops the loop, so the legacy folder stays.
            if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
        }
    }
}
