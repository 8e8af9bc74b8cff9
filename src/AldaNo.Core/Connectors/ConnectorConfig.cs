namespace AldaNo.Core.Connectors;

/// <summary>
/// Configuration for a data connector.
/// </summary>
public record ConnectorConfig(
    string ConnectorType,
    Dictionary<string, string> Properties
)
{
    /// <summary>An empty config: no connector type and no properties.</summary>
    public ConnectorConfig() : this("", new Dictionary<string, string>())
    {
    }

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
)
{
    /// <summary>
    /// The form the connectors declare their fields in: the help text (or, without one, the
    /// placeholder) is shown as <see cref="Description"/>, and the field shows only while
    /// <paramref name="ShowWhenProperty"/> holds <paramref name="ShowWhenValue"/>.
    /// </summary>
    public ConnectorProperty(string Name, string DisplayName, ConnectorPropertyType Type, bool Required,
        string? DefaultValue = null, IEnumerable<string>? Options = null, string? HelpText = null,
        string? Placeholder = null, string? ShowWhenProperty = null, string? ShowWhenValue = null)
        : this(Name, DisplayName, Type, Required, DefaultValue, Options, HelpText ?? Placeholder, ShowWhenProperty, ShowWhenValue)
    {
    }
}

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
