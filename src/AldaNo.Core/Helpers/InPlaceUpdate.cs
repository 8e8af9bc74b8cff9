namespace AldaNo.Core.Helpers;

/// <summary>Where the running workbook came from, which decides whether it can update itself.</summary>
public enum InstallKind
{
    /// <summary>A Velopack-managed Windows install.</summary>
    WindowsVelopack,

    /// <summary>A Velopack-managed Linux AppImage.</summary>
    LinuxAppImage,

    /// <summary>A plain binary, a macOS download, or anything else Velopack does not manage.</summary>
    Other
}

/// <summary>
/// Decides whether the running install can update itself. UpdateService supplies the OS
/// facts; this decides what they add up to.
/// </summary>
public static class InPlaceUpdate
{
    /// <summary>
    /// Root of the release feeds; each channel has its own folder under it.
    /// </summary>
    public const string FeedBaseUrl = "https://downloads.example/updates/";

    /// <summary>
    /// Mac Catalyst and installs Velopack does not manage are <see cref="InstallKind.Other"/>;
    /// otherwise Windows is a Velopack install, and Linux is one only when running from an AppImage.
    /// </summary>
    public static InstallKind Classify(bool isWindows, bool isLinux, bool isMacCatalyst, bool velopackInstalled, string? appImagePath)
    {
        // Mac Catalyst is checked before the OS flags, so it is Other even when Velopack reports
        // an install.
        if (isMacCatalyst || !velopackInstalled)
            return InstallKind.Other;

        if (isWindows)
            return InstallKind.WindowsVelopack;

        // A Linux install counts only when an AppImage path is given; without one it is Other.
        if (isLinux && !string.IsNullOrWhiteSpace(appImagePath))
            return InstallKind.LinuxAppImage;

        return InstallKind.Other;
    }

    /// <summary>True for the two installs that can check for and apply updates unattended.</summary>
    public static bool CanUpdateInPlace(InstallKind kind) => kind != InstallKind.Other;

    /// <summary>The feed folder for <paramref name="channel"/>.</summary>
    public static string FeedUrl(ReleaseChannel channel) => FeedBaseUrl + ReleaseChannels.FeedSegment(channel) + "/";
}
