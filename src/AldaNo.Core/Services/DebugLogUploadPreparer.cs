using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AldaNo.Core.Helpers;
using AldaNo.Core.Models;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.Core.Services;

/// <summary>
/// Collects the names only the running app knows — signed-in accounts, workspace URLs and
/// tenant IDs, the open file paths, data-source endpoints — and hands them to
/// <see cref="DebugLogAnonymizer"/>.
/// </summary>
public class DebugLogUploadPreparer
{
    public DebugLogUploadPreparer(
        DebugLogService debugLog,
        ISettingsService settings,
        ModelSessionService session,
        IEnvironmentService environments,
        IAuthService auth)
    {
        _debugLog = debugLog;
        _settings = settings;
        _session = session;
        _environments = environments;
        _auth = auth;
    }

    /// <summary>
    /// The clean log with every known name replaced by its ID, plus the ID-to-name map.
    /// Nothing is uploaded here and nothing is stored outside the returned object.
    /// </summary>
    public async Task<AnonymizedLog> PrepareAsync(CancellationToken ct = default)
    {
        var names = new List<KnownName>();

        try
        {
            // Each account contributes its username and, when present, its display name and tenant
            // ID.
            foreach (var account in await _auth.GetSignedInAccountsAsync(ct))
            {
                names.Add(new KnownName("account", account.Username));
                if (account.DisplayName is { } displayName)
                    names.Add(new KnownName("account", displayName));
                if (account.TenantId is { } tenantId)
                    names.Add(new KnownName("tenant", tenantId));
            }
        }
        catch (Exception ex)
        {
            // Anonymization is a privacy measure — losing the account list must not silently
            // stop masking, so the rest of the names below still go in.
            _debugLog.LogWarning("DebugLogUpload",
                "Could not list signed-in accounts for name replacement: " + ex.Message, ex.ToString());
        }

        // Collected after the accounts so these names are added even when account listing fails.
        names.AddRange(CollectKnownNames());

        // Only the clean export is anonymized, so masking of model data happens first and name
        // replacement runs on top.
        return DebugLogAnonymizer.Anonymize(_debugLog.ExportCleanLogs(), names);
    }

    /// <summary>
    /// Everything this instance can name from its own state.
    /// </summary>
    public IEnumerable<KnownName> CollectKnownNames()
    {
        // The sequence is lazy: settings, sessions and environments are read when it is
        // enumerated, not when it is called.
        var settings = _settings.Settings;
        foreach (var workspace in settings.ProcessWorkspaces)
            foreach (var name in FromWorkspace(workspace.ServerUrl, workspace.TenantId, workspace.ClientId))
                yield return name;

        if (!string.IsNullOrWhiteSpace(settings.GitUserEmail))
            yield return new KnownName("account", settings.GitUserEmail);

        foreach (var model in _session.OpenModels)
        {
            if (model.FilePath is { } path)
                yield return new KnownName("path", path);

            if (model.ProcessWorkspace is { } workspace)
                foreach (var name in FromWorkspace(workspace.ServerUrl, workspace.TenantId, workspace.ClientId))
                    yield return name;

            // A null environment result is treated as having no profiles.
            foreach (var profile in _environments.GetEnvironments(model)?.Profiles ?? new List<EnvironmentProfile>())
            {
                if (profile.PublishTarget is { } target)
                {
                    foreach (var name in FromWorkspace(target.ServerUrl, null, null))
                        yield return name;
                    if (target.TargetDatabaseName is { } database)
                        yield return new KnownName("database", database);
                }

                // Each data-source property value is named after the role its key
                // indicates; credentials are skipped.
                foreach (var source in profile.DataSources.Values)
                    foreach (var (key, value) in source.Properties)
                        if (KindForProperty(key) is { } kind)
                            yield return new KnownName(kind, value);
            }
        }

        // The local user profile path, user name and machine name
        yield return new KnownName("path", Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
        // The user name and machine name are always included, even when other sources yield
        // nothing.
        yield return new KnownName("account", Environment.UserName);
        yield return new KnownName("machine", Environment.MachineName);
    }

    private static readonly string[] ServerKeys = { "server", "endpoint", "host", "url", "account", "workspace", "lakehouse", "warehouse" };
    private static readonly string[] DatabaseKeys = { "database", "catalog" };
    private static readonly string[] SecretKeys = { "password", "secret", "token", "key", "connectionstring" };

    private readonly DebugLogService _debugLog;
    private readonly ISettingsService _settings;
    private readonly ModelSessionService _session;
    private readonly IEnvironmentService _environments;
    private readonly IAuthService _auth;

    /// <summary>
    /// The name category for a data-source property value, or <c>null</c> when the property
    /// is a credential that must not be named.
    /// </summary>
    public static string? KindForProperty(string key)
    {
        // Matching uses case-insensitive substrings, so "ServerName" and "AccountKey" both match.
        // Secret keys are checked first, so "AccountKey" is skipped as a credential rather than
        // named a server.
        var k = key.ToLowerInvariant();
        if (SecretKeys.Any(k.Contains))
            return null;
        // Database keys are checked before server keys, so a key containing both, such as
        // "DatabaseServer", is named "database".
        if (DatabaseKeys.Any(k.Contains))
            return "database";
        if (ServerKeys.Any(k.Contains))
            return "server";
        if (k.Contains("tenant"))
            return "tenant";
        return null;
    }

    /// <summary>
    /// The last path segment of a server URL (a workspace for "/myorg/" URLs, otherwise a
    /// server; a value without a scheme is named as a server whole), the tenant ID and the
    /// client ID of one resource. Missing entries are skipped — the rest still lands.
    /// </summary>
    public static IEnumerable<KnownName> FromWorkspace(string? serverUrl, string? tenantId, string? clientId)
    {
        if (!string.IsNullOrWhiteSpace(serverUrl))
        {
            // Trailing slashes are removed so the last segment is the name, not empty.
            var trimmed = serverUrl.Trim().TrimEnd('/');
            var schemeEnd = trimmed.IndexOf("://", StringComparison.Ordinal);
            if (schemeEnd > 0)
            {
                var lastSlash = trimmed.LastIndexOf('/');
                var workspace = lastSlash > schemeEnd + 2
                    ? Uri.UnescapeDataString(trimmed[(lastSlash + 1)..])
                    : null;
                if (!string.IsNullOrWhiteSpace(workspace))
                    yield return new KnownName(
                        trimmed.Contains("/myorg/", StringComparison.OrdinalIgnoreCase) ? "workspace" : "server",
                        workspace!);
            }
            else
            {
                // A value without "://" counts as a server name in full, for example a plain host
                // name.
                yield return new KnownName("server", trimmed);
            }
        }

        if (!string.IsNullOrWhiteSpace(tenantId))
            yield return new KnownName("tenant", tenantId!);
        if (!string.IsNullOrWhiteSpace(clientId))
            yield return new KnownName("id", clientId!);
    }
}
