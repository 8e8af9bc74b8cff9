/*
 * Wraps MSAL public-client sign-in behind IAuthService using two client applications: the main one
 * for general API tokens and signed-in account management, and a separate one used only for Power
 * BI-audience XMLA tokens. Token requests go through GetTokenAsync or GetXmlaTokenAsync. Both
 * merge concurrent callers that share a scope-and-account key, try silent acquisition against the
 * resolved cached account, and fall back to interactive sign-in; the main app falls back again to
 * device code when no custom web UI is set. _currentMsalAccount is the shared session state: it is
 * loaded from the cache at construction, replaced by each main interactive or device-code sign-in,
 * and cleared or reassigned on sign-out, with AuthStateChanged raised after those changes.
 * Sign-out and account switching also purge matching accounts from the XMLA cache, so its next
 * interactive fallback starts fresh.
 */
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensibility;
using Microsoft.Extensions.Logging;
using AldaNo.Core.Services.Interfaces;
using IIdentityClientAccount = Microsoft.Identity.Client.IAccount;
using AuthClientAccount = AldaNo.Core.Services.Interfaces.AuthAccount;

namespace AldaNo.Core.Services;

public class AuthService : IAuthService
{
    /// <summary>
    /// Default scope bundle for the main app; SignInAsync without scopes, SwitchAccountAsync and
    /// AddAccountAsync all sign in with it.
    /// </summary>
    public static readonly string[] DefaultScopes = ["https://api.fabric.microsoft.com/.default"];
    /// <summary>
    /// Holds the same value as XmlaScopes, but when passed to GetTokenAsync it is acquired on the
    /// main app and its cache, not on the XMLA app.
    /// </summary>
    public static readonly string[] PowerBiScopes = ["https://analysis.windows.net/powerbi/api/.default"];

    /// <summary>
    /// Client id of the dedicated MSAL application used for Power BI-audience
    /// (XMLA) tokens. Those tokens live in a separate MSAL token cache.
    /// </summary>
    internal const string XmlaClientId = "7f67af8a-fedc-4b08-8b4e-37c4d127b6cf";
    /// <summary>
    /// Used only with _xmlaApp, in both its silent and interactive calls.
    /// </summary>
    private static readonly string[] XmlaScopes = ["https://analysis.windows.net/powerbi/api/.default"];

    /// <summary>Default public client id used when none is supplied.</summary>
    private const string DefaultClientId = "1950a258-227b-4e31-a9cf-717495945fc2";
    /// <summary>
    /// Multi-tenant authority for work or school accounts, used by both apps unless the constructor
    /// receives another authority.
    /// </summary>
    private const string DefaultAuthority = "https://login.microsoftonline.com/organizations";

    /// <summary>
    /// Not readonly because SetRedirectUri replaces it with a rebuilt app.
    /// </summary>
    private IPublicClientApplication _app;
    private readonly ILogger<AuthService> _logger;
    private readonly DebugLogService _debugLog;
    private readonly string _clientId;
    private readonly string _authority;

    // A SEPARATE MSAL client dedicated to PBI-audience (XMLA) tokens
    // (XmlaClientId). Its token cache is isolated from the Fabric one.
    private IPublicClientApplication _xmlaApp;

    /// <summary>
    /// Callback to display device code authentication instructions.
    /// Set this before calling SignInWithDeviceCodeAsync.
    /// </summary>
    public Func<DeviceCodeResult, Task>? DeviceCodeCallback { get; set; }

    /// <summary>
    /// Optional custom web UI for interactive authentication.
    /// When set, MSAL delegates browser interaction to this implementation.
    /// </summary>
    public ICustomWebUi? CustomWebUi { get; set; }

