/*
 * Measure-specific entry points that pass ObjectKind.Measure to TableObjectNameValidator, which
 * does the actual name checking and unique-name generation against the host table and the model.
 */
using Microsoft.AnalysisServices.Tabular;

namespace AldaNo.Core.Helpers;

public static class MeasureNameValidator
{
    // Name validation is shared with calculated columns and tables.
    public static string? Validate(Model model, Table hostTable, string name, Measure? existingMeasure = null)
        => TableObjectNameValidator.Validate(model, hostTable, name, TableObjectNameValidator.ObjectKind.Measure, existingMeasure);

    public static string UniqueName(Model model, Table hostTable, string baseName)
        => TableObjectNameValidator.UniqueName(model, hostTable, baseName, TableObjectNameValidator.ObjectKind.Measure);
}
