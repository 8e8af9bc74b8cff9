using Microsoft.AnalysisServices.Tabular;
using AldaNo.Core.Models;

namespace AldaNo.Core.Services;

/// <summary>
/// Checks and cleanup used by <see cref="ConvertModelOnDiskAsync"/>.
/// </summary>
public partial class ModelService
{
    /// <summary>What a model on disk holds, read for a conversion's table-count check.</summary>
    private sealed record ModelProbe(int TableCount);

    /// <summary>Loads the model at <paramref name="path"/> and counts its tables (-1 when it has no model).</summary>
    private static Task<ModelProbe> ReadProbeAsync(string path, ModelFormat format) => Task.Run(() =>
    {
        using var database = LoadDatabaseFromDisk(path, format);
        return new ModelProbe(database.Model?.Tables.Count ?? -1);
    });

    /// <summary>
    /// True when the model mixes DirectQuery partitions with imported (or dual) ones — a composite
    /// model.
    /// </summary>
    private static bool DatabaseIsComposite(Database database)
    {
        if (database.Model is not { } model) return false;
        var modes = model.Tables
            .SelectMany(t => t.Partitions)
            .Select(p => p.Mode == ModeType.Default ? model.DefaultMode : p.Mode)
            .ToHashSet();
        return modes.Contains(ModeType.DirectQuery) && (modes.Contains(ModeType.Import) || modes.Contains(ModeType.Dual));
    }

    /// <summary>True when the model declares DAX user-defined functions.</summary>
    private static bool DatabaseDeclaresDaxUdfs(Database database) => database.Model?.Functions.Count > 0;

    /// <summary>Removes a conversion's leftover in-flight file or folder, if any.</summary>
    private static void DeleteConvertInFlight(string path)
    {
        if (File.Exists(path)) File.Delete(path);
        else if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
    }
}
