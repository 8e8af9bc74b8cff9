using System.Net;
using System.Reflection;
using AldaNo.App.Services;
using AldaNo.Core.Connectors.KeyStorage;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Interfaces;
using AldaNo.UI.Extensions;
using AldaNo.UI.Services;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using SemanticScript.Blazor.Components;

namespace AldaNo.Tests.Start;

/// <summary>
/// The start as Program.Main composes it: AddAldaNoServices and the host's own registrations. The licence
/// server refuses (A1: it can't be reached from these machines), and every other HttpClient goes to a
/// closed local port, so nothing leaves this machine. The settings and projects live in a temporary home.
/// </summary>
public sealed class StartTests : BunitContext, IAsyncLifetime
{
    private sealed class Refusing : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            => throw new HttpRequestException("Connection refused (" + request.RequestUri?.Host + ")");
    }

    public StartTests() => Compose(this);

    /// <summary>Registers on <paramref name="context"/> the services Program.Main registers, kept on this machine.</summary>
    internal static void Compose(BunitContext context)
    {
        var (Services, JSInterop) = (context.Services, context.JSInterop);
        Environment.SetEnvironmentVariable("HOME", Directory.CreateTempSubdirectory("aldano-start-").FullName);
        // The update check makes its own HttpClient; the default proxy takes it to a closed port. Loopback
        // addresses (the AI provider stand-in) bypass it.
        HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:9", BypassOnLocal: true);
        JSInterop.Mode = JSRuntimeMode.Loose;
        // The test classes render in parallel, so a wait for a render allows for a loaded machine.
        BunitContext.DefaultWaitTimeout = TimeSpan.FromSeconds(10);

        Services.AddAldaNoServices();
        Services.AddLogging();
        Services.AddSingleton<IInstallKeyStore>(sp =>
            new SecretServiceKeyStore(sp.GetRequiredService<DebugLogService>(), "credential-store-key", null));
        Services.AddSingleton<NativeDialogService>();
        Services.AddSingleton<INativeDialogService>(sp => sp.GetRequiredService<NativeDialogService>());
        Services.AddSingleton<INativeAppService, PhotinoNativeAppService>();
        Services.AddHttpClient(LicensingService.HttpClientName).ConfigurePrimaryHttpMessageHandler(() => new Refusing());
    }

    Task IAsyncLifetime.InitializeAsync() => Task.CompletedTask;
    Task IAsyncLifetime.DisposeAsync() => DisposeAsync().AsTask();

    [Fact]
    public void Every_service_a_component_injects_resolves()
    {
        var injected = new[] { typeof(AldaNo.UI.App).Assembly, typeof(SemanticEditor).Assembly }
            .SelectMany(a => a.GetTypes())
            .Where(t => typeof(IComponent).IsAssignableFrom(t))
            .SelectMany(t => t.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            .Where(p => p.IsDefined(typeof(InjectAttribute)))
            .Select(p => p.PropertyType)
            .Distinct();

        var unresolved = new List<string>();
        foreach (var type in injected)
        {
            try { if (Services.GetService(type) is null) unresolved.Add(type.FullName + ": not registered"); }
            catch (Exception ex) { unresolved.Add(type.FullName + ": " + ex.Message); }
        }
        Assert.Empty(unresolved);
    }

    [Fact]
    public void With_the_licence_server_unreachable_the_app_opens_on_the_registration_failed_screen()
    {
        var cut = Render<AldaNo.UI.App>();

        cut.WaitForAssertion(() => cut.Find(".registration-failed-state"), TimeSpan.FromSeconds(10));
        Assert.Contains("Unable to Connect", cut.Markup);
        Assert.False(Services.GetRequiredService<ILicensingService>().IsAppUsable);
    }
}
