using Microsoft.AspNetCore.Components;
using MudBlazor;
using AldaNo.Core.Services.Interfaces;
using AldaNo.UI.Services;

namespace AldaNo.UI.Components;

/// <summary>Asks for a new project's name, a folder to create it in and an optional Microsoft tenant.</summary>
public partial class NewProjectDialog : ComponentBase
{
    private const string ValidatingIcon =
        "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M6 2v6h.01L6 8.01 10 12l-4 4 .01.01H6V22h12v-5.99h-.01L18 16l-4-4 4-3.99-.01-.01H18V2H6zm10 14.5V20H8v-3.5l4-4 4 4zm-4-5l-4-4V4h8v3.5l-4 4z\"/>";

    private const string DomainIcon =
        "<g><path d=\"M0,0h24v24H0V0z\" fill=\"none\"/><path d=\"M12,7V3H2v18h20V7H12z M6,19H4v-2h2V19z M6,15H4v-2h2V15z M6,11H4V9h2V11z M6,7H4V5h2V7z M10,19H8v-2h2V19z M10,15H8v-2h2 V15z M10,11H8V9h2V11z M10,7H8V5h2V7z M20,19h-8v-2h2v-2h-2v-2h2v-2h-2V9h8V19z M18,11h-2v2h2V11z M18,15h-2v2h2V15z\"/></g>";

    [Inject] private ITenantDiscoveryService TenantDiscovery { get; set; } = null!;
    [Inject] private INativeDialogService NativeDialogService { get; set; } = null!;

    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    private string _name = "";
    private string _folder = null!;
    private string _domain = "";
    private string? _domainError;
    private bool _validating;

    private bool CanCreate => !string.IsNullOrEmpty(_folder) && !string.IsNullOrWhiteSpace(_name);

    /// <summary>
    /// Opens the native folder picker. A project is a folder, so the folder's name drives the default
    /// project name — unchanged if the user had already typed their own.
    /// </summary>
    private async Task Browse()
    {
        var path = await NativeDialogService.ShowFolderPickerAsync("Select or create the project folder");
        // A cancelled picker returns null or empty and leaves the earlier choice untouched.
        if (string.IsNullOrEmpty(path) || !Directory.Exists(path)) return;

        _folder = path;
        // Trailing separators are trimmed first because GetFileName returns an empty string for a
        // path ending in one.
        if (string.IsNullOrWhiteSpace(_name))
            _name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
    }

    private void Cancel() => MudDialog?.Cancel();

    private async Task Create()
    {
        // Guards against a second click while a lookup is still running, which would otherwise
        // start another request.
        if (!CanCreate || _folder is null || _validating) return;

        // The domain is what you type and what gets shown; the tenant ID is the underlying identifier
        // and is resolved from the domain.
        var domain = _domain.Trim();
        string? tenantId = null;
        if (!string.IsNullOrEmpty(domain))
        {
            _validating = true;
            // Clears the previous failure so a fresh attempt shows only its own outcome;
            // _validating also disables Create and swaps the icon while the lookup runs.
            _domainError = null;
            var result = await TenantDiscovery.ResolveAsync(domain);
            _validating = false;

            if (!result.Found)
            {
                _domainError = result.Error;
                return; // stay open so the value can be corrected
            }
            // Prefer the domain the lookup reports, so the stored value matches the resolved
            // tenant; fall back to the typed text when none comes back.
            domain = result.Domain ?? domain;
            tenantId = result.TenantId;
        }

        MudDialog?.Close(DialogResult.Ok(new NewProjectResult
        {
            Name = _name.Trim(),
            FolderPath = _folder,
            TenantDomain = string.IsNullOrEmpty(domain) ? null : domain,
            TenantId = tenantId
        }));
    }
}
