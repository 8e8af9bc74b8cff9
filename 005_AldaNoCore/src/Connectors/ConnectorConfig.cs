namespace AldaNo.Core.Connectors;

/// <summary>
/// Configuration for a data connector.
/// </summary>
public record ConnectorConfig(
    string ConnectorType,
    Dictionary<string, string> Properties
)
{
    /// <summary>
    /// Gets a property value by key.
    /// </summary>
    public string? GetProperty(string key) =>
        Properties.TryGetValue(key, out var value) ? value : null;
}

/// <summary>
/// Describes a configuration property for a connector.
/// </summary>
public record ConnectorProperty(
    string Name,
    string DisplayName,
    ConnectorPropertyType Type,
    bool IsRequired = false,
    string? DefaultValue = null,
    IEnumerable<string>? Options = null,
    string? Description = null,
    string? DependsOn = null,
    string? DependsOnValue = null
);

/// <summary>
/// Types of connector properties for UI rendering.
/// </summary>
public enum ConnectorPropertyType
{
    /// <summary>
    /// Members take values from 0 in this order. Inserting one renumbers those after it wherever
    /// the numeric value is stored or compared.
    /// </summary>
    Text,
    ConnectionString,
    Email,
    Password,
    Number,
    Path,
    Boolean,
    Select
}
