namespace AldaNo.Core.Models;

/// <summary>
/// Where an environment publishes its model: the server or workspace, how to sign in, and the
/// database name the model lands under.
/// </summary>
public class PublishTargetConfig
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "Default";
    public WorkspaceType WorkspaceType { get; set; } = WorkspaceType.Fabric;

    /// <summary>
    /// Full XMLA URL.
    /// </summary>
    public string ServerUrl { get; set; } = "";
    public ProcessWorkspaceAuthType AuthType { get; set; }
    public string? TenantId { get; set; }
    public string? ClientId { get; set; }

    /// <summary>
    /// Name the model is published under; blank means the model's own name.
    /// </summary>
    public string? TargetDatabaseName { get; set; }

    /// <summary>
    /// Whether a database of the same name on the target is replaced.
    /// </summary>
    public bool OverwriteExisting { get; set; } = true;

    /// <summary>
    /// The connection settings as a workspace config, for the XMLA and REST calls that take one.
    /// A new object each call, so changes to it stay off this target.
    /// </summary>
    public ProcessWorkspaceConfig ToProcessWorkspaceConfig() => new()
    {
        Id = Id,
        Name = Name,
        WorkspaceType = WorkspaceType,
        ServerUrl = ServerUrl,
        AuthType = AuthType,
        TenantId = TenantId,
        ClientId = ClientId,
    };
}
