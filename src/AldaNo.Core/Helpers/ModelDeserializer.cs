using Microsoft.AnalysisServices;
using Microsoft.AnalysisServices.Tabular;
using Microsoft.AnalysisServices.Tabular.Serialization;
using Microsoft.AnalysisServices.Tabular.Tmdl;

namespace AldaNo.Core.Helpers;

/// <summary>
/// Reads a model from its on-disk form - file vs folder, TMSL (.bim/.json) vs TMDL - including the lenient
/// retry needed when a TMDL folder has a relationship whose column no longer exists.
/// </summary>
public static class ModelDeserializer
{
    /// <summary>
    /// Deserialize a model from disk.
    /// </summary>
    /// <param name="openPath">
    /// A .bim / .json file for a TMSL model, or a folder for TMDL. For TMDL the folder can hold
    /// model.tmdl / database.tmdl itself, or have them in a definition/ subfolder.
    /// </param>
    /// <param name="isTmdl">True when <paramref name="openPath"/> is a TMDL folder.</param>
    public static Database Deserialize(string openPath, bool isTmdl)
    {
        // Any non-TMDL path is read as a TMSL file, whatever its extension.
        if (!isTmdl)
        {
            // A .bim may be headless; it gets a database name before TOM reads it.
            return JsonSerializer.DeserializeDatabase(
                BimDatabaseName.Ensure(File.ReadAllText(openPath), ModelPathDisplay.NameFor(openPath), out _),
                null,
                CompatibilityMode.PowerBI);
        }

        // A root file directly in the folder wins over one in definition/, so a folder with both
        // reads the outer one.
        var modelFolder = File.Exists(Path.Combine(openPath, "model.tmdl"))
                          || File.Exists(Path.Combine(openPath, "database.tmdl"))
            ? openPath
            : File.Exists(Path.Combine(openPath, "definition", "model.tmdl"))
              || File.Exists(Path.Combine(openPath, "definition", "database.tmdl"))
                ? Path.Combine(openPath, "definition")
                : null;
        if (modelFolder is null)
        {
            throw new FileNotFoundException($"No TMDL root file (model.tmdl or database.tmdl) found in folder: {openPath}");
        }

        try
        {
            return TmdlSerializer.DeserializeDatabaseFromFolder(modelFolder);
        }
        catch (TmdlDeserializationWithReferenceErrorsException ex)
            when (ex.ResolutionErrors.Count > 0 && ex.ResolutionErrors.All(static e => e.SourceObject?.Contains("Relationship:") ?? false))
        {
            // A TMDL folder can hold a relationship whose fromColumn/toColumn was deleted. When every
            // reported error is such a relationship link, retry with unresolved links ignored; any other
            // error still surfaces from the strict pass.
            var lenient = new MetadataDeserializationOptionsBuilder(MetadataSerializationStyle.Tmdl)
                .WithoutErrorOnUnresolvedLinks()
                .GetOptions();
            // The lenient pass can still throw; its errors are not caught here.
            return TmdlSerializer.DeserializeDatabaseFromFolder(modelFolder, lenient);
        }
    }
}
