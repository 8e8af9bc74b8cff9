using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace AldaNo.Core.Services.Interfaces;

/// <summary>
/// GetXmlaTokenAsync has a default body, so implementers inherit it without writing it. Unless a
/// class declares its own, it can only be called through an IAuthService-typed reference.
/// </summary>
public interface IAuthService
{
    bool IsAuthenticated { get; }
    AuthAccount? CurrentAccount { get; }

    Task<AuthResult> GetTokenAsync(string[] scopes, CancellationToken ct = default);
    /// <summary>
    /// The default GetXmlaTokenAsync calls this overload with whatever account it received,
    /// including null. Implementations must therefore accept a null account.
    /// </summary>
    Task<AuthResult> GetTokenAsync(string[] scopes, AuthAccountRef? account, CancellationToken ct = default);
    Task<AuthResult> GetTokenSilentAsync(string[] scopes, CancellationToken ct = default);
    Task<AuthResult> GetTokenSilentAsync(string[] scopes, AuthAccountRef? account, CancellationToken ct = default);

    /// <summary>
    /// Returns a bearer token with the Power BI API scope used by the XMLA endpoint.
    /// </summary>
    Task<AuthResult> GetXmlaTokenAsync(AuthAccountRef? account = null, CancellationToken ct = default)
        => GetTokenAsync(new[] { "https://analysis.windows.net/powerbi/api/.default" }, account, ct);

    /// <summary>
    /// Shows sign-in UI and returns the resulting account.
    /// </summary>
    Task<AuthResult> SignInAsync(CancellationToken ct = default);

    /// <summary>
    /// Shows account picker UI and returns the selected account.
    /// </summary>
    Task<AuthResult> SwitchAccountAsync(CancellationToken ct = default);

    /// <summary>
    /// Shows account picker UI to add (and possibly switch) to a different account.
    /// </summary>
    Task<AuthResult> AddAccountAsync(CancellationToken ct = default);

    /// <summary>
    /// Gets cached accounts that have active tokens (silent auth succeeds).
    /// This filters out accounts that are cached but don't have valid tokens.
    /// </summary>
    Task<IReadOnlyList<AuthAccount>> GetSignedInAccountsAsync(CancellationToken ct = default);

    /// <summary>
    /// Signs out a specific account.
    /// </summary>
    Task SignOutAccountAsync(AuthAccountRef account, CancellationToken ct = default);

    Task SignOutAsync();
    /// <summary>
    /// Handlers get no arguments, so they must read IsAuthenticated and CurrentAccount again to
    /// learn the new state.
    /// </summary>
    event Action? AuthStateChanged;
}

/// <summary>
/// Result of an authentication operation.
/// </summary>
/// <param name="AccessToken">The bearer token for API calls.</param>
/// <param name="ExpiresOn">When the token expires.</param>
/// <param name="Account">The authenticated account.</param>
public record AuthResult(
    string AccessToken,
    DateTimeOffset ExpiresOn,
    AuthAccount Account);

/// <summary>
/// Represents an authenticated Azure AD account.
/// </summary>
/// <param name="Username">The user principal name (UPN).</param>
/// <param name="DisplayName">The user's display name.</param>
/// <param name="TenantId">The Azure AD tenant ID.</param>
/// <param name="HomeAccountId">Azure AD account identifier (optional).</param>
public record AuthAccount(
    string Username,
    string DisplayName,
    string TenantId,
    string? HomeAccountId = null);

/// <summary>
/// Stable account reference (no MSAL types).
/// </summary>
public sealed record AuthAccountRef(
    string HomeAccountId,
    string TenantId,
    string Upn);

/// <summary>
/// Exception thrown when authentication fails.
/// </summary>
public class AuthenticationException : Exception
{
    public AuthenticationException(string message) : base(message) { }
    public AuthenticationException(string message, Exception innerException) : base(message, innerException) { }
}
