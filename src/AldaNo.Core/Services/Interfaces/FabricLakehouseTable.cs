namespace AldaNo.Core.Services.Interfaces;

/// <summary>Represents a table within a Fabric Lakehouse.</summary>
public record FabricLakehouseTable(
    string Name,
    string Type,
    string Format,
    string Location);
