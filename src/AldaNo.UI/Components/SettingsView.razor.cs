/*
 * Backs the settings screen with handlers that either change AppSettings through SaveAsync or call
 * a service and report the outcome as a notification or as _licenseError. All four licence actions
 * run inside LicenseCallAsync, which marks the view busy, clears the old error and turns
 * exceptions into an error message. Key activation and account sign-in share ShowActivation for
 * their outcome. Licensing and theme events re-render the view through InvokeAsync until Dispose
 * unsubscribes them. The AI tab picks its credential name from the selected provider, and a debug
 * log is uploaded only after its preview dialog is confirmed.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using AldaNo.Core.Connectors;
using AldaNo.Core.Models;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Ai;
using AldaNo.Core.Services.Interfaces;
using AldaNo.UI.Components.Dialogs;
using AldaNo.UI.Services;

namespace AldaNo.UI.Components;

/// <summary>
/// The Settings activity, and while the app is locked the whole window (opened on its License
/// tab). License: status, key activation, account sign-in, refresh and deactivation, all through
/// <see cref="ILicensingService"/>. The other tabs write <see cref="AppSettings"/> (appearance
/// through <see cref="ThemeService"/>), AI keys to the credential store, and handle the debug log.
/// </summary>
public partial class SettingsView : ComponentBase, IDisposable
{
    [Inject] private ILicensingService LicensingService { get; set; } = null!;
    [Inject] private IClerkAuthService ClerkAuth { get; set; } = null!;
    [Inject] private ThemeService ThemeService { get; set; } = null!;
    [Inject] private ISettingsService SettingsService { get; set; } = null!;
    [Inject] private ICredentialService Credentials { get; set; } = null!;
    [Inject] private OpenAiModelDiscoveryService ModelDiscovery { get; set; } = null!;
    [Inject] private DebugLogService DebugLogService { get; set; } = null!;
    [Inject] private DebugLogUploadPreparer UploadPreparer { get; set; } = null!;
    [Inject] private IDebugLogUploadService UploadService { get; set; } = null!;
    [Inject] private FileSaveService FileSave { get; set; } = null!;
    [Inject] private IDialogService DialogService { get; set; } = null!;
    [Inject] private NotificationService Notifications { get; set; } = null!;

    /// <summary>The tab to open first, by its title ("License", "Appearance", "Editing", "Processing",
    /// "AI", "Security", "Logging"); License when null or unknown.</summary>
    [Parameter] public string? InitialTab { get; set; }

    /// <summary>
    /// A title's position in this array is the tab index held in _tab, so reordering it changes
    /// which tab InitialTab opens.
    /// </summary>
    private static readonly string[] Tabs = ["License", "Appearance", "Editing", "Processing", "AI", "Security", "Logging"];

    /// <summary>The labels SummarizeByMapper reads back.</summary>
    private static readonly string[] SummarizeByLabels = ["Do not summarize", "Sum", "Min", "Max", "Count", "Average", "DistinctCount"];

    /// <summary>The providers a completion client exists for; the retired Hosted provider is not offered.</summary>
    private static readonly (AiProvider Provider, string Label)[] ProviderLabels =
    [
        (AiProvider.Anthropic, "Anthropic"),
        (AiProvider.AzureFoundry, "Azure AI Foundry (Claude)"),
        (AiProvider.OpenAI, "OpenAI / Local (OpenAI-compatible)"),
        (AiProvider.AzureOpenAI, "Azure OpenAI"),
        (AiProvider.AzureFoundryInference, "Azure AI Foundry (models)"),
    ];

    private int _tab;
    /// <summary>
    /// True while a licence call is running; the licence buttons use it to stay disabled.
    /// </summary>
    private bool _busy;
    private string _licenseKey = "";
    /// <summary>
    /// Cleared at the start of every licence call, so it only ever shows the latest failure.
    /// </summary>
    private string? _licenseError;
    /// <summary>
    /// Holds the key only until SaveApiKey stores it and clears the field.
    /// </summary>
    private string _apiKey = "";
    private bool _listingModels;
    /// <summary>
    /// Replaced only by a successful listing; a failed one keeps the previous list.
    /// </summary>
    private IReadOnlyList<string> _openAiModels = [];
    private bool _uploading;

    /// <summary>
    /// Read from the service on each access; handlers change this object and then persist it with
    /// SaveAsync.
    /// </summary>
    private AppSettings S => SettingsService.Settings;

    /// <summary>The credential each completion client reads its key from.</summary>
    private string? KeyName => S.AiProvider switch
    {
        AiProvider.Anthropic => "ai:anthropic-key",
        AiProvider.AzureFoundry => "ai:azure-foundry-key",
        AiProvider.OpenAI => "ai:openai-key",
        AiProvider.AzureOpenAI => "ai:azure-openai-key",
        AiProvider.AzureFoundryInference => "ai:azure-foundry-inference-key",
        _ => null,
    };

    protected override void OnInitialized()
    {
        // Array.IndexOf gives -1 for a null or unknown title, and Math.Max turns that into 0
        // (License). For example, "AI" gives 4 and "Foo" gives 0.
        _tab = Math.Max(0, Array.IndexOf(Tabs, InitialTab));
        LicensingService.StatusChanged += OnExternalChange;
        ThemeService.ThemeChanged += OnExternalChange;
    }

    /// <summary>
    /// The events may be raised off the renderer's context, so the re-render is marshalled through
    /// InvokeAsync.
    /// </summary>
    private void OnExternalChange() => InvokeAsync(StateHasChanged);

    private async Task SaveAsync(Action change)
    {
        // The change runs before the save, so the in-memory settings keep it even if SaveAsync
        // throws.
        change();
        await SettingsService.SaveAsync();
    }

    // ── License ──────────────────────────────────────────────────────

    /// <summary>
    /// Runs one licence call with the buttons disabled; a thrown error is shown like a refused one.
    /// </summary>
    private async Task LicenseCallAsync(Func<Task> call)
    {
        _busy = true;
        _licenseError = null;
        // Renders before the await, so the busy state and cleared error show while the call is
        // pending.
        StateHasChanged();
        try { await call(); }
        catch (Exception ex)
        {
            DebugLogService.LogError("Settings", $"License request failed: {ex.Message}", ex.ToString());
            _licenseError = ex.Message;
        }
        finally { _busy = false; }
    }

    private void ShowActivation(LicenseActivationResult result)
    {
        // On failure the typed key is kept so the user can correct it; only a success clears it.
        if (!result.Success)
        {
            _licenseError = result.Error ?? "The license could not be activated.";
            return;
        }
        _licenseKey = "";
        Notifications.Add("License activated.", Severity.Success);
    }

    /// <summary>
    /// The key is trimmed before activation, so stray spaces from pasting don't reach the licensing
    /// service.
    /// </summary>
    private Task ActivateAsync() => LicenseCallAsync(async () =>
        ShowActivation(await LicensingService.ActivateLicenseAsync(_licenseKey.Trim())));

    private Task SignInAsync() => LicenseCallAsync(async () =>
    {
        var token = await ClerkAuth.ShowSignInAsync();
        // A null or empty token counts as cancelled, and no activation call is made.
        if (string.IsNullOrEmpty(token))
        {
            _licenseError = "Sign-in was cancelled or did not complete.";
            return;
        }
        ShowActivation(await LicensingService.SignInAndActivateAsync(token));
    });

    private Task RefreshLicenseAsync() => LicenseCallAsync(async () =>
    {
        // A false result is shown as an error, without any exception.
        if (await LicensingService.RefreshLicenseAsync())
            Notifications.Add("License refreshed.", Severity.Success);
        else
            _licenseError = "The license could not be refreshed.";
    });

    private async Task DeactivateAsync()
    {
        var confirmed = await DialogService.ShowMessageBoxAsync(
            "Deactivate License",
            "Release this machine's activation? AldaNo stays locked here until a license is activated again.",
            yesText: "Deactivate", cancelText: "Cancel");
        // The message box returns null when it is dismissed, and that counts the same as Cancel.
        if (confirmed != true) return;
        // The method group fits Func<Task> directly, so deactivation gets the same busy handling
        // and error capture as the other licence calls.
        await LicenseCallAsync(LicensingService.DeactivateLicenseAsync);
    }

    // ── Processing ───────────────────────────────────────────────────

    /// <summary>
    /// Adds (<paramref name="preset"/> null) or edits a preset working server, which any model's
    /// Processing Settings can pick; the dialog's Remove closes with no config and deletes the preset.
    /// </summary>
    private async Task EditWorkspaceAsync(ProcessWorkspaceConfig? preset)
    {
        // A null preset opens the dialog empty with the Add title.
        var dialog = await DialogService.ShowAsync<WorkspaceConfigDialog>(preset == null ? "Add Workspace" : "Edit Workspace",
            new DialogParameters<WorkspaceConfigDialog> { { x => x.Config, preset } },
            new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true });
        var result = await dialog.Result;
        // Cancelling leaves the preset list untouched.
        if (result == null || result.Canceled) return;
        // This is the live list inside the settings, so the edits below change it in place before
        // the save.
        var presets = S.ProcessWorkspaces;
        // The index is taken before removal so an edited preset keeps its place. For example,
        // editing B in [A, B, C] gives index 1: B is removed and the saved copy is inserted at 1,
        // giving [A, B', C]. A new preset goes at Count, the end.
        var index = preset == null ? presets.Count : presets.IndexOf(preset);
        await SaveAsync(() =>
        {
            if (preset != null) presets.Remove(preset);
            // When the dialog closes through Remove, Data is not a config, so the preset is only
            // removed.
            if (result.Data is ProcessWorkspaceConfig saved) presets.Insert(index, saved);
        });
    }

    // ── AI ───────────────────────────────────────────────────────────

    private void SaveApiKey()
    {
        // A provider with no credential name gets null, and nothing is saved.
        if (KeyName is not { } key) return;
        // The credential is stored under the provider's key name, with the provider's name as its
        // second value.
        Credentials.SaveCredential(key, S.AiProvider.ToString(), _apiKey.Trim());
        _apiKey = "";
        Notifications.Add("API key saved.", Severity.Success);
    }

    private async Task ListOpenAiModelsAsync()
    {
        _listingModels = true;
        try
        {
            // Always uses the OpenAI key and base URL, whatever provider is selected; a missing
            // credential passes a null key.
            _openAiModels = await ModelDiscovery.ListModelsAsync(S.AiOpenAiBaseUrl, Credentials.GetCredential("ai:openai-key")?.Secret);
            Notifications.Add($"{_openAiModels.Count} model(s) found.", Severity.Success);
        }
        catch (Exception ex)
        {
            Notifications.Add($"Couldn't list models at {S.AiOpenAiBaseUrl}: {ex.Message}", Severity.Error);
        }
        finally { _listingModels = false; }
    }

    // ── Security ─────────────────────────────────────────────────────

    private async Task ResetCredentialsAsync()
    {
        var dialog = await DialogService.ShowAsync<ResetCredentialsDialog>("Reset Credentials",
            new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true });
        var result = await dialog.Result;
        // The dialog's data is a bool that says whether backups are deleted along with the
        // credentials.
        if (result == null || result.Canceled || result.Data is not bool deleteBackups) return;
        Credentials.ResetAll(deleteBackups);
        Notifications.Add("All saved credentials were reset.", Severity.Success);
    }

    // ── Logging ──────────────────────────────────────────────────────

    private async Task ExportLogAsync() =>
        await FileSave.SaveTextAsync(DebugLogService.ExportLogs(), $"aldano-debug-log-{DateTime.Now:yyyyMMdd-HHmmss}.txt", "Export Debug Log");

    /// <summary>
    /// Only the anonymized text the preview showed is sent, and only after the user clicks Upload
    /// there; the reference code comes back in its own dialog.
    /// </summary>
    private async Task UploadLogAsync()
    {
        _uploading = true;
        try
        {
            // The same log object is passed to the preview and uploaded afterwards, so nothing is
            // prepared again in between.
            var log = await UploadPreparer.PrepareAsync();
            var parameters = new DialogParameters<DebugLogUploadPreviewDialog> { { x => x.Log, log } };
            var preview = await DialogService.ShowAsync<DebugLogUploadPreviewDialog>("Upload Debug Logs", parameters,
                new DialogOptions { MaxWidth = MaxWidth.Large, FullWidth = true, CloseButton = true });
            var choice = await preview.Result;
            // Returning here still runs the finally block, so the upload button is re-enabled.
            if (choice == null || choice.Canceled) return;

            var upload = await UploadService.UploadAsync(log.Text);
            // A refused upload shows the service's error, or a generic message when it gives none.
            if (!upload.Success)
            {
                Notifications.Add(upload.Error ?? "Upload failed.", Severity.Error);
                return;
            }
            // A successful upload is taken to carry a reference code, which the result dialog
            // shows.
            var result = new DialogParameters<DebugLogUploadResultDialog> { { x => x.ReferenceCode, upload.ReferenceCode! } };
            await DialogService.ShowAsync<DebugLogUploadResultDialog>("Debug Logs Uploaded", result);
        }
        catch (Exception ex)
        {
            DebugLogService.LogError("Settings", $"Debug log upload failed: {ex.Message}", ex.ToString());
            Notifications.Add($"Debug log upload failed: {ex.Message}", Severity.Error);
        }
        finally { _uploading = false; }
    }

    public void Dispose()
    {
        // Unsubscribing stops the services from re-rendering this component after it has been
        // disposed.
        LicensingService.StatusChanged -= OnExternalChange;
        ThemeService.ThemeChanged -= OnExternalChange;
    }
}
