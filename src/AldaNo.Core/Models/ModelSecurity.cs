/*
 * Holds model security data: each assignment gives one principal a permission for each
 * environment, a set groups assignments, and two records carry grant requests and pulled grants.
 */
namespace AldaNo.Core.Models;

public class ModelSecurityAssignment
{
    public ModelSecurityPrincipalType PrincipalType { get; set; }
    public string Identifier { get; set; } = "";
    /// <summary>
    /// Keyed by environment id, so an assignment holds at most one permission per environment.
    /// </summary>
    public Dictionary<Guid, ModelSecurityPermission> Environments { get; set; } = new();
}

public class ModelSecuritySet
{
    public List<ModelSecurityAssignment> Assignments { get; set; } = [];
}

public record ModelSecurityGrantRequest(string Identifier, ModelSecurityPrincipalType PrincipalType);

public record PulledModelSecurityGrant(
    string Identifier,
    ModelSecurityPrincipalType PrincipalType,
    ModelSecurityPermission Permission);
