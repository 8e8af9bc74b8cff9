using AldaNo.Core.Models;

namespace AldaNo.Core.Helpers;

/// <summary>
/// Path rules for converting a model on disk between a .bim file and a TMDL folder.
/// </summary>
public static class PathHelper
{
    /// <summary>Appended to a path while its converted copy is being written and checked.</summary>
    public const string ConvertInFlightSuffix = ".converting";

    /// <summary>A .bim file is <see cref="ModelFormat.Bim"/>; anything else is a TMDL folder.</summary>
    public static ModelFormat DetectFormat(string path) =>
        path.EndsWith(".bim", StringComparison.OrdinalIgnoreCase) && File.Exists(path) ? ModelFormat.Bim : ModelFormat.Tmdl;

    /// <summary>The TMDL folder a .bim converts into: beside it, named without the extension.</summary>
    public static string BimOutputPathFor(string bimPath) =>
        Path.Combine(Path.GetDirectoryName(bimPath) ?? "", Path.GetFileNameWithoutExtension(bimPath));

    /// <summary>The model to convert as it is on disk now, or null when it is gone.</summary>
    public static string? ConvertSource(string path) =>
        File.Exists(path) || Directory.Exists(path) ? path : null;
}
