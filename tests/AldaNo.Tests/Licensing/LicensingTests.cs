/*
 * Drives the licensing and handshake services through the start sequence against a fake server for
 * each case: unreachable, revoked version, kill switch and granted licence. Each StartAsync builds
 * a new service provider on the same settings file. A second start in one test therefore reads
 * what the first one saved, which is how remembered blocks and lost grants are checked.
 */
using System.Net;
using System.Text;
using AldaNo.Core.Models;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace AldaNo.Tests.Licensing;

/// <summary>
/// The licence gate as App and MainLayout start it: cache first, then the handshake and the licence
/// check. The licence server is the named client's primary handler, answering as each case needs, so
/// nothing leaves this machine.
/// </summary>
public sealed class LicensingTests : IDisposable
{
    /// <summary>
    /// The token is passed to the refreshes and cancelled on dispose, so any pending retries stop
    /// when the test ends.
    /// </summary>
    private readonly CancellationTokenSource _retries = new();
    /// <summary>
    /// A unique folder per test instance keeps tests from sharing settings, while the starts within
    /// one test share this file.
    /// </summary>
    private readonly string _settingsPath = Path.Combine(Path.GetTempPath(), "aldano-lic-" + Guid.NewGuid().ToString("N"), "settings.json");

    public void Dispose() => _retries.Cancel();

    private sealed class Server(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            => Task.FromResult(answer(request));
    }

    private static HttpResponseMessage Reply(HttpStatusCode status, string json)
        => new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    /// <summary>
    /// It throws a network error naming the licence server's host, so the services see a failed
    /// connection rather than an HTTP status.
    /// </summary>
    private static HttpResponseMessage Unreachable(HttpRequestMessage _)
        => throw new HttpRequestException("Name or service not known (" + BelveFenServer.BaseAddress.Host + ":443)");

    /// <summary>Composes the services and runs App's start: both caches, then both refreshes.</summary>
    private async Task<(ILicensingService Licensing, IAppHandshakeService Handshake)> StartAsync(Func<HttpRequestMessage, HttpResponseMessage> answer)
    {
        var services = new ServiceCollection();
        services.AddSingleton<DebugLogService>();
        // Settings are built on the test's own path instead of the default location.
        services.AddSingleton<ISettingsService>(sp => new SettingsService(NullLogger<SettingsService>.Instance, sp.GetRequiredService<DebugLogService>(), _settingsPath));
        // The base address is the real server's, but the primary handler answers every request, so
        // nothing leaves the process.
        services.AddHttpClient(LicensingService.HttpClientName, c => c.BaseAddress = BelveFenServer.BaseAddress)
            .ConfigurePrimaryHttpMessageHandler(() => new Server(answer));
        services.AddSingleton<IAppHandshakeService, AppHandshakeService>();
        services.AddSingleton<ILicensingService, LicensingService>();
        var provider = services.BuildServiceProvider();

        var settings = provider.GetRequiredService<ISettingsService>();
        await settings.LoadAsync();
        var handshake = provider.GetRequiredService<IAppHandshakeService>();
        var licensing = provider.GetRequiredService<ILicensingService>();
        // Both caches are read before any refresh, and the handshake refreshes before the licence,
        // in App's order.
        handshake.InitializeFromCache();
        licensing.InitializeFromCache();
        await handshake.RefreshAsync(_retries.Token);
        await licensing.RefreshAsync(_retries.Token);
        // Saving lets the next StartAsync in the same test see what this start stored.
        await settings.SaveAsync();
        return (licensing, handshake);
    }

    [Fact]
    public async Task FirstStartWithServerUnreachableEndsOnRegistrationFailed()
    {
        var (licensing, handshake) = await StartAsync(Unreachable);

        // On a first start with no reply from the server, the status is RegistrationFailed and the
        // first-launch flag stays set.
        Assert.Equal(LicenseStatus.RegistrationFailed, licensing.Status);
        Assert.False(licensing.IsAppUsable);
        Assert.True(licensing.IsFirstLaunch);
        Assert.True(handshake.IsLicensingUnreachable);
        Assert.False(handshake.IsAppBlocked);
    }

    [Fact]
    public async Task EnteredKeyIsRefusedAndTheAppStaysLocked()
    {
        var (licensing, handshake) = await StartAsync(Unreachable);

        // "Enter License Key" on the registration-failed screen: the locked licence page.
        licensing.CompleteFirstLaunch();
        // With the server down, activation is refused with the handshake's unreachable message,
        // and the status becomes LicenseInvalid.
        var result = await licensing.ActivateLicenseAsync("AAAA-BBBB-CCCC-DDDD");

        Assert.False(result.Success);
        Assert.Equal(handshake.UnreachableMessage, result.Error);
        Assert.Equal(LicenseStatus.LicenseInvalid, licensing.Status);
        Assert.False(licensing.IsAppUsable);
    }

    [Fact]
    public async Task RevokedVersionAsksForAnUpgrade()
    {
        // This 401 reply maps to UpgradeNeeded and counts as neither a block nor an unreachable
        // server.
        var (licensing, handshake) = await StartAsync(_ => Reply(HttpStatusCode.Unauthorized, """{"code":1002}"""));

        Assert.Equal(LicenseStatus.UpgradeNeeded, licensing.Status);
        Assert.False(licensing.IsAppUsable);
        Assert.False(handshake.IsAppBlocked);
        Assert.False(handshake.IsLicensingUnreachable);
    }

    [Fact]
    public async Task KillSwitchBlocksTheAppAndIsRememberedAtTheNextStart()
    {
        // A 403 reply blocks the app and carries the server's message.
        var (_, handshake) = await StartAsync(_ => Reply(HttpStatusCode.Forbidden, """{"code":1003,"message":"Blocked for maintenance"}"""));
        Assert.True(handshake.IsAppBlocked);
        Assert.Equal("Blocked for maintenance", handshake.BlockedMessage);

        // The second start is offline but still blocked, because the first start saved the block
        // to settings.
        var (licensing, again) = await StartAsync(Unreachable);
        Assert.True(again.IsAppBlocked);
        Assert.False(licensing.IsAppUsable);
    }

    [Fact]
    public async Task AGrantTheServerGaveDoesNotOpenTheGateOffline()
    {
        // The handshake path answers with a token, and every other path answers with a valid
        // standard licence.
        var (granted, _) = await StartAsync(request => request.RequestUri!.AbsolutePath == "/api/app/handshake"
            ? Reply(HttpStatusCode.OK, """{"code":5000,"token":"app-token"}""")
            : Reply(HttpStatusCode.OK, """{"code":5000,"valid":true,"licenseType":"standard"}"""));
        Assert.Equal(LicenseStatus.Licensed, granted.Status);
        Assert.True(granted.IsAppUsable);

        // On the next start, offline, the saved grant does not keep the app open, and the status
        // falls back to RegistrationFailed.
        var (offline, _) = await StartAsync(Unreachable);
        Assert.Equal(LicenseStatus.RegistrationFailed, offline.Status);
        Assert.False(offline.IsAppUsable);
    }
}