    // Single-flight: concurrent refreshes for the same scope bundle share one
    // MSAL acquisition instead of racing each other on the shared token cache.
    private readonly SemaphoreSlim _authLock = new(1, 1);
    /// <summary>
    /// Keyed by the sorted scope list plus AccountKey, or by "xmla|" plus AccountKey for XMLA
    /// requests; read and written only while _authLock is held.
    /// </summary>
    private readonly Dictionary<string, Task<AuthResult>> _pendingTokenRequests = new();

    /// <summary>
    /// A null clientId or authority falls back to the defaults; both MSAL apps share the same
    /// authority.
    /// </summary>
    public AuthService(ILogger<AuthService> logger, DebugLogService debugLog, string? clientId = null, string? authority = null)
    {
        _logger = logger;
        _debugLog = debugLog;
        _clientId = clientId ?? DefaultClientId;
        _authority = authority ?? DefaultAuthority;
        _app = BuildMsalApp(_clientId, _authority, null);
        _xmlaApp = BuildMsalApp(XmlaClientId, _authority, null);
        // Started without awaiting, so IsAuthenticated and CurrentAccount can read null until the
        // cached-account load finishes; its errors are caught and logged inside.
        _ = TryLoadCachedAccountAsync();
    }

    /// <summary>
    /// Rebuilds both MSAL apps with the given redirect URI, then reloads the current account from
    /// the rebuilt main app, again without awaiting.
    /// </summary>
    public void SetRedirectUri(string redirectUri)
    {
        _app = BuildMsalApp(_clientId, _authority, redirectUri);
        _xmlaApp = BuildMsalApp(XmlaClientId, _authority, redirectUri);
        _ = TryLoadCachedAccountAsync();
    }

    /// <summary>
    /// The true argument to WithAuthority asks MSAL to validate the authority; without a redirect
    /// URI, MSAL's platform default is used.
    /// </summary>
    private static IPublicClientApplication BuildMsalApp(string clientId, string authority, string? redirectUri)
    {
        var builder = PublicClientApplicationBuilder
            .Create(clientId)
            .WithAuthority(authority, true);

        if (redirectUri != null)
            builder = builder.WithRedirectUri(redirectUri);
        else
            builder = builder.WithDefaultRedirectUri();

        return builder.Build();
    }

    /// <summary>
    /// Reflects only the main app's current account; an XMLA-only sign-in never sets it.
    /// </summary>
    public bool IsAuthenticated => _currentMsalAccount != null;

    /// <summary>
    /// Raised after main interactive or device-code sign-in, account switch and sign-out; XMLA
    /// sign-in does not raise it.
    /// </summary>
    public event Action? AuthStateChanged;

    /// <summary>
    /// Builds a fresh AuthAccount on each read, with the username in both of its first two fields
    /// and the home tenant and identifier taken from the MSAL account.
    /// </summary>
    public AuthClientAccount? CurrentAccount => _currentMsalAccount == null ? null
        : new AuthClientAccount(_currentMsalAccount.Username, _currentMsalAccount.Username,
            _currentMsalAccount.HomeAccountId.TenantId, _currentMsalAccount.HomeAccountId.Identifier);

    public async Task<AuthResult> GetTokenAsync(string[] scopes, CancellationToken ct = default)
        => await GetTokenAsync(scopes, null, ct);

