using Microsoft.AnalysisServices.Tabular;
using AldaNo.Core.Models;

namespace AldaNo.Core.Services.Interfaces;

/// <summary>
/// Opening, saving and converting models, plus editing them through the Tabular object model.
/// </summary>
public interface IModelService
{

    /// <summary>
    /// Raised after a model is successfully saved to disk, with the saved state.
    /// </summary>
    event Action<OpenModelState>? ModelSaved;

    /// <summary>Creates a fresh model and writes its first save to disk.</summary>
    Task<OpenModelState> CreateNewModelAsync(string displayName, ModelFormat format, int compatibilityLevel = Helpers.ModelOptions.RecommendedCompatibilityLevel, string? culture = null);
    /// <summary>
    /// Loads a single .bim file.
    /// </summary>
    Task<OpenModelState> OpenBimAsync(string filePath);
    /// <summary>
    /// Loads a TMDL folder.
    /// </summary>
    Task<OpenModelState> OpenTmdlFolderAsync(string folderPath);
    /// <summary>
    /// The display name the open gives a model read from <paramref name="path"/>, a TMDL folder
    /// or a .bim file.
    /// </summary>
    string ResolveDisplayName(Database database, string path, bool isTmdl);
    /// <summary>
    /// Writes the model back to its current path.
    /// </summary>
    Task SaveAsync(OpenModelState model);
    /// <summary>
    /// Writes the model to a new path and format.
    /// </summary>
    Task SaveAsAsync(OpenModelState model, string path, ModelFormat format);

    /// <summary>Duplicates an open model as a new, independent project.</summary>
    Task<OpenModelState> DuplicateAsync(OpenModelState source, string path, ModelFormat format, string? newName = null);

    /// <summary>Converts a model on disk. Returns the destination project folder.</summary>
    Task<string> ConvertModelOnDiskAsync(string sourcePath, ModelFormat sourceFormat, string? displayName = null);

    /// <summary>Returns the folders under rootFolder that hold a model.</summary>
    IEnumerable<string> DiscoverModelsInFolder(string rootFolder);

    /// <summary>
    /// TMDL text for one TOM object.
    /// </summary>
    string SerializeObjectToTmdl(object tomObject);
    /// <summary>
    /// Full TMDL for a table.
    /// </summary>
    string SerializeTableToOfficialTmdl(Table table);
    /// <summary>
    /// Applies the TMDL text to the given object; the result reports how it went.
    /// </summary>
    TmdlApplyResult ApplyTmdlToObject(object tomObject, string tmdl);
    /// <summary>
    /// Replaces the live table's definition with the TMDL.
    /// </summary>
    TmdlApplyResult ApplyFullTableTmdl(Table liveTable, string tmdl);

    /// <summary>
    /// Adds a single-column relationship built from def.
    /// </summary>
    SingleColumnRelationship AddRelationship(Database db, RelationshipDefinition def);
    /// <summary>
    /// Finds the relationship by name.
    /// </summary>
    void UpdateRelationship(Database db, string relationshipName, RelationshipDefinition def);
    /// <summary>
    /// Deletes the relationship by name.
    /// </summary>
    void DeleteRelationship(Database db, string relationshipName);
    /// <summary>
    /// Returns the removed relationships, so the caller can report or restore them.
    /// </summary>
    IReadOnlyList<RemovedRelationshipInfo> RemoveRelationshipsForTable(Database db, string tableName);

    /// <summary>Removes relationships that no longer resolve against the model.
    /// Returns the removed entries.</summary>
    IReadOnlyList<RemovedRelationshipInfo> CleanBrokenRelationships(Database db);
    /// <summary>
    /// Adds a role with the given name.
    /// </summary>
    ModelRole AddRole(Database db, string name);
    /// <summary>
    /// Saves changes to a role.
    /// </summary>
    void UpdateRole(Database db, ModelRole role);
    /// <summary>
    /// Deletes the role by name.
    /// </summary>
    void DeleteRole(Database db, string roleName);
    /// <summary>
    /// Member names are matched within the given identity provider.
    /// </summary>
    void AddRoleMember(ModelRole role, string memberName, string identityProvider, ModelRoleMemberType memberType);
    /// <summary>
    /// Removes the member by name.
    /// </summary>
    void RemoveRoleMember(ModelRole role, string memberName);
    /// <summary>
    /// daxFilter is the DAX row filter for the table.
    /// </summary>
    void SetTableFilter(ModelRole role, string tableName, string daxFilter);
    /// <summary>
    /// Removes the table's row filter.
    /// </summary>
    void ClearTableFilter(ModelRole role, string tableName);
    /// <summary>
    /// Hides or shows the table for the role.
    /// </summary>
    void SetTableVisibility(ModelRole role, string tableName, bool hidden);
    /// <summary>
    /// Hides or shows one column for the role.
    /// </summary>
    void SetColumnVisibility(ModelRole role, string tableName, string columnName, bool hidden);
    /// <summary>
    /// Adds a perspective with the given name.
    /// </summary>
    Perspective AddPerspective(Database db, string name);
    /// <summary>
    /// selection sets which objects the perspective includes.
    /// </summary>
    void UpdatePerspective(Database db, Perspective perspective, PerspectiveSelection selection);
    /// <summary>
    /// Deletes the perspective by name.
    /// </summary>
    void DeletePerspective(Database db, string perspectiveName);
    /// <summary>
    /// Adds a culture such as en-US.
    /// </summary>
    Culture AddCulture(Database db, string cultureName);
    /// <summary>
    /// Sets one translated property of an object.
    /// </summary>
    void SetTranslation(Culture culture, MetadataObject obj, TranslatedProperty property, string value);
    /// <summary>
    /// Removes one translated property of an object.
    /// </summary>
    void ClearTranslation(Culture culture, MetadataObject obj, TranslatedProperty property);
    /// <summary>
    /// Deletes the culture and its translations.
    /// </summary>
    void DeleteCulture(Database db, string cultureName);
    /// <summary>
    /// Returns CSV bytes for the culture's translations.
    /// </summary>
    byte[] ExportTranslationsToCsv(Database db, string cultureName);
    /// <summary>
    /// Reads translations for the culture from the CSV stream.
    /// </summary>
    void ImportTranslationsFromCsv(Database db, string cultureName, Stream csvStream);
}
