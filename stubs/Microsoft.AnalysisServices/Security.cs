// Stand-in for the Tabular Object Model (Microsoft.AnalysisServices), which is not served here: only the members AldaNo calls.
namespace Microsoft.AnalysisServices.Tabular;

/// <summary>A security role: members and per-table permissions.</summary>
public class ModelRole : NamedMetadataObject
{
    public ModelRole()
    {
        Members = new ModelRoleMemberCollection(this);
        TablePermissions = new TablePermissionCollection(this);
    }

    public Model? Model => Parent as Model;
    public ModelPermission ModelPermission { get; set; }
    public ModelRoleMemberCollection Members { get; }
    public TablePermissionCollection TablePermissions { get; }
}

public sealed class ModelRoleCollection : NamedMetadataObjectCollection<ModelRole>
{
    internal ModelRoleCollection(MetadataObject owner) : base(owner) { }
}

/// <summary>A member of a role.</summary>
public abstract class ModelRoleMember : NamedMetadataObject
{
    public string MemberName { get => Name; set => Name = value; }
}

/// <summary>A Windows user or group.</summary>
public class WindowsModelRoleMember : ModelRoleMember { }

/// <summary>A user or group of an external identity provider (Entra ID).</summary>
public class ExternalModelRoleMember : ModelRoleMember
{
    public string? IdentityProvider { get; set; }
}

public sealed class ModelRoleMemberCollection : NamedMetadataObjectCollection<ModelRoleMember>
{
    internal ModelRoleMemberCollection(MetadataObject owner) : base(owner) { }
}

/// <summary>A role's permission on one table: a row filter and column permissions.</summary>
public class TablePermission : NamedMetadataObject
{
    public TablePermission() => ColumnPermissions = new ColumnPermissionCollection(this);

    public Table? Table { get; set; }
    public string? FilterExpression { get; set; }
    public MetadataPermission MetadataPermission { get; set; }
    public ColumnPermissionCollection ColumnPermissions { get; }
}

public sealed class TablePermissionCollection : NamedMetadataObjectCollection<TablePermission>
{
    internal TablePermissionCollection(MetadataObject owner) : base(owner) { }
}

/// <summary>A role's permission on one column.</summary>
public class ColumnPermission : NamedMetadataObject
{
    public Column? Column { get; set; }
    public MetadataPermission MetadataPermission { get; set; }
}

public sealed class ColumnPermissionCollection : NamedMetadataObjectCollection<ColumnPermission>
{
    internal ColumnPermissionCollection(MetadataObject owner) : base(owner) { }
}
