using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using AldaNo.Core.Helpers;
using AldaNo.Core.Models;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.Core.Services;

/// <summary>
/// This machine's licence as the licence server (<see cref="BelveFenServer"/>) reports it. Requests go
/// through the <see cref="HttpClientName"/> client with the handshake's app token: POST
/// <c>/api/licenses/validate</c>, <c>/api/trials/register</c>, <c>/api/licenses/activate</c> and
/// <c>/api/licenses/deactivate</c>, answered as <c>{ code: 5000, ... }</c>.
///
/// <para>Only a server answer grants use. The settings keep the last granted validation for display
/// (trial days left); it grants nothing by itself. Nothing is granted offline: with no server answer the
/// status is <see cref="LicenseStatus.RegistrationFailed"/>.</para>
/// </summary>
public class LicensingService : ILicensingService
{
    /// <summary>
    /// The named HttpClient for the licence server, shared with <see cref="AppHandshakeService"/>; its
    /// base address is <see cref="BelveFenServer.BaseAddress"/>.
    /// </summary>
    public const string HttpClientName = "Licensing";

    private const int Ok = 5000;

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ISettingsService _settings;
    private readonly IAppHandshakeService _handshake;
    private readonly DebugLogService _debugLog;

    public LicensingService(IHttpClientFactory httpClientFactory, ISettingsService settings, IAppHandshakeService handshake, DebugLogService debugLog)
    {
        _httpClientFactory = httpClientFactory;
        _settings = settings;
        _handshake = handshake;
        _debugLog = debugLog;
    }

    public LicenseStatus Status { get; private set; }

    public string StatusDisplay => Status switch
    {
        LicenseStatus.Checking => "Checking license...",
        LicenseStatus.Trial => _settings.Settings.CachedLicenseValidation?.ExpiryDate is { } end
            ? $"Trial: {Math.Max(0, (int)Math.Ceiling((end - DateTime.UtcNow).TotalDays))} days left"
            : "Trial",
        LicenseStatus.Licensed => "Licensed",
        LicenseStatus.TrialExpired => "Trial expired",
        LicenseStatus.RegistrationFailed => "Unable to connect",
        LicenseStatus.LicenseInvalid => "No valid license",
        LicenseStatus.Beta => "Beta",
        LicenseStatus.UpgradeNeeded => "Update required",
        _ => Status.ToString(),
    };

    public bool IsAppUsable => Status is LicenseStatus.Trial or LicenseStatus.Licensed or LicenseStatus.Beta;

    public bool IsFirstLaunch => !_settings.Settings.HasCompletedFirstLaunch;

    public bool IsSignedIn { get; private set; }

    public string? FingerprintHash { get; private set; }

    private string Fingerprint => FingerprintHash ??= MachineFingerprint.GetFingerprintHash();

    public event Action? StatusChanged;

    /// <summary>
    /// Prepares the state the licence page shows before any network call; the status stays Checking,
    /// because only the server's answer decides it.
    /// </summary>
    public void InitializeFromCache()
    {
        _ = Fingerprint; // computed once here, so FingerprintHash is set for the licence page
    }

    public async Task InitializeAsync()
    {
        InitializeFromCache();
        await RefreshAsync();
    }

    public Task RefreshAsync(CancellationToken cancellationToken = default) => CheckAsync(cancellationToken);

    public Task<bool> RefreshLicenseAsync() => CheckAsync(default);

    /// <summary>The whole check again: validation, then trial registration when the server offers one.</summary>
    public Task RetryTrialRegistrationAsync() => CheckAsync(default);

    /// <summary>True when the server answered the validation.</summary>
    private async Task<bool> CheckAsync(CancellationToken ct)
    {
        var (outcome, reply) = await SendAsync("/api/licenses/validate", new { machineFingerprint = Fingerprint }, ct);
        if (outcome != HandshakeOutcome.Success || reply == null)
        {
            ApplyFailure(outcome);
            return false;
        }
        if (reply.Valid)
        {
            Grant(reply);
        }
        else if (reply.TrialAvailable)
        {
            var (trialOutcome, trial) = await SendAsync("/api/trials/register", new { machineFingerprint = Fingerprint }, ct);
            if (trialOutcome == HandshakeOutcome.Success && trial is { Valid: true }) Grant(trial);
            else ApplyFailure(trialOutcome);
        }
        else
        {
            _settings.Settings.CachedLicenseValidation = null;
            _settings.QueueSave();
            SetStatus(IsTrial(reply.LicenseType) ? LicenseStatus.TrialExpired : LicenseStatus.LicenseInvalid);
        }
        return true;
    }

    public Task<LicenseActivationResult> ActivateLicenseAsync(string licenseKey)
        => string.IsNullOrWhiteSpace(licenseKey)
            ? Task.FromResult(new LicenseActivationResult { Error = "Enter a license key.", ErrorCode = "empty_key" })
            : ActivateAsync(new { licenseKey = licenseKey.Trim(), machineFingerprint = Fingerprint });

    public async Task<LicenseActivationResult> SignInAndActivateAsync(string clerkJwt)
    {
        var result = await ActivateAsync(new { clerkToken = clerkJwt, machineFingerprint = Fingerprint });
        IsSignedIn |= result.Success;
        return result;
    }

