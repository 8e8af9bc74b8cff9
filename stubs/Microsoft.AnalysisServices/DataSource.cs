// Stand-in for the Tabular Object Model (Microsoft.AnalysisServices), which is not served here: only the members AldaNo calls.
namespace Microsoft.AnalysisServices.Tabular;

/// <summary>A data source of the model.</summary>
public abstract class DataSource : NamedMetadataObject { }

/// <summary>A data source given by a provider connection string.</summary>
public class ProviderDataSource : DataSource
{
    public string? ConnectionString { get; set; }
}

/// <summary>A data source given by a protocol, an address and a credential (Power Query style).</summary>
public class StructuredDataSource : DataSource
{
    public ConnectionDetails ConnectionDetails { get; set; } = new();
    public Credential? Credential { get; set; }
}

public sealed class DataSourceCollection : NamedMetadataObjectCollection<DataSource>
{
    internal DataSourceCollection(MetadataObject owner) : base(owner) { }
}

/// <summary>The protocol and address of a structured data source.</summary>
public class ConnectionDetails : IDeepCopy
{
    public string? Protocol { get; set; }
    public ConnectionAddress Address { get; set; } = new();
    object IDeepCopy.Copy() => new ConnectionDetails { Protocol = Protocol, Address = (ConnectionAddress)((IDeepCopy)Address).Copy() };
}

/// <summary>The address part of connection details.</summary>
public class ConnectionAddress : IDeepCopy
{
    public string? Server { get; set; }
    public string? Database { get; set; }
    object IDeepCopy.Copy() => MemberwiseClone();
}

/// <summary>The credential of a structured data source: named properties, some of them well known.</summary>
public class Credential : IDeepCopy, IEnumerable<KeyValuePair<string, object?>>
{
    private readonly Dictionary<string, object?> properties = new(StringComparer.OrdinalIgnoreCase);

    public object? this[string key]
    {
        get => properties.GetValueOrDefault(key);
        set { if (value is null) properties.Remove(key); else properties[key] = value; }
    }

    public string? AuthenticationKind { get => this[nameof(AuthenticationKind)] as string; set => this[nameof(AuthenticationKind)] = value; }
    public string? Username { get => this[nameof(Username)] as string; set => this[nameof(Username)] = value; }
    public string? Password { get => this[nameof(Password)] as string; set => this[nameof(Password)] = value; }

    public IEnumerator<KeyValuePair<string, object?>> GetEnumerator() => properties.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    object IDeepCopy.Copy()
    {
        var copy = new Credential();
        foreach (var (key, value) in properties) copy.properties[key] = value;
        return copy;
    }
}

/// <summary>A shared expression of the model (a Power Query query or parameter).</summary>
public class NamedExpression : NamedMetadataObject
{
    public ExpressionKind Kind { get; set; }
    public string? Expression { get; set; }
}

public sealed class NamedExpressionCollection : NamedMetadataObjectCollection<NamedExpression>
{
    internal NamedExpressionCollection(MetadataObject owner) : base(owner) { }
}

/// <summary>A DAX user-defined function of the model.</summary>
public class Function : NamedMetadataObject
{
    public string? Expression { get; set; }
}

public sealed class FunctionCollection : NamedMetadataObjectCollection<Function>
{
    internal FunctionCollection(MetadataObject owner) : base(owner) { }
}
