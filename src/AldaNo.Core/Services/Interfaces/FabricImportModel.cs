namespace AldaNo.Core.Services.Interfaces;

/// <summary>
/// Import Fabric Semantic Models using Fabric API REST calls
/// </summary>
public record FabricImportModel(Guid Id, string Name, string Description, DateTimeOffset? ModifiedDateTime);
