using Microsoft.AnalysisServices.Tabular;
using AldaNo.Core.Models;

namespace AldaNo.Core.Helpers;

/// <summary>
/// Binds a <c>structured</c> data source's credential <c>AccessToken</c> property with a
/// per-user Entra token, for sources where the server has no sign-in bound and reports
/// the access token as missing.
/// </summary>
public static class OAuth2AccessTokenBinder
{
    /// <summary>
    /// Scope for a SQL data source's Entra credential.
    /// </summary>
    public static readonly string[] SqlScopes = ["https://database.windows.net//.default"];

    /// <summary>Scope for an ADLS Gen2-compatible store (OneLake) credential.</summary>
    public static readonly string[] StorageScopes = ["https://storage.azure.com/.default"];

    /// <summary>
    /// The credential scope for a data source this binder can bind, or <c>null</c> — a SQL
    /// source when <paramref name="bindSql"/> is set, or a OneLake data lake endpoint when
    /// <paramref name="bindOneLake"/> is set.
    /// </summary>
    public static string[]? ScopesFor(string? datasourceType, string? url, bool bindSql, bool bindOneLake)
    {
        // Both the type names and the OneLake host check ignore case; bindSql gates SQL and
        // bindOneLake gates the lake scope independently.
        if (bindSql && string.Equals(datasourceType, "Sql", StringComparison.OrdinalIgnoreCase))
        {
            return SqlScopes;
        }
        // A null url fails the host check through the "== true" comparison instead of throwing.
        if (bindOneLake
            && string.Equals(datasourceType, "AzureDataLakeStorage", StringComparison.OrdinalIgnoreCase)
            && url?.Contains("onelake.dfs.fabric.microsoft.com", StringComparison.OrdinalIgnoreCase) == true)
        {
            return StorageScopes;
        }
        return null;
    }

    /// <summary>
    /// The model's structured SQL (<c>tds</c>) data sources with an OAuth2 credential,
    /// excluding Fabric-managed sources (see <see cref="DataSourceAuthKind.IsFabricManaged"/> —
    /// the marker rides in the <c>SME_DeployAuthKind</c> annotation).
    /// <paramref name="workingModelDeploy"/> lifts that exclusion.
    /// </summary>
    public static IReadOnlyList<StructuredDataSource> FindBindableSources(
        Microsoft.AnalysisServices.Tabular.Model model, bool workingModelDeploy = false)
    {
        // The tds protocol and OAuth2 kind are compared case-sensitively, so only exact spellings
        // are picked up.
        return [.. model.DataSources.OfType<StructuredDataSource>()
            .Where(ds => ds.ConnectionDetails?.Protocol == "tds"
                && ds.Credential?.AuthenticationKind == "OAuth2"
                && (workingModelDeploy || !DataSourceAuthKind.IsFabricManaged(
                    ds.Annotations.Find("SME_DeployAuthKind")?.Value)))];
    }

    /// <summary>
    /// Sets each source's <c>AccessToken</c> credential property to
    /// <paramref name="accessToken"/>. Returns the count bound.
    /// </summary>
    public static int Bind(IEnumerable<StructuredDataSource> sources, string accessToken)
    {
        // Every source passed in is counted, so the result equals the number of items enumerated.
        int count = 0;
        foreach (var sds in sources)
        {
            // Assignment overwrites any token already present on the credential.
            sds.Credential["AccessToken"] = accessToken;
            count++;
        }
        return count;
    }

    /// <summary>
    /// True when the exception reports a credential missing its <c>AccessToken</c> property.
    /// </summary>
    public static bool IsMissingAccessTokenError(Exception ex) =>
        ex.Message.Contains("credential is missing a required property", StringComparison.OrdinalIgnoreCase)
        && ex.Message.Contains("AccessToken", StringComparison.OrdinalIgnoreCase);

    /// <summary>User-facing hint when no sign-in is bound for a SQL data source.</summary>
    public const string MissingAccessTokenMessage =
        "The server has no sign-in bound for this SQL data source. For Power BI-hosted models, "
        + "bind credentials once in the service (semantic model Settings → Data source credentials) "
        + "— a republish from this app also binds them automatically. For SSAS/Azure AS working "
        + "servers the app binds your sign-in per run; see the debug log for why that didn't "
        + "happen (usually a cancelled or unavailable Microsoft Entra sign-in).";
}
