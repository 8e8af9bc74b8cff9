using Microsoft.AnalysisServices.Tabular;
using AldaNo.Core.Models;

namespace AldaNo.Core.Helpers;

/// <summary>
/// Builds the <see cref="DataSource"/> a deploy target needs. Sources with a server or SQL endpoint are
/// StructuredDataSources (tds address plus a credential for the auth type); everything else is a
/// ProviderDataSource carrying the literal connection string.
/// </summary>
public static class ModelDataSourceFactory
{
    /// <summary>Create a DataSource for a model connection, given its connector type and properties.</summary>
    public static DataSource Create(string name, string connectorType, IReadOnlyDictionary<string, string> properties)
    {
        // Server is preferred over SqlEndpoint when both are non-empty.
        var server = First(properties, "Server", "SqlEndpoint");
        var database = properties.GetValueOrDefault("Database");

        // Any non-empty server makes a tds structured source whatever the connector type, so
        // PostgreSQL and Snowflake properties land here too.
        if (!string.IsNullOrEmpty(server))
        {
            var ds = new StructuredDataSource
            {
                Name = name,
                ConnectionDetails = new ConnectionDetails { Protocol = "tds" },
            };
            ds.ConnectionDetails.Address.Server = server;
            if (!string.IsNullOrEmpty(database)) ds.ConnectionDetails.Address.Database = database;
            // Any auth type other than Windows or SQL gets an Entra (OAuth2) credential.
            ds.Credential = CredentialFor(properties.GetValueOrDefault("AuthType"),
                                          properties.GetValueOrDefault("Username"),
                                          null);
            // Record the per-source deploy decision derived from the auth type.
            SetDeployAuthKind(ds, DataSourceAuthKind.FromAuthType(properties.GetValueOrDefault("AuthType")));
            return ds;
        }

        var connectionString = properties.GetValueOrDefault("ConnectionString");
        if (string.IsNullOrEmpty(connectionString))
        {
            connectionString = string.Join(";", properties.Select(p => $"{p.Key}={p.Value}"));
        }
        return new ProviderDataSource { Name = name, ConnectionString = connectionString };
    }

    /// <summary>
    /// Give every tds structured source that has no authentication kind an OAuth2 credential, so it
    /// is not left at <c>None</c> when mapping or applying. Returns how many sources were changed.
    /// </summary>
    public static int EnsureCloudCredentials(Microsoft.AnalysisServices.Tabular.Model? model)
    {
        if (model is null) return 0;
        var engaged = 0;
        foreach (var ds in model.DataSources)
        {
            // Only tds structured sources are touched; provider sources and other protocols keep
            // whatever credential they have.
            if (ds is not StructuredDataSource { ConnectionDetails.Protocol: "tds" } sql) continue;
            // An existing kind of any value, including ServiceAccount, is never overwritten, so
            // calling this twice changes nothing the second time.
            if (!string.IsNullOrEmpty(sql.Credential?.AuthenticationKind)) continue;
            sql.Credential = new Credential { AuthenticationKind = "OAuth2" };
            engaged++;
        }
        return engaged;
    }

    /// <summary>
    /// Record (or clear) the per-source deploy decision as an annotation: a Fabric-managed kind is
    /// stored on the source, anything else removes the annotation.
    /// </summary>
    public static void SetDeployAuthKind(DataSource ds, string? resolvedKind)
    {
        var existing = ds.Annotations.Find("SME_DeployAuthKind");
        // Null or non-Fabric kinds remove the annotation, so a source switched back to a regular
        // auth type doesn't keep a stale decision.
        if (DataSourceAuthKind.IsFabricManaged(resolvedKind))
        {
            if (existing is not null) existing.Value = resolvedKind!;
            else ds.Annotations.Add(new Annotation { Name = "SME_DeployAuthKind", Value = resolvedKind! });
        }
        else if (existing is not null)
        {
            ds.Annotations.Remove(existing);
        }
    }

    public static Credential CredentialFor(string? authType, string? username = null, string? password = null)
    {
        // Matching is exact and case-sensitive; "sqlauth" or null falls to OAuth2.
        switch (authType)
        {
            case "WindowsAuth":
                return new Credential { AuthenticationKind = "ServiceAccount" };
            case "SqlAuth":
            {
                var cred = new Credential { AuthenticationKind = "UsernamePassword" };
                if (!string.IsNullOrEmpty(username)) cred.Username = username;
                if (!string.IsNullOrEmpty(password)) cred.Password = password;
                return cred;
            }
            default:
                // Entra ID MFA and any cloud/SSO flow.
                return new Credential { AuthenticationKind = "OAuth2" };
        }
    }

    private static string? First(IReadOnlyDictionary<string, string> properties, params string[] keys)
    {
        foreach (var key in keys)
            if (properties.TryGetValue(key, out var v) && !string.IsNullOrEmpty(v)) return v;
        return null;
    }
}
