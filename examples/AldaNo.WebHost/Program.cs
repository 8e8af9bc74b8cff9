using AldaNo.App.Services;
using AldaNo.Core.Connectors.KeyStorage;
using AldaNo.Core.Services;
using AldaNo.UI.Extensions;
using AldaNo.UI.Services;
using AldaNo.WebHost;

// The desktop program's composition (AddAldaNoServices and the registrations Program.Main makes itself)
// and its root component, served to a browser on this machine's loopback address.
var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls($"http://127.0.0.1:{builder.Configuration["port"] ?? "5170"}");
// The referenced projects' assets (_content/...) are served from the build output in any environment.
builder.WebHost.UseStaticWebAssets();

builder.Services.AddAldaNoServices();
builder.Services.AddSingleton<IInstallKeyStore>(sp =>
    new SecretServiceKeyStore(sp.GetRequiredService<DebugLogService>(), "credential-store-key", null));
// The desktop host's own classes. NativeDialogService is never given a Photino window here, so every
// picker returns null (as it does in the desktop app before the window exists); the app actions need none.
builder.Services.AddSingleton<NativeDialogService>();
builder.Services.AddSingleton<INativeDialogService>(sp => sp.GetRequiredService<NativeDialogService>());
builder.Services.AddSingleton<INativeAppService, PhotinoNativeAppService>();

builder.Services.AddRazorComponents().AddInteractiveServerComponents();

var app = builder.Build();
app.UseAntiforgery();
app.MapStaticAssets();
app.MapRazorComponents<HostPage>().AddInteractiveServerRenderMode();
app.Run();
