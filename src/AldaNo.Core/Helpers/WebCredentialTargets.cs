namespace AldaNo.Core.Helpers;

/// <summary>
/// Pure selection of which web datasources can be credentialed as anonymous and which need a
/// credential set manually.
///
/// Each datasource is matched to the connection with the most specific base URL it falls under;
/// that connection's auth type decides the group. Kept free of the backend and the model types so
/// the decision is testable without either.
/// </summary>
public static class WebCredentialTargets
{
    /// <param name="DatasourceType">e.g. Web, Sql, OData — only Web datasources are selected.</param>
    /// <param name="Url">The datasource's URL, matched against the connections' base URLs.</param>
    public record Datasource(string DatasourceType, string? Url, string? DatasourceId, string? GatewayId);

    /// <summary>
    /// Web datasources split by the auth type of the connection they belong to.
    /// </summary>
    public record Selection(
        IReadOnlyList<Datasource> Anonymous,
        IReadOnlyList<Datasource> NeedsManualCredential);

    public static Selection Select(IEnumerable<Datasource> datasources, IReadOnlyList<(string Url, string AuthType)> connections)
    {
        var anonymous = new List<Datasource>();
        var manual = new List<Datasource>();

        foreach (var ds in datasources)
        {
            if (!string.Equals(ds.DatasourceType, "Web", StringComparison.OrdinalIgnoreCase))
                continue;
            // Datasources without an id, a gateway or a URL cannot be credentialed, so they are
            // left out of both groups.
            if (ds.DatasourceId == null || ds.GatewayId == null || string.IsNullOrEmpty(ds.Url))
                continue;

            // The most specific (longest) connection whose URL prefixes this datasource's URL wins.
            var auth = connections
                .Where(c => !string.IsNullOrEmpty(c.Url) && IsUnder(ds.Url, c.Url))
                .OrderByDescending(c => c.Url.Length)
                .Select(c => c.AuthType)
                .FirstOrDefault();
            // A datasource under no known connection is left out of both groups rather than
            // defaulted to one.
            if (auth == null)
                continue;

            if (WebSourceParameters.IsAnonymous(auth))
                anonymous.Add(ds);
            else
                manual.Add(ds);
        }

        return new Selection(anonymous, manual);
    }

    // A URL is under a base URL when they are equal, or it continues the base as a path or query,
    // so a sibling that merely shares a prefix does not match.
    private static bool IsUnder(string url, string baseUrl)
    {
        var b = baseUrl.TrimEnd('/');
        return url.TrimEnd('/').Equals(b, StringComparison.OrdinalIgnoreCase)
            || url.StartsWith(b + "/", StringComparison.OrdinalIgnoreCase)
            || url.StartsWith(b + "?", StringComparison.OrdinalIgnoreCase);
    }
}
