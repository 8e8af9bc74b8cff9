namespace AldaNo.Core.Services.Interfaces;

/// <summary>
/// A Fabric workspace offered for import. Not the Git-connected
/// <see cref="AldaNo.Core.Services.Fabric.FabricWorkspace"/> of the Fabric API.
/// </summary>
public record FabricWorkspace(Guid Id, string Name, string? Description, string Type);
