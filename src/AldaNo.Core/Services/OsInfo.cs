using System.Runtime.InteropServices;

namespace AldaNo.Core.Services;

/// <summary>
/// The operating system, as reported with an uploaded log.
/// </summary>
public static class OsInfo
{
    /// <summary>The platform name: Windows, macOS or Linux (else the OS description).</summary>
    public static string GetPlatform() =>
        OperatingSystem.IsWindows() ? "Windows"
        : OperatingSystem.IsMacOS() ? "macOS"
        : OperatingSystem.IsLinux() ? "Linux"
        : RuntimeInformation.OSDescription;

    /// <summary>OS build, architecture and runtime, e.g. "Ubuntu 24.04 LTS (X64); .NET 10.0.1".</summary>
    public static string Get() =>
        $"{RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture}); {RuntimeInformation.FrameworkDescription}";
}
