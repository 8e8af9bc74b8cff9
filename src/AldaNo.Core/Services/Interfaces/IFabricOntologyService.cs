/*
 * Fabric ontology items: list the items in a workspace, read one item's full definition, create an
 * item from a definition, and replace an existing item's definition. Each call is scoped by
 * workspace id, and the get and update calls also take the ontology id.
 */
using AldaNo.Core.Models.FabricOntology;

namespace AldaNo.Core.Services.Interfaces;

/// <summary>
/// Read/write surface for Fabric ontology items.
/// </summary>
public interface IFabricOntologyService
{
    Task<IReadOnlyList<FabricOntologyItem>> ListAsync(Guid workspaceId, CancellationToken ct = default);
    Task<FabricOntology> GetDefinitionAsync(Guid workspaceId, Guid ontologyId, CancellationToken ct = default);
    Task<FabricOntologyItem> CreateAsync(Guid workspaceId, FabricOntology ontology, CancellationToken ct = default);
    Task UpdateDefinitionAsync(Guid workspaceId, Guid ontologyId, FabricOntology ontology, CancellationToken ct = default);
}
