namespace AldaNo.Core.Models;

/// <summary>
/// Identifies the credential strategy for a cloud data source connection.
/// </summary>
public static class DataSourceAuthKind
{
    public const string OAuth2 = "OAuth2";
    public const string ServicePrincipal = "ServicePrincipal";
    public const string WorkspaceIdentity = "WorkspaceIdentity";

    /// <summary>
    /// These display strings contain spaces, and FromAuthType matches them exactly, so a different
    /// case or spacing maps to OAuth2.
    /// </summary>
    public const string ServicePrincipalAuthType = "Service Principal";
    public const string WorkspaceIdentityAuthType = "Workspace Identity";

    /// <summary>
    /// Annotation name that records a deployed data source's auth choice.
    /// </summary>
    public const string Annotation = "SME_DeployAuthKind";

    /// <summary>
    /// Maps auth-type display strings to the annotation's own value vocabulary.
    /// Anything else falls through to OAuth2.
    /// </summary>
    public static string FromAuthType(string authType) => authType switch
    {
        ServicePrincipalAuthType => ServicePrincipal,
        WorkspaceIdentityAuthType => WorkspaceIdentity,
        _ => OAuth2,
    };

    /// <summary>
    /// Only these two values count; OAuth2 and any unrecognised string return false.
    /// </summary>
    public static bool IsFabricManaged(string deployKind) =>
        deployKind == ServicePrincipal || deployKind == WorkspaceIdentity;

    /// <summary>
    /// Both managed kinds collapse to ServicePrincipal, so WorkspaceIdentity never comes out of
    /// this.
    /// </summary>
    public static string WireCredentialKind(string deployKind) =>
        IsFabricManaged(deployKind) ? ServicePrincipal : OAuth2;
}