    /// <summary>
    /// The first caller for a key starts GetTokenInternalAsync and becomes owner; later callers
    /// with the same key await that same task and get the same result or exception. The semaphore
    /// guards only the dictionary reads and writes, never the acquisition itself.
    /// </summary>
    public async Task<AuthResult> GetTokenAsync(string[] scopes, AuthAccountRef? account, CancellationToken ct = default)
    {
        // Scopes are sorted so their order doesn't matter: ["b","a"] with a null account gives
        // "a,b|default", the same key as ["a","b"].
        var scopeKey = string.Join(",", scopes.OrderBy(s => s)) + "|" + AccountKey(account);

        // Check if there's already a pending request for this scope (short lock hold)
        await _authLock.WaitAsync(ct);
        bool isOwner;
        Task<AuthResult> acquireTask;
        try
        {
            if (_pendingTokenRequests.TryGetValue(scopeKey, out var existingTask))
            {
                _logger.LogDebug("Token request already in progress for {Key}, waiting...", scopeKey);
                acquireTask = existingTask;
                isOwner = false;
            }
            else
            {
                // The task is started and stored before the lock is released, so a caller arriving
                // right after finds it and joins instead of starting a second acquisition.
                acquireTask = GetTokenInternalAsync(scopes, account, ct);
                _pendingTokenRequests[scopeKey] = acquireTask;
                isOwner = true;
            }
        }
        finally
        {
            _authLock.Release();
        }

        try
        {
            // A faulted or cancelled acquisition rethrows here, both to the owner and to every
            // joined waiter.
            return await acquireTask;
        }
        finally
        {
            // Only the owner removes the entry, AFTER the acquisition resolved.
            if (isOwner)
            {
                // Waits with CancellationToken.None so a cancelled caller still clears its entry;
                // once the entry is removed, the next request for the key starts a new acquisition
                // instead of reusing a finished or failed one.
                await _authLock.WaitAsync(CancellationToken.None);
                try { _pendingTokenRequests.Remove(scopeKey); }
                finally { _authLock.Release(); }
            }
        }
    }

    /// <summary>
    /// Per-account cache key: the home-account id when known, otherwise the
    /// tenant and the UPN together, or "default" for the null account.
    /// </summary>
    private static string AccountKey(AuthAccountRef? account)
        => account == null ? "default" : account.HomeAccountId ?? $"{account.TenantId}/{account.Upn}";

    /// <summary>
    /// Resolves a PBI-audience XMLA token. These tokens are acquired with the
    /// analysis.windows.net/powerbi/api scope on the separate
    /// <see cref="XmlaClientId"/> app, with its own account lookup, silent
    /// acquisition and interactive fallback.
    /// </summary>
    public async Task<AuthResult> GetXmlaTokenAsync(AuthAccountRef? account = null, CancellationToken ct = default)
    {
        // The "xmla|" prefix keeps XMLA requests in their own slot, apart from main-app token
        // requests for the same account.
        var key = "xmla|" + AccountKey(account);

        // Same single-flight pattern as GetTokenAsync: the lock covers only the dictionary lookup,
        // and the owner removes the entry after the task settles.
        await _authLock.WaitAsync(ct);
        bool isOwner;
        Task<AuthResult> acquireTask;
        try
        {
            if (_pendingTokenRequests.TryGetValue(key, out var existingTask))
            {
                acquireTask = existingTask;
                isOwner = false;
            }
            else
            {
                acquireTask = GetXmlaTokenInternalAsync(account, ct);
                _pendingTokenRequests[key] = acquireTask;
                isOwner = true;
            }
        }
        finally
        {
            _authLock.Release();
        }

        try
        {
            return await acquireTask;
        }
        finally
        {
            if (isOwner)
            {
                await _authLock.WaitAsync(CancellationToken.None);
                try { _pendingTokenRequests.Remove(key); }
                finally { _authLock.Release(); }
            }
        }
    }

    /// <summary>
    /// Picks the account the PBI-audience flow keys on: the main account's
    /// username, with the requested tenant or else the account's home tenant.
    /// Without a main account the request is used as is.
    /// </summary>
    internal static AuthAccountRef? XmlaAccountFor(IIdentityClientAccount? mainAccount, AuthAccountRef? requested)
    {
        // Drops the home-account id, so matching in the XMLA cache goes by username and tenant.
        // Example: main account "u@x" with home tenant T and a request for tenant R gives (null,
        // R, "u@x"); with no request it gives (null, T, "u@x").
        if (mainAccount != null)
            return new AuthAccountRef(null, requested?.TenantId ?? mainAccount.HomeAccountId?.TenantId, mainAccount.Username);
        return requested;
    }

