using Microsoft.AnalysisServices.Tabular;

namespace AldaNo.Core.Helpers;

/// <summary>
/// Keeps a model-wide default storage mode in a Model-level annotation.
/// An absent annotation means Import.
/// </summary>
public static class DefaultImportModeAnnotation
{
    /// <summary>
    /// One Model-level annotation. It is removed again when the default goes
    /// back to Import.
    /// </summary>
    public const string AnnotationName = "SME_DefaultImportMode";

    /// <summary>
    /// The only values the annotation may hold: Import, DirectQuery and
    /// DirectLake. Anything else in the annotation reads as Import.
    /// </summary>
    static readonly ModeType[] Supported = [ModeType.Import, ModeType.DirectQuery, ModeType.DirectLake];

    /// <summary>
    /// Returns Import for a null model, a missing annotation, an unparsable value, or a parsed
    /// value outside Supported; parsing ignores case, so "directlake" reads as DirectLake.
    /// </summary>
    public static ModeType Read(Model tomModel) =>
        System.Enum.TryParse<ModeType>(tomModel?.Annotations.Find(AnnotationName)?.Value, ignoreCase: true, out var mode)
        && Supported.Contains(mode)
            ? mode
            : ModeType.Import;

    /// <summary>
    /// Writes or removes the annotation. Import is stored by removing it.
    /// </summary>
    public static void Write(Model tomModel, ModeType mode)
    {
        if (tomModel is null)
            return;

        var annotation = tomModel.Annotations.Find(AnnotationName);
        // Import is written by removing the annotation, never by storing "Import", so Read's
        // default and Write stay in step.
        if (mode == ModeType.Import)
        {
            // Nothing to remember: an absent annotation already means Import.
            if (annotation is not null)
                tomModel.Annotations.Remove(annotation);
            return;
        }

        // Updates the existing annotation in place so the model never holds two annotations with
        // this name.
        if (annotation is not null)
            annotation.Value = mode.ToString();
        else
            tomModel.Annotations.Add(new Annotation { Name = AnnotationName, Value = mode.ToString() });
    }

    /// <summary>
    /// Seeds the annotation from the model's tables: when every table that is
    /// not a calculated table has partitions and all of them are DirectLake,
    /// DirectLake is written as the default. Returns true when the annotation
    /// was just written.
    /// </summary>
    public static bool SeedFromTables(Model tomModel)
    {
        if (tomModel is null)
            return false;

        // Calculated tables don't count towards the shape.
        var sources = tomModel.Tables
            .Where(t => !t.Partitions.Any(p => p.Source is CalculatedPartitionSource))
            .ToList();
        // A model with only calculated tables, or none at all, keeps its current annotation
        // untouched.
        if (sources.Count == 0)
            return false;

        // A table with no partitions fails this check, so an empty table blocks the DirectLake
        // seed.
        bool shapeIsDirectLake = sources.All(t =>
            t.Partitions.Count > 0 && t.Partitions.All(p => p.Mode == ModeType.DirectLake));
        if (!shapeIsDirectLake)
            return false;

        // Only DirectLake is ever seeded; a mixed or Import shape returns false and leaves any
        // existing annotation as it is.
        Write(tomModel, ModeType.DirectLake);
        return true;
    }
}
