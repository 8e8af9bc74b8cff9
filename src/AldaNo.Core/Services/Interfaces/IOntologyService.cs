/*
 * Manages ontology documents kept as files under a project folder: list, load, save, create,
 * rename, duplicate and delete. Create and duplicate return the document together with its new
 * file path, and rename returns the new path.
 */
using AldaNo.Core.Models.Ontology;

namespace AldaNo.Core.Services.Interfaces;

public interface IOntologyService
{
    IReadOnlyList<OntologyInfo> List(string projectFolder);
    OntologyDocument Load(string filePath);
    Task SaveAsync(OntologyDocument doc, string filePath, CancellationToken ct = default);

    Task<(OntologyDocument doc, string filePath)> CreateAsync(
        string projectFolder, string name, CancellationToken ct = default);

    /// <summary>Renames an ontology file. Returns the new path.</summary>
    Task<string> RenameAsync(string filePath, string newName, CancellationToken ct = default);

    Task<(OntologyDocument doc, string filePath)> DuplicateAsync(
        string filePath, string newName, CancellationToken ct = default);

    void Delete(string filePath);
    string GetPathForName(string projectFolder, string name);
}
