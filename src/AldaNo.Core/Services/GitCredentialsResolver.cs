using AldaNo.Core.Connectors;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.Core.Services;

/// <summary>
/// Resolves git credentials from secure storage for a given remote URL or host.
/// Credentials are stored per-host, e.g. "git:pat:github.com" or "git:ssh:github.com".
/// </summary>
public class GitCredentialsResolver
{
    private readonly ICredentialService _credentialService;

    public GitCredentialsResolver(ICredentialService credentialService)
    {
        _credentialService = credentialService;
    }

    /// <summary>
    /// Resolves credentials to use when connecting to the given remote URL, in
    /// scoping order:
    ///   1. The active project's own scoped slot (<paramref name="projectId"/>) — used when set,
    ///      so a PAT/key attached to a project is the one used for its remotes
    ///      regardless of host.
    ///   2. The host slot extracted from the URL (one credential per host for every
    ///      project that shares it).
    ///   3. Falls back to <see cref="GitAuthType.None"/> (anonymous) when neither is stored.
    /// Passing no <paramref name="projectId"/> keeps the original host-only
    /// behaviour, so existing call sites are unchanged.
    /// </summary>
    public GitCredentials Resolve(string? remoteUrl, Guid? projectId = null)
    {
        // Without a URL the project slot is not consulted either, so the result is always
        // anonymous.
        if (string.IsNullOrEmpty(remoteUrl))
            return new GitCredentials(GitAuthType.None);

        // A project slot beats the host slot even when the host also has credentials. A project
        // SSH key also beats a host PAT, because scopes are tried before auth types.
        if (projectId is {} pid)
        {
            var projectCredentials = ResolveForScope(ProjectScope(pid));
            if (projectCredentials != null) return projectCredentials;
        }

        // Local paths and unparseable URLs give no host. They end as anonymous unless a project
        // slot matched.
        var host = ExtractHost(remoteUrl);
        if (!string.IsNullOrEmpty(host))
        {
            var hostCredentials = ResolveForScope(host);
            if (hostCredentials != null) return hostCredentials;
        }

        return new GitCredentials(GitAuthType.None);
    }

    /// <summary>
    /// Looks up a PAT first (the more common auth on GitHub/ADO/Gitea), then a
    /// stored SSH key. Returns null when neither scope has anything.
    /// </summary>
    private GitCredentials? ResolveForScope(string scope)
    {
        var pat = _credentialService.GetCredential("git:pat:" + scope);
        if (pat.HasValue)
            return new GitCredentials(GitAuthType.Pat, Pat: pat.Value.Secret, Username: pat.Value.Username);

        var ssh = _credentialService.GetCredential("git:ssh:" + scope);
        // The key path sits in the username field and the passphrase in the secret field, matching
        // StoreSsh.
        if (ssh.HasValue)
            return new GitCredentials(GitAuthType.Ssh, SshKeyPath: ssh.Value.Username, SshPassphrase: ssh.Value.Secret);

        return null;
    }

    /// <summary>
    /// Stores a PAT. Pass a <paramref name="projectId"/> to attach it to that
    /// project's own slot (an explicit "for this project" choice in the
    /// picker); otherwise it lands on the host extracted from
    /// <paramref name="remoteUrlOrHost"/>, covering every project sharing it.
    /// </summary>
    public void StorePat(string remoteUrlOrHost, string pat, string? username = null, Guid? projectId = null)
    {
        // A bare host such as "github.com" yields no extracted host, so it is used as the scope
        // verbatim.
        var scope = projectId is { } pid ? ProjectScope(pid) : ExtractHost(remoteUrlOrHost) ?? remoteUrlOrHost;
        // The username defaults to "git" when none is given.
        _credentialService.SaveCredential("git:pat:" + scope, username ?? "git", pat);
    }

    /// <summary>
    /// Stores an SSH key path + optional passphrase. Pass a
    /// <paramref name="projectId"/> to attach it to that project's own slot;
    /// otherwise it lands on the host extracted from <paramref name="remoteUrlOrHost"/>.
    /// </summary>
    public void StoreSsh(string remoteUrlOrHost, string keyPath, string? passphrase = null, Guid? projectId = null)
    {
        var scope = projectId is { } pid ? ProjectScope(pid) : ExtractHost(remoteUrlOrHost) ?? remoteUrlOrHost;
        // A missing passphrase is saved as "", so Resolve hands back "" for it rather than null.
        _credentialService.SaveCredential("git:ssh:" + scope, keyPath, passphrase ?? "");
    }

    /// <summary>
    /// Removes both PAT and SSH slots for the given host.
    /// </summary>
    public void RemoveCredentials(string host)
    {
        // The host is used as given, not extracted, so pass the host the slot was stored under
        // rather than a URL.
        _credentialService.DeleteCredential("git:pat:" + host);
        _credentialService.DeleteCredential("git:ssh:" + host);
    }

    /// <summary>
    /// Removes both the PAT and SSH slots scoped to a project.
    /// </summary>
    public void RemoveProjectCredentials(Guid projectId)
    {
        var scope = ProjectScope(projectId);
        _credentialService.DeleteCredential("git:pat:" + scope);
        _credentialService.DeleteCredential("git:ssh:" + scope);
    }

    /// <summary>Credential-store scope string for a project id.</summary>
    private static string ProjectScope(Guid projectId) => $"project:{projectId:N}";

    /// <summary>
    /// Extracts the hostname from a git remote URL. Handles:
    ///  - https://github.com/org/repo.git        → github.com
    ///  - https://user@github.com/org/repo.git   → github.com
    ///  - git@github.com:org/repo.git            → github.com
    ///  - ssh://git@github.com/org/repo.git      → github.com
    /// </summary>
    public static string? ExtractHost(string? remoteUrl)
    {
        if (string.IsNullOrEmpty(remoteUrl)) return null;

        try
        {
            // HTTPS or generic URL with scheme
            if (remoteUrl.StartsWith("https://") || remoteUrl.StartsWith("http://"))
            {
                // Uri.Host drops any user@ prefix. A malformed URL makes the constructor throw,
                // and the catch below turns that into null.
                return new Uri(remoteUrl).Host;
            }

            // SCP-style SSH: git@github.com:org/repo.git
            if (remoteUrl.Contains("@") && remoteUrl.Contains(":"))
            {
                var atIdx = remoteUrl.IndexOf('@') + 1;
                var colonIdx = remoteUrl.IndexOf(':', atIdx);
                if (colonIdx > atIdx)
                    return remoteUrl[atIdx..colonIdx];
            }

            // ssh:// scheme
            if (remoteUrl.StartsWith("ssh://"))
            {
                return new Uri(remoteUrl).Host;
            }
        }
        catch
        {
            // Malformed URL — return null
        }

        return null;
    }
}
