/*
 * Checks whether a path is an existing, fully qualified .AppImage file that may be deleted, given
 * where the process runs from.
 */
namespace AldaNo.Core.Helpers;

public static class AppImageUninstall
{
    /// <summary>
    /// Also requires runningFrom to contain "/.mount_" (ordinal, case-sensitive); the disk
    /// existence check runs last, only after every string test passes.
    /// </summary>
    public static bool IsSafeToDelete([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] string? appImagePath, string runningFrom)
        => !string.IsNullOrWhiteSpace(appImagePath)
           && System.IO.Path.IsPathFullyQualified(appImagePath)
           && appImagePath.EndsWith(".AppImage", System.StringComparison.OrdinalIgnoreCase)
           && runningFrom.Contains("/.mount_", System.StringComparison.Ordinal)
           && System.IO.File.Exists(appImagePath);
}
