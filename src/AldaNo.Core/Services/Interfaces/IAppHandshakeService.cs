namespace AldaNo.Core.Services.Interfaces;

/// <summary>
/// Handshake with the licensing server at app startup. Sets IsAppBlocked
/// if the server's kill switch is engaged.
/// </summary>
public interface IAppHandshakeService
{
    /// <summary>
    /// Once this is true the app should not be used until the block is lifted.
    /// </summary>
    bool IsAppBlocked { get; }
    /// <summary>
    /// Text for the block screen; may be null even when the app is blocked.
    /// </summary>
    string? BlockedMessage { get; }

    /// <summary>True when the handshake could not reach the licensing server.</summary>
    bool IsLicensingUnreachable { get; }

    /// <summary>Message shown when the licensing server is unreachable.</summary>
    string? UnreachableMessage { get; }

    /// <summary>True if the server flagged this as a public Beta build.</summary>
    bool IsBeta { get; }

    /// <summary>Raised when a kill switch response is received.</summary>
    event Action AppBlocked;

    /// <summary>
    /// Raised when the licensing server becomes unreachable or recovers.
    /// </summary>
    event Action LicensingUnreachableChanged;

    /// <summary>
    /// Applies cached kill switch state synchronously.
    /// </summary>
    void InitializeFromCache();

    /// <summary>
    /// Repeats the handshake to update the blocked, unreachable and beta state.
    /// </summary>
    Task RefreshAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Startup handshake; InitializeFromCache is the synchronous path used before it completes.
    /// </summary>
    Task InitializeAsync();
    /// <summary>
    /// Null means no token could be obtained.
    /// </summary>
    Task<string?> GetTokenAsync();
}
