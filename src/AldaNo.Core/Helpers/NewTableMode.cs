using Microsoft.AnalysisServices.Tabular;

namespace AldaNo.Core.Helpers;

/// <summary>
/// A new table's storage mode follows the requested setting (Import / Direct Query /
/// Direct Lake) — but some sources simply can't serve every mode, so this returns the mode
/// to actually use plus a reason when the setting had to be overridden.
/// </summary>
public static class NewTableMode
{
    /// <summary>
    /// Label is the display text for the chosen mode; Note is non-null only when the requested
    /// setting was overridden.
    /// </summary>
    public sealed record Result(ModeType Mode, string Label, string? Note);

    public static Result For(ModeType setting, string connectorType, bool sqlSourceCanDirectLake)
    {
        // Connector types are compared by exact, case-sensitive string.
        if (connectorType == "RestApi")
        {
            return setting != ModeType.Import
                ? new Result(ModeType.Import, "Import", "Web sources can only be imported.")
                : new Result(ModeType.Import, "Import", null);
        }

        if (connectorType == "FabricOneLake")
        {
            // OneLake never yields Direct Query; sqlSourceCanDirectLake is ignored here because
            // OneLake Direct Lake is always allowed.
            return setting switch
            {
                ModeType.DirectQuery => new Result(ModeType.Import, "Import", "Direct Query isn't possible from OneLake."),
                ModeType.DirectLake => new Result(ModeType.DirectLake, "Direct Lake on OneLake", null),
                _ => new Result(ModeType.Import, "Import", null),
            };
        }

        // Other sources honour Direct Query; Direct Lake only when the source supports it.
        return setting switch
        {
            ModeType.DirectQuery => new Result(ModeType.DirectQuery, "Direct Query", null),
            ModeType.DirectLake => sqlSourceCanDirectLake
                ? new Result(ModeType.DirectLake, "Direct Lake on SQL", null)
                : new Result(ModeType.Import, "Import", "This source can't be used for Direct Lake."),
            _ => new Result(ModeType.Import, "Import", null),
        };
    }
}
