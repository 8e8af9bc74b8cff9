using AldaNo.Core.Models;
using CompatibilityMode = Microsoft.AnalysisServices.CompatibilityMode;

namespace AldaNo.Core.Helpers;

/// <summary>
/// The TOM compatibility mode a model file is loaded in. Power BI mode accepts every model shape;
/// a per-model override in <see cref="AppSettings.ModelCompatibilityModes"/> (keyed by the model's
/// path) can ask for the stricter Analysis Services contract.
/// </summary>
public static class TomCompatibilityMode
{
    /// <summary>The override for <paramref name="modelPath"/> when one names a mode, else Power BI.</summary>
    public static CompatibilityMode Resolve(AppSettings settings, string modelPath) =>
        FindKey(settings, modelPath) is { } key
        && Enum.TryParse<CompatibilityMode>(settings.ModelCompatibilityModes[key], ignoreCase: true, out var mode)
        && mode != CompatibilityMode.Unknown
            ? mode
            : CompatibilityMode.PowerBI;

    /// <summary>
    /// Moves the override kept for <paramref name="fromPath"/> to <paramref name="toPath"/>, e.g.
    /// after the model was renamed. True when there was one to move; the caller saves the settings.
    /// </summary>
    public static bool MigratePath(AppSettings settings, string fromPath, string toPath)
    {
        if (FindKey(settings, fromPath) is not { } key) return false;
        var value = settings.ModelCompatibilityModes[key];
        settings.ModelCompatibilityModes.Remove(key);
        settings.ModelCompatibilityModes[NormalizePath(toPath)] = value;
        return true;
    }

    /// <summary>The message for a model that loads only in Power BI mode.</summary>
    public static string StrictModeError(string engineMessage) =>
        $"This model does not meet the stricter Analysis Services contract it is set to load in: {engineMessage.Trim()} " +
        "It does load in Power BI mode. Fix the model, or set its compatibility mode to Power BI in the model's settings.";

    /// <summary>Paths are matched whole, ignoring case and trailing separators.</summary>
    private static string? FindKey(AppSettings settings, string path)
    {
        var wanted = NormalizePath(path);
        return settings.ModelCompatibilityModes.Keys.FirstOrDefault(k =>
            string.Equals(NormalizePath(k), wanted, StringComparison.OrdinalIgnoreCase));
    }

    private static string NormalizePath(string path) =>
        Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
}