    private async Task<AuthResult> GetXmlaTokenInternalAsync(AuthAccountRef? account, CancellationToken ct)
    {
        // A null account resolves to the main session account, so the XMLA flow follows whoever is
        // signed in to the main app.
        var mainAccount = await ResolveAccountAsync(account);
        var hint = XmlaAccountFor(mainAccount, account);
        // Prefer the hint's account; fall back to any XMLA-cache account only
        // when there is no hint.
        var xmlaAccount = hint != null
            ? MatchAccount(await _xmlaApp.GetAccountsAsync(), hint)
            : (await _xmlaApp.GetAccountsAsync()).FirstOrDefault();

        // When the hint matches nothing in the XMLA cache, the silent attempt is skipped and the
        // flow goes straight to interactive sign-in.
        if (xmlaAccount != null)
        {
            try
            {
                // ApplyTenant pins the tenant only when the hint's tenant parses as a GUID.
                return ToAuthResult(await ApplyTenant(_xmlaApp.AcquireTokenSilent(XmlaScopes, xmlaAccount), hint?.TenantId).ExecuteAsync(ct));
            }
            catch (MsalUiRequiredException)
            {
                // Both kinds of silent failure fall through to the interactive attempt below; only
                // the log level differs.
                _debugLog.LogInfo("Auth", "XMLA token: silent failed, sign-in needed");
            }
            catch (Exception ex)
            {
                _debugLog.LogWarning("Auth", "XMLA token: silent failed: " + ex.Message);
            }
        }

        // Interactive fallback on the dedicated XMLA client.
        try
        {
            _debugLog.LogInfo("Auth", "XMLA token: opening sign-in for the XMLA connection");
            var builder = ApplyTenant(_xmlaApp.AcquireTokenInteractive(XmlaScopes), hint?.TenantId);
            // The login hint prefills the main account's username in the sign-in prompt.
            if (!string.IsNullOrEmpty(hint?.Upn))
                builder = builder.WithLoginHint(hint.Upn);
            // The form_post response mode is requested only together with the custom web UI.
            if (CustomWebUi != null)
                builder = builder
                    .WithExtraQueryParameters(new Dictionary<string, string> { ["response_mode"] = "form_post" })
                    .WithCustomWebUi(CustomWebUi);
            // Success leaves _currentMsalAccount unchanged and raises no AuthStateChanged; the
            // token is stored only in the XMLA app's cache.
            var result = await builder.ExecuteAsync(ct);
            _debugLog.LogInfo("Auth", "XMLA token: signed in as " + result.Account.Username);
            return ToAuthResult(result);
        }
        catch (MsalClientException ex) when (ex.ErrorCode == "authentication_canceled")
        {
            _debugLog.LogWarning("Auth", "XMLA sign-in canceled by user");
            // A user cancel reported by MSAL and an OperationCanceledException both surface with
            // the same message; every other failure becomes "Sign-in failed" with the cause
            // attached.
            throw new AuthenticationException("Sign-in was canceled by the user.", ex);
        }
        catch (OperationCanceledException)
        {
            _debugLog.LogWarning("Auth", "XMLA sign-in canceled (popup closed)");
            throw new AuthenticationException("Sign-in was canceled by the user.");
        }
        catch (Exception ex)
        {
            _debugLog.LogError("Auth", "XMLA sign-in failed: " + ex.Message, ex.ToString());
            throw new AuthenticationException("Sign-in failed: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Forgets XMLA-cache accounts (for the given username, or all) so the
    /// next interactive fallback signs in fresh.
    /// </summary>
    private async Task RemoveXmlaAccountsAsync(string? username)
    {
        // Errors are logged and swallowed, so sign-out and account switching carry on with the
        // main-cache work even if this purge fails.
        try
        {
            var accounts = await _xmlaApp.GetAccountsAsync();
            foreach (var account in accounts)
            {
                // The username comparison ignores case; a null username removes every XMLA-cache
                // account.
                if (username == null || string.Equals(account.Username, username, StringComparison.OrdinalIgnoreCase))
                    await _xmlaApp.RemoveAsync(account);
            }
        }
        catch (Exception ex)
        {
            _debugLog.LogWarning("Auth", "XMLA sign-out failed: " + ex.Message);
        }
    }

    /// <summary>Finds the cached account for a reference. A request with a
    /// home-account id/username that isn't in the cache resolves to null,
    /// never to another account.</summary>
    internal static IIdentityClientAccount? MatchAccount(IEnumerable<IIdentityClientAccount> accounts, AuthAccountRef account)
    {
        // The home-account id is tried first. If it finds nothing, the tenant/UPN match below
        // still runs when a UPN is given, so a stale id can still resolve by username.
        if (!string.IsNullOrEmpty(account.HomeAccountId))
        {
            // The identifier comparison ignores case; a cached account with no HomeAccountId never
            // matches here.
            var byHome = accounts.FirstOrDefault(a =>
                string.Equals(a.HomeAccountId?.Identifier, account.HomeAccountId, StringComparison.OrdinalIgnoreCase));
            if (byHome != null) return byHome;
            if (string.IsNullOrEmpty(account.Upn)) return null;
        }

        // A reference with no usable field resolves to null rather than to the first cached
        // account.
        if (string.IsNullOrEmpty(account.TenantId) && string.IsNullOrEmpty(account.Upn))
            return null;

        // Each given field must match, and an empty field matches anything. Example: (null, "T",
        // null) returns the first cached account whose home tenant is T, while (null, "T", "u@x")
        // needs both to match.
        return accounts.FirstOrDefault(a =>
            (string.IsNullOrEmpty(account.Upn) || string.Equals(a.Username, account.Upn, StringComparison.OrdinalIgnoreCase)) &&
            (string.IsNullOrEmpty(account.TenantId) || string.Equals(a.HomeAccountId?.TenantId, account.TenantId, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>null → the session's current account. A named account is
    /// looked up in MSAL's multi-account cache.</summary>
    private async Task<IIdentityClientAccount?> ResolveAccountAsync(AuthAccountRef? account)
    {
        // The null path skips the cache lookup and returns whatever the session holds, which may
        // itself be null.
        if (account == null)
            return _currentMsalAccount;
        // A named account is always resolved against the main app's cache, also when called from
        // the XMLA flow.
        return MatchAccount(await _app.GetAccountsAsync(), account);
    }

    /// <summary>Pins the acquisition to the target tenant when hinted. Only
    /// real tenant GUIDs are applied.</summary>
    private static T ApplyTenant<T>(T builder, string? tenantId) where T : Microsoft.Identity.Client.AbstractAcquireTokenParameterBuilder<T>
        => !string.IsNullOrEmpty(tenantId) && Guid.TryParse(tenantId, out _)
            ? builder.WithTenantId(tenantId)
            : builder;

    /// <summary>
    /// Tries silent acquisition first against the resolved account. If no account resolves or the
    /// silent attempt fails in any way, it calls interactive SignInAsync with the same scopes and
    /// account.
    /// </summary>
    private async Task<AuthResult> GetTokenInternalAsync(string[] scopes, AuthAccountRef? account, CancellationToken ct)
    {
        // Try silent acquisition first
        var msalAccount = await ResolveAccountAsync(account);
        string? claims = null;

        if (msalAccount != null)
        {
            try
            {
                var result = await ApplyTenant(_app.AcquireTokenSilent(scopes, msalAccount), account?.TenantId)
                    .ExecuteAsync(ct);
                return ToAuthResult(result);
            }
            catch (MsalUiRequiredException ex)
            {
                // These claims are passed to SignInAsync, which adds them to the interactive
                // request with WithClaims; other silent errors send no claims.
                claims = ex.Claims;
                _logger.LogDebug("Silent token acquisition failed (UI required, claims: {HasClaims})", claims != null);
                _debugLog.LogInfo("Auth", "Silent token failed, UI required");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Silent token acquisition failed");
                _debugLog.LogWarning("Auth", "Silent token acquisition failed: " + ex.Message);
            }
        }

        // This sign-in can itself fall back to device code, and on success it replaces the
        // session's current account.
        return await SignInAsync(scopes, ct, claims, account);
    }

    public async Task<AuthResult?> GetTokenSilentAsync(string[] scopes, CancellationToken ct = default)
        => await GetTokenSilentAsync(scopes, null, ct);

    /// <summary>
    /// Never prompts. It returns null when no account resolves, when UI is required, or on any
    /// other silent error, so callers get null instead of an exception.
    /// </summary>
    public async Task<AuthResult?> GetTokenSilentAsync(string[] scopes, AuthAccountRef? account, CancellationToken ct = default)
    {
        var msalAccount = await ResolveAccountAsync(account);
        if (msalAccount == null)
        {
            return null;
        }

        try
        {
            return ToAuthResult(await ApplyTenant(_app.AcquireTokenSilent(scopes, msalAccount), account?.TenantId)
                .ExecuteAsync(ct));
        }
        catch (MsalUiRequiredException)
        {
            _logger.LogDebug("Silent token acquisition failed, UI required");
            _debugLog.LogInfo("Auth", "Silent token failed, UI required");
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Silent token acquisition failed");
            _debugLog.LogWarning("Auth", "Silent token acquisition failed: " + ex.Message);
            return null;
        }
    }

    public async Task<AuthResult> SignInAsync(CancellationToken ct = default)
        => await SignInAsync(DefaultScopes, ct);

    /// <summary>
    /// Prompt.SelectAccount shows the account picker every time; the tenant, login hint and claims
    /// are added only when present.
    /// </summary>
    public async Task<AuthResult> SignInAsync(string[] scopes, CancellationToken ct = default, string? claims = null, AuthAccountRef? account = null)
    {
        try
        {
            _logger.LogDebug("Acquiring token interactively for scopes: {Scopes}", string.Join(", ", scopes));
            var builder = _app.AcquireTokenInteractive(scopes)
                .WithPrompt(Prompt.SelectAccount);

            builder = ApplyTenant(builder, account?.TenantId);
            if (!string.IsNullOrEmpty(account?.Upn))
                builder = builder.WithLoginHint(account.Upn);

            if (!string.IsNullOrEmpty(claims))
                builder = builder.WithClaims(claims);

            if (CustomWebUi != null)
            {
                builder = builder.WithCustomWebUi(CustomWebUi);
            }

            var result = await builder.ExecuteAsync(ct);
            // Every successful interactive sign-in becomes the session's current account,
            // including the one from AddAccountAsync, and replaces any previous one.
            _currentMsalAccount = result.Account;

            _logger.LogInformation("User signed in: {Username} for scopes: {Scopes}", result.Account.Username, string.Join(", ", scopes));
            _debugLog.LogInfo("Auth", "Signed in as " + result.Account.Username);

            AuthStateChanged?.Invoke();
            return ToAuthResult(result);
        }
        catch (MsalClientException msalEx) when (msalEx.ErrorCode == "authentication_canceled")
        {
            _debugLog.LogWarning("Auth", "Sign-in canceled by user");
            throw new AuthenticationException("Sign-in was canceled by the user.", msalEx);
        }
        catch (OperationCanceledException)
        {
            _debugLog.LogWarning("Auth", "Sign-in canceled (popup closed)");
            throw new AuthenticationException("Sign-in was canceled by the user.");
        }
        catch (Exception ex)
        {
            // When interactive auth fails for any reason other than cancel,
            // fall back to device code flow.
            if (CustomWebUi != null)
            {
                // With a custom web UI set, non-cancel failures are rethrown instead of falling
                // back to device code.
                _logger.LogError(ex, "Interactive auth failed");
                _debugLog.LogError("Auth", "Interactive sign-in failed", ex.ToString());
                throw new AuthenticationException("Sign-in failed: " + ex.Message, ex);
            }
            _logger.LogWarning(ex, "Interactive auth failed, trying device code flow");
            _debugLog.LogWarning("Auth", "Interactive sign-in failed, falling back to device code", ex.Message);
            // The device-code fallback gets the same scopes, token and account, and of the account
            // it applies only the tenant.
            return await SignInWithDeviceCodeAsync(scopes, ct, account);
        }
    }

    public async Task<AuthResult> SignInWithDeviceCodeAsync(string[] scopes, CancellationToken ct = default, AuthAccountRef? account = null)
    {
        try
        {
            _logger.LogDebug("Acquiring token via device code for scopes: {Scopes}", string.Join(", ", scopes));
            // MSAL calls this handler with the code and message the user must act on; without
            // DeviceCodeCallback the message reaches only the logs.
            var builder = _app.AcquireTokenWithDeviceCode(scopes, deviceCodeResult =>
            {
                _logger.LogInformation("Device code: {Message}", deviceCodeResult.Message);
                if (DeviceCodeCallback != null)
                    return DeviceCodeCallback(deviceCodeResult);
                _debugLog.LogWarning("Auth", "Device-code sign-in needs user action (no UI handler registered)", deviceCodeResult.Message);
                return Task.CompletedTask;
            });

            var result = await ApplyTenant(builder, account?.TenantId).ExecuteAsync(ct);
            _currentMsalAccount = result.Account;
            _logger.LogInformation("User signed in via device code: {Username}", result.Account.Username);
            AuthStateChanged?.Invoke();
            return ToAuthResult(result);
        }
        catch (MsalServiceException msalEx) when (msalEx.ErrorCode == "authorization_pending")
        {
            // This error code is reported to the caller as a timeout waiting for the user.
            _debugLog.LogWarning("Auth", "Device code auth timed out waiting for user");
            throw new AuthenticationException("Authentication timed out waiting for user.", msalEx);
        }
        catch (OperationCanceledException)
        {
            _debugLog.LogInfo("Auth", "Device code auth was cancelled");
            throw new AuthenticationException("Authentication was cancelled.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Device code sign-in failed for scopes: {Scopes}", string.Join(", ", scopes));
            _debugLog.LogError("Auth", "Device code sign-in failed: " + ex.Message, ex.ToString());
            throw new AuthenticationException("Sign-in failed: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Shared session account. IsAuthenticated, CurrentAccount and the null-account token paths
    /// read it; the cache load, both main sign-in paths and the sign-out methods write it.
    /// </summary>
    private IIdentityClientAccount? _currentMsalAccount;

    /// <summary>
    /// XMLA entries are purged before the main account is removed, using its username; the event
    /// fires before the new sign-in, so listeners see the signed-out state in between.
    /// </summary>
    public async Task<AuthResult> SwitchAccountAsync(CancellationToken ct = default)
    {
        // Remove cached account to force account picker
        if (_currentMsalAccount != null)
        {
            // Clear the separate XMLA cache's entries for this user too.
            await RemoveXmlaAccountsAsync(_currentMsalAccount.Username);
            await _app.RemoveAsync(_currentMsalAccount);
            _currentMsalAccount = null;
            AuthStateChanged?.Invoke();
        }

        // Also runs when no account was current, in which case it is a plain interactive sign-in.
        return await SignInAsync(DefaultScopes, ct);
    }

    public async Task<AuthResult> AddAccountAsync(CancellationToken ct = default)
    {
        // Same as SignInAsync with default scopes and no account; the picker prompt lets the user
        // choose another account, which then becomes current.
        return await SignInAsync(DefaultScopes, ct, null, null);
    }

    /// <summary>
    /// Lists every account in the main cache only, not the XMLA cache; ct is not passed to MSAL.
    /// </summary>
    public async Task<IReadOnlyList<AuthClientAccount>> GetSignedInAccountsAsync(CancellationToken ct = default)
    {
        var accounts = await _app.GetAccountsAsync();
        return accounts.Select(a => new AuthClientAccount(
            a.Username, a.Username,
            a.HomeAccountId?.TenantId, a.HomeAccountId?.Identifier)).ToList();
    }

    /// <summary>
    /// An unmatched reference returns quietly without raising AuthStateChanged.
    /// </summary>
    public async Task SignOutAccountAsync(AuthAccountRef account, CancellationToken ct = default)
    {
        var msalAccounts = await _app.GetAccountsAsync();
        var match = MatchAccount(msalAccounts, account);
        if (match == null)
            return;

        try
        {
            // Removes from the main cache first, then the XMLA entries by username. A main-cache
            // failure is wrapped as AuthenticationException, while XMLA purge errors are only
            // logged.
            await _app.RemoveAsync(match);
            await RemoveXmlaAccountsAsync(match.Username);

            // If we removed the current account, clear the cached reference.
            if (string.Equals(_currentMsalAccount?.HomeAccountId?.Identifier,
                match.HomeAccountId?.Identifier, StringComparison.OrdinalIgnoreCase))
            {
                // When the removed account was current, the first remaining cached account takes
                // over, or null when none remain.
                var accounts = await _app.GetAccountsAsync();
                _currentMsalAccount = accounts.FirstOrDefault();
            }

            _logger.LogInformation("Signed out account: {Username}", match.Username);
            AuthStateChanged?.Invoke();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Sign-out of account failed");
            _debugLog.LogError("Auth", "Sign-out of account failed: " + ex.Message, ex.ToString());
            throw new AuthenticationException("Sign-out failed: " + ex.Message, ex);
        }
    }

    public async Task SignOutAsync()
    {
        // With no current account there is nothing to remove and no event is raised.
        if (_currentMsalAccount == null)
            return;

        try
        {
            // Unlike SignOutAccountAsync, this does not promote another cached account; the
            // session is left with none.
            await RemoveXmlaAccountsAsync(_currentMsalAccount.Username);
            await _app.RemoveAsync(_currentMsalAccount);
            _currentMsalAccount = null;
            _logger.LogInformation("User signed out");
            AuthStateChanged?.Invoke();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Sign-out failed");
            _debugLog.LogError("Auth", "Sign-out failed: " + ex.Message, ex.ToString());
            throw new AuthenticationException("Sign-out failed: " + ex.Message, ex);
        }
    }

    private async Task TryLoadCachedAccountAsync()
    {
        try
        {
            // The first cached account becomes current; with several cached accounts, the choice
            // follows MSAL's listing order.
            var accounts = await _app.GetAccountsAsync();
            _currentMsalAccount = accounts.FirstOrDefault();
            if (_currentMsalAccount != null)
            {
                _logger.LogDebug("Loaded cached account: {Username}", _currentMsalAccount.Username);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load cached account");
            _debugLog.LogWarning("Auth", "Failed to load cached account: " + ex.Message);
        }
    }

    /// <summary>
    /// Maps an MSAL result onto AuthResult, with the username in both of the first two AuthAccount
    /// fields, as in CurrentAccount.
    /// </summary>
    private static AuthResult ToAuthResult(Microsoft.Identity.Client.AuthenticationResult result)
    {
        return new AuthResult(
            AccessToken: result.AccessToken,
            ExpiresOn: result.ExpiresOn,
            Account: new Services.Interfaces.AuthAccount(
                result.Account.Username,
                result.Account.Username,
                result.Account.HomeAccountId.TenantId,
                result.Account.HomeAccountId.Identifier)
        );
    }
}
