namespace AldaNo.Core.Helpers;

/// <summary>
/// Example paths for input placeholders, in the form of the platform the app runs on.
/// </summary>
public static class PathExample
{
    /// <summary>A documents folder, e.g. C:\Users\you\Documents or /home/you/Documents.</summary>
    public static string Folder =>
        OperatingSystem.IsWindows() ? @"C:\Users\you\Documents"
        : OperatingSystem.IsMacOS() ? "/Users/you/Documents"
        : "/home/you/Documents";

    /// <summary>A file named <paramref name="fileName"/> in <see cref="Folder"/>.</summary>
    public static string File(string fileName) =>
        Folder + (OperatingSystem.IsWindows() ? @"\" : "/") + fileName;
}
