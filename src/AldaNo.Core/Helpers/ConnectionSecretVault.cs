using AldaNo.Core.Connectors;
using AldaNo.Core.Models;

namespace AldaNo.Core.Helpers;

/// <summary>
/// Keeps a <see cref="DataSourceConnection"/>'s secret property values in
/// <see cref="ICredentialService"/> instead of on the model: exported .bim files must never carry
/// a password or API key. The binding is a random <see cref="DataSourceConnection.CredentialKey"/>;
/// each secret lives under the key <c>"{CredentialKey}:{propertyName}"</c>. Values that already
/// exist as model properties are migrated into the vault and stripped.
/// </summary>
public static class ConnectionSecretVault
{
    /// <summary>Property names treated as secrets wherever a connector stores them.</summary>
    public static readonly IReadOnlySet<string> SecretPropertyNames =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Password", "ApiKey", "ApiKeyValue", "BearerToken", "ClientSecret", "AccountKey",
        };

    public static bool IsSecretProperty(string name) => SecretPropertyNames.Contains(name);

    /// <summary>
    /// Moves any secret properties embedded on the connection into the vault under the
    /// connection's <see cref="DataSourceConnection.CredentialKey"/> and removes them from the
    /// model. Returns true when anything was stripped (callers re-save the model).
    /// </summary>
    public static bool Scrub(DataSourceConnection connection, ICredentialService credentials)
    {
        bool stripped = false;
        // The keys are snapshotted with ToList because entries are removed while looping.
        foreach (var key in connection.Properties.Keys.Where(IsSecretProperty).ToList())
        {
            var value = connection.Properties[key];
            connection.Properties.Remove(key);
            stripped = true;
            // An empty secret is still stripped from the model, but nothing is vaulted and no
            // CredentialKey is created for it.
            if (string.IsNullOrEmpty(value)) continue;
            // The key is created on the first non-empty secret and reused after that, so a
            // connection's secrets share one "dsc:" plus 32-hex-digit prefix.
            connection.CredentialKey ??= $"dsc:{Guid.NewGuid():N}";
            // The vault key takes the form "{CredentialKey}:Password".
            credentials.SaveCredential(SecretKey(connection.CredentialKey, key), key, value);
        }
        return stripped;
    }

    /// <summary>
    /// Connector-facing hydration: the connection's own properties, with any secret the model
    /// didn't carry filled from the vault under its <see cref="DataSourceConnection.CredentialKey"/>.
    /// </summary>
    public static Dictionary<string, string> Hydrate(
        IReadOnlyDictionary<string, string> properties, string? credentialKey, ICredentialService credentials)
    {
        // The result is a copy, so hydrated secrets never land in the caller's dictionary or on
        // the model.
        var result = properties.ToDictionary(kv => kv.Key, kv => kv.Value);
        if (string.IsNullOrEmpty(credentialKey)) return result;
        foreach (var name in SecretPropertyNames)
        {
            // A non-empty value already in the properties wins over the vaulted one.
            if (result.TryGetValue(name, out var inPlace) && !string.IsNullOrEmpty(inPlace)) continue;
            var vaulted = credentials.GetCredential(SecretKey(credentialKey, name));
            if (vaulted != null) result[name] = vaulted.Value.Item2;
        }
        return result;
    }

    private static string SecretKey(string credentialKey, string propertyName) =>
        credentialKey + ":" + propertyName;
}