    /// <summary>A key or an account is accepted only by a server answer; any other outcome leaves the status as it was.</summary>
    private async Task<LicenseActivationResult> ActivateAsync(object payload)
    {
        var (outcome, reply) = await SendAsync("/api/licenses/activate", payload, default);
        if (outcome == HandshakeOutcome.Success && reply is { Valid: true })
        {
            Grant(reply);
            return new LicenseActivationResult { Success = true, LicenseType = reply.LicenseType, ExpiryDate = reply.ExpiryDate };
        }
        if (outcome == HandshakeOutcome.VersionRevoked)
        {
            SetStatus(LicenseStatus.UpgradeNeeded);
            return new LicenseActivationResult { Error = "This version of AldaNo is no longer supported. Please update to the latest version.", ErrorCode = "upgrade_needed" };
        }
        // A server that answered has its own message; no answer gets the handshake's offline message.
        return reply?.Message is { } message
            ? new LicenseActivationResult { Error = message, ErrorCode = reply.Code?.ToString() }
            : new LicenseActivationResult { Error = _handshake.UnreachableMessage ?? AppHandshakeService.UnreachableText, ErrorCode = "unreachable" };
    }

    /// <summary>Only a confirmed release drops the licence here; otherwise the seat is still held.</summary>
    public async Task DeactivateLicenseAsync()
    {
        var (outcome, _) = await SendAsync("/api/licenses/deactivate", new { machineFingerprint = Fingerprint }, default);
        if (outcome != HandshakeOutcome.Success)
        {
            _debugLog.LogWarning("Licensing", $"Deactivation was not confirmed ({outcome})");
            return;
        }
        _settings.Settings.CachedLicenseValidation = null;
        _settings.QueueSave();
        IsSignedIn = false;
        SetStatus(LicenseStatus.LicenseInvalid);
    }

    /// <summary>
    /// Leaving the registration-failed screen for key entry moves to the locked state, whose screen
    /// is the licence page.
    /// </summary>
    public void CompleteFirstLaunch()
    {
        _settings.Settings.HasCompletedFirstLaunch = true;
        _settings.QueueSave();
        if (Status == LicenseStatus.RegistrationFailed) SetStatus(LicenseStatus.LicenseInvalid);
    }

    /// <summary>
    /// Sends with the app token; a 2xx counts only with code 5000. Without a token nothing is sent:
    /// a revoked version reads as <see cref="HandshakeOutcome.VersionRevoked"/>, anything else as no answer.
    /// </summary>
    private async Task<(HandshakeOutcome Outcome, LicenseReply? Reply)> SendAsync(string path, object payload, CancellationToken ct)
    {
        var token = await _handshake.GetTokenAsync();
        if (token == null)
            return (_handshake is AppHandshakeService { IsVersionRevoked: true } ? HandshakeOutcome.VersionRevoked : HandshakeOutcome.Transient, null);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(payload) };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await _httpClientFactory.CreateClient(HttpClientName).SendAsync(request, ct);
            var body = await response.Content.ReadAsStringAsync(ct);
            var reply = Read(body);
            var outcome = HandshakeOutcomeClassifier.Classify((int)response.StatusCode, body);
            if (outcome == HandshakeOutcome.Success && reply?.Code != Ok) outcome = HandshakeOutcome.Transient;
            if (outcome != HandshakeOutcome.Success)
                _debugLog.LogWarning("Licensing", $"{path} answered HTTP {(int)response.StatusCode} ({outcome})", body);
            return (outcome, reply);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _debugLog.LogWarning("Licensing", $"{path} failed: {ex.Message}", ex.ToString());
            return (HandshakeOutcome.Transient, null);
        }
    }

    private void ApplyFailure(HandshakeOutcome outcome)
    {
        if (outcome == HandshakeOutcome.VersionRevoked) SetStatus(LicenseStatus.UpgradeNeeded);
        else if (outcome == HandshakeOutcome.Blocked) SetStatus(LicenseStatus.LicenseInvalid);
        else SetStatus(LicenseStatus.RegistrationFailed);
    }

    /// <summary>The one place a grant is recorded: a server answer of code 5000 that says valid.</summary>
    private void Grant(LicenseReply reply)
    {
        _settings.Settings.CachedLicenseValidation = new CachedLicenseValidation
        {
            Valid = true,
            LicenseType = reply.LicenseType,
            ExpiryDate = reply.ExpiryDate,
            SeatStatus = reply.SeatStatus,
            LastChecked = DateTime.UtcNow,
        };
        _settings.QueueSave();
        SetStatus(GrantedStatus(reply.LicenseType));
    }

    private static LicenseStatus GrantedStatus(string? licenseType)
        => IsTrial(licenseType) ? LicenseStatus.Trial
            : string.Equals(licenseType, "beta", StringComparison.OrdinalIgnoreCase) ? LicenseStatus.Beta
            : LicenseStatus.Licensed;

    private static bool IsTrial(string? licenseType) => string.Equals(licenseType, "trial", StringComparison.OrdinalIgnoreCase);

    private void SetStatus(LicenseStatus status)
    {
        if (Status == status) return;
        Status = status;
        _debugLog.LogInfo("Licensing", "License status: " + status);
        StatusChanged?.Invoke();
    }

    private static LicenseReply? Read(string body)
    {
        try { return JsonSerializer.Deserialize<LicenseReply>(body, JsonOptions); }
        catch { return null; }
    }

    private sealed record LicenseReply(int? Code, bool Valid, string? LicenseType, DateTime? ExpiryDate, string? SeatStatus, bool TrialAvailable, string? Message);
}
