using Microsoft.AnalysisServices.Tabular;

namespace AldaNo.Core.Helpers;

public static class TableStorageModeOptions
{
    /// <summary>
    /// The modes offered for a table. Default is left out because Shown and ModelDefault turn it
    /// into a concrete mode.
    /// </summary>
    public static readonly IReadOnlyList<ModeType> Modes = new[]
    {
        ModeType.Import, ModeType.DirectQuery, ModeType.Dual, ModeType.Push, ModeType.DirectLake
    };

    /// <summary>
    /// The effective default for the model — "Default" resolves to Import when the model's own value is itself Default (which can't
    /// happen once the model is loaded, but costs nothing to honor).
    /// </summary>
    public static ModeType ModelDefault(ModeType modelDefaultMode)
        => modelDefaultMode == ModeType.Default ? ModeType.Import : modelDefaultMode;

    /// <summary>
    /// The mode a partition's row should show: the model's effective default when the partition's
    /// mode is Default, otherwise the explicit partition-level mode.
    /// </summary>
    public static ModeType Shown(ModeType partitionMode, ModeType modelDefaultMode)
        => partitionMode == ModeType.Default ? ModelDefault(modelDefaultMode) : partitionMode;

    /// <summary>
    /// Marks whichever mode the model uses by default, so Import shows as "Import (default)" when
    /// the model default is Default or Import.
    /// </summary>
    public static string Label(ModeType mode, ModeType modelDefaultMode)
    {
        // Only these two names get a space added; every other mode uses its enum name as is.
        var label = mode switch
        {
            ModeType.DirectQuery => "Direct Query",
            ModeType.DirectLake => "Direct Lake",
            _ => mode.ToString(),
        };
        return mode == ModelDefault(modelDefaultMode) ? $"{label} (default)" : label;
    }
}
