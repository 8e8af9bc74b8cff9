using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using AldaNo.Core.Helpers;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.Core.Services;

/// <summary>
/// The startup handshake with the licence server (<see cref="BelveFenServer"/>): POST
/// <c>/api/app/handshake</c> with this machine and app version, through the
/// <see cref="LicensingService.HttpClientName"/> client. The answer is sorted by
/// <see cref="HandshakeOutcomeClassifier"/>: a 2xx brings the app token and the beta flag, a revoked
/// version leaves the app without a token, a 403 is the kill switch, and no answer marks licensing
/// unreachable and retries on <see cref="HandshakeBackoff"/>. The token and the kill switch are kept in
/// the settings.
/// </summary>
public class AppHandshakeService : IAppHandshakeService
{
    internal const string UnreachableText =
        "The licensing server can't be reached. Check your internet connection; AldaNo keeps trying in the background.";

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ISettingsService _settings;
    private readonly DebugLogService _debugLog;
    private int _retrying;

    public AppHandshakeService(IHttpClientFactory httpClientFactory, ISettingsService settings, DebugLogService debugLog)
    {
        _httpClientFactory = httpClientFactory;
        _settings = settings;
        _debugLog = debugLog;
        if (BelveFenServer.OverrideIgnored)
            debugLog.LogWarning("Handshake", $"{BelveFenServer.OverrideVariable} is set but ignored; the licensing server stays {BelveFenServer.BaseAddress}");
    }

    public bool IsAppBlocked { get; private set; }
    public string? BlockedMessage { get; private set; }
    public bool IsLicensingUnreachable { get; private set; }
    public string? UnreachableMessage => IsLicensingUnreachable ? UnreachableText : null;
    public bool IsBeta { get; private set; }

    /// <summary>
    /// Set when the server answered that this app version is no longer accepted; the licensing
    /// service then reports <see cref="Models.LicenseStatus.UpgradeNeeded"/>.
    /// </summary>
    internal bool IsVersionRevoked { get; private set; }

    public event Action? AppBlocked;
    public event Action? LicensingUnreachableChanged;

    public void InitializeFromCache()
    {
        // The cached kill switch only closes the app; it stays until a server answer lifts it.
        var settings = _settings.Settings;
        IsAppBlocked = settings.AppBlocked;
        BlockedMessage = settings.AppBlockedMessage;
        IsBeta = settings.AppIsBeta;
    }

    public async Task InitializeAsync()
    {
        InitializeFromCache();
        await RefreshAsync();
    }

    /// <summary>
    /// One attempt now; when the outcome calls for another, the retries run in the background on
    /// the same token, so the caller goes on to the licence check.
    /// </summary>
    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        var outcome = await AttemptAsync(cancellationToken);
        if (HandshakeBackoff.NextDelay(outcome, 1, TimeSpan.Zero) != null && Interlocked.Exchange(ref _retrying, 1) == 0)
            _ = RetryAsync(outcome, cancellationToken);
    }

    /// <summary>
    /// The stored token while it is valid for this machine; otherwise a new handshake, unless the
    /// server has blocked the app or revoked its version.
    /// </summary>
    public async Task<string?> GetTokenAsync()
    {
        if (IsAppBlocked || IsVersionRevoked) return null;
        return ValidToken() ?? (await AttemptAsync(CancellationToken.None) == HandshakeOutcome.Success ? ValidToken() : null);
    }

    private string? ValidToken()
    {
        var settings = _settings.Settings;
        return !string.IsNullOrEmpty(settings.AppToken)
            && (settings.AppTokenExpiry == null || settings.AppTokenExpiry > DateTime.UtcNow)
            && settings.AppSecretFingerprint == MachineFingerprint.GetFingerprintHash()
            ? settings.AppToken
            : null;
    }

    private async Task RetryAsync(HandshakeOutcome outcome, CancellationToken ct)
    {
        var elapsed = Stopwatch.StartNew();
        var attempts = 1;
        try
        {
            while (HandshakeBackoff.NextDelay(outcome, attempts, elapsed.Elapsed) is { } delay)
            {
                await Task.Delay(delay, ct);
                outcome = await AttemptAsync(ct);
                attempts++;
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            _retrying = 0;
        }
    }

    private async Task<HandshakeOutcome> AttemptAsync(CancellationToken ct)
    {
        HandshakeOutcome outcome;
        HandshakeReply? reply = null;
        try
        {
            using var response = await _httpClientFactory.CreateClient(LicensingService.HttpClientName)
                .PostAsJsonAsync("/api/app/handshake", new
                {
                    machineFingerprint = MachineFingerprint.GetFingerprintHash(),
                    appVersion = AppVersion.Get(),
                    platform = OsInfo.GetPlatform(),
                }, ct);
            var body = await response.Content.ReadAsStringAsync(ct);
            outcome = HandshakeOutcomeClassifier.Classify((int)response.StatusCode, body);
            reply = Read(body);
            if (outcome != HandshakeOutcome.Success)
                _debugLog.LogWarning("Handshake", $"Handshake answered HTTP {(int)response.StatusCode} ({outcome})", body);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // DNS, connection and TLS failures, timeouts: no answer.
            _debugLog.LogWarning("Handshake", "Handshake failed: " + ex.Message, ex.ToString());
            outcome = HandshakeOutcome.Transient;
        }

        var settings = _settings.Settings;
        switch (outcome)
        {
            case HandshakeOutcome.Success:
                settings.AppToken = reply?.Token;
                settings.AppTokenExpiry = reply?.TokenExpiry;
                settings.AppSecretFingerprint = MachineFingerprint.GetFingerprintHash();
                settings.AppIsBeta = IsBeta = reply?.Beta == true;
                settings.AppBlocked = IsAppBlocked = false;
                settings.AppBlockedMessage = BlockedMessage = null;
                IsVersionRevoked = false;
                break;
            case HandshakeOutcome.VersionRevoked:
                settings.AppToken = null;
                IsVersionRevoked = true;
                break;
            case HandshakeOutcome.Blocked:
                settings.AppBlocked = IsAppBlocked = true;
                settings.AppBlockedMessage = BlockedMessage = reply?.Message;
                break;
        }
        if (outcome != HandshakeOutcome.Transient) _settings.QueueSave();

        if (IsLicensingUnreachable != (outcome == HandshakeOutcome.Transient))
        {
            IsLicensingUnreachable = !IsLicensingUnreachable;
            LicensingUnreachableChanged?.Invoke();
        }
        if (outcome == HandshakeOutcome.Blocked) AppBlocked?.Invoke();
        return outcome;
    }

    private static HandshakeReply? Read(string body)
    {
        try { return JsonSerializer.Deserialize<HandshakeReply>(body, JsonOptions); }
        catch { return null; }
    }

    private sealed record HandshakeReply(string? Token, DateTime? TokenExpiry, bool Beta, string? Message);
}
