using System.Reflection;

namespace AldaNo.Core.Services;

/// <summary>
/// The running app's version, read from the entry assembly.
/// </summary>
public static class AppVersion
{
    private static Assembly AppAssembly => Assembly.GetEntryAssembly() ?? typeof(AppVersion).Assembly;

    /// <summary>The numeric version, e.g. "1.0.672".</summary>
    public static string Get()
    {
        var v = AppAssembly.GetName().Version ?? new Version(0, 0, 0);
        return $"{v.Major}.{v.Minor}.{Math.Max(v.Build, 0)}";
    }

    /// <summary>
    /// The version with its pre-release suffix, e.g. "1.0.672-beta.1", which names the release
    /// channel; build metadata after '+' is dropped. Falls back to <see cref="Get"/>.
    /// </summary>
    public static string GetWithSuffix()
    {
        var informational = AppAssembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (string.IsNullOrWhiteSpace(informational)) return Get();
        var plus = informational.IndexOf('+');
        return plus >= 0 ? informational[..plus] : informational;
    }
}
