/*
 * Defines environment profiles, each with a name, a colour, an optional publish target and data
 * source connections keyed by string. These profiles are grouped into a set that records the
 * active profile id. EnvironmentMeta keeps only the active id and an ordered list of profile ids.
 */
namespace AldaNo.Core.Models;

public class EnvironmentProfile
{
    /// <summary>
    /// Each new instance gets a fresh Guid, which a setter can replace with a stored id.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "Development";
    public string IconColor { get; set; } = "Blue";
    public string? Description { get; set; }

    public PublishTargetConfig? PublishTarget { get; set; }
    public Dictionary<string, DataSourceConnection> DataSources { get; set; } = new();

    public bool IsDefault { get; set; }

    public EnvironmentMode Mode { get; set; }
}

public class DataSourceConnection
{
    public string ConnectorType { get; set; } = "";
    public Dictionary<string, string> Properties { get; set; } = new();
    public string? CredentialKey { get; set; }
}

public class EnvironmentProfileSet
{
    public Guid? ActiveProfileId { get; set; }
    public List<EnvironmentProfile> Profiles { get; set; } = new();
}

public class EnvironmentMeta
{
    public Guid? ActiveProfileId { get; set; }
    public List<Guid> ProfileOrder { get; set; } = new();
}
