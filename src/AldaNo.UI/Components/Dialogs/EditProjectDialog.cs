/*
 * Renders a MudBlazor dialog for editing a project's name and an optional tenant domain, and
 * returns an EditProjectResult to the caller. OnInitialized copies the incoming parameters into
 * the editable fields, and the render tree binds the text fields to them on every keystroke. Save
 * trims the input, then either reuses the tenant ID that was passed in or resolves the domain
 * through the injected discovery service. A failed lookup leaves the dialog open and shows the
 * error under the domain field. A successful lookup closes the dialog with the result.
 */
using MudBlazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace AldaNo.UI.Components.Dialogs;

public class EditProjectDialog : ComponentBase
{
    /// <summary>
    /// The domain field's end adornment uses this markup while a lookup is running and DomainIcon
    /// at other times.
    /// </summary>
    private const string ValidatingIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M6 2v6h.01L6 8.01 10 12l-4 4 .01.01H6V22h12v-5.99h-.01L18 16l-4-4 4-3.99-.01-.01H18V2H6zm10 14.5V20H8v-3.5l4-4 4 4zm-4-5l-4-4V4h8v3.5l-4 4z\"/>";
    private const string DomainIcon = "<g><path d=\"M0,0h24v24H0V0z\" fill=\"none\"/><path d=\"M12,7V3H2v18h20V7H12z M6,19H4v-2h2V19z M6,15H4v-2h2V15z M6,11H4V9h2V11z M6,7H4V5h2V7z M10,19H8v-2h2V19z M10,15H8v-2h2 V15z M10,11H8V9h2V11z M10,7H8V5h2V7z M20,19h-8v-2h2v-2h-2v-2h2v-2h-2V9h8V19z M18,11h-2v2h2V11z M18,15h-2v2h2V15z\"/></g>";

    /// <summary>
    /// Cancel and Save call this with a null-conditional, so without a cascaded dialog instance
    /// neither button closes anything.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance? MudDialog { get; set; }
    [Parameter] public string InitialName { get; set; } = "";
    [Parameter] public string? InitialDomain { get; set; }
    [Parameter] public string? InitialTenantId { get; set; }

    private string _name = "";
    private string _domain = "";

    /// <summary>
    /// A name made only of whitespace counts as empty, so Save stays disabled until a visible
    /// character is typed.
    /// </summary>
    private bool CanSave => !string.IsNullOrWhiteSpace(_name);

    /// <summary>
    /// The sequence numbers are fixed literals so Blazor's diffing can match each frame across
    /// renders. Both fragments read the current field values whenever the component re-renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudTextField<string>>(2);
            content.AddComponentParameter(3, "Label", "Project Name");
            content.AddComponentParameter(4, "Required", true);
            content.AddComponentParameter(5, "RequiredError", "Project name is required");
            content.AddComponentParameter(6, "Immediate", true);
            content.AddComponentParameter(7, "Value", _name);
            // The raw, untrimmed text is stored here, and trimming happens only in Save. With
            // Immediate set, CanSave updates on every keystroke.
            content.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _name = value));
            content.CloseComponent();

            content.OpenComponent<MudTextField<string>>(10);
            content.AddComponentParameter(11, "Label", "Microsoft Tenant Domain (optional)");
            content.AddComponentParameter(12, "Immediate", true);
            content.AddComponentParameter(13, "Class", "mt-3");
            content.AddComponentParameter(14, "Placeholder", "e.g. contoso.com");
            content.AddComponentParameter(15, "Adornment", Adornment.End);
            content.AddComponentParameter(16, "AdornmentIcon", _validating ? ValidatingIcon : DomainIcon);
            // Error is on whenever _domainError is non-null, and the same string is shown as
            // ErrorText.
            content.AddComponentParameter(17, "Error", _domainError != null);
            content.AddComponentParameter(18, "ErrorText", _domainError);
            content.AddComponentParameter(19, "HelperText", "Deployments sign in to this tenant. Leave blank to choose at sign-in.");
            content.AddComponentParameter(20, "Value", _domain);
            content.AddComponentParameter(21, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _domain = value));
            content.CloseComponent();
        }));
        builder.AddAttribute(22, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(23);
            actions.AddComponentParameter(24, "Variant", Variant.Outlined);
            actions.AddComponentParameter(25, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            actions.AddAttribute(26, "ChildContent", (RenderFragment)(label => label.AddContent(27, "Cancel")));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(29);
            actions.AddComponentParameter(30, "Color", Color.Primary);
            actions.AddComponentParameter(31, "Variant", Variant.Filled);
            actions.AddComponentParameter(32, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
            // This mirrors the guard at the top of Save, which rechecks the same conditions in
            // case the handler runs anyway.
            actions.AddComponentParameter(33, "Disabled", !CanSave || _validating);
            actions.AddAttribute(34, "ChildContent", (RenderFragment)(label => label.AddContent(35, "Save")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// This runs once, so later parameter changes from the parent do not overwrite what the user
    /// has typed.
    /// </summary>
    protected override void OnInitialized()
    {
        _name = InitialName;
        _domain = InitialDomain ?? "";
    }

    private void Cancel() => MudDialog?.Cancel();

    private async Task Save()
    {
        if (!CanSave || _validating) return;
        var result = new EditProjectResult { Name = _name.Trim() };

        var domain = _domain.Trim();
        string? tenantId = null;

        // A blank domain skips discovery entirely, and the result then carries null for both the
        // domain and the tenant ID.
        if (!string.IsNullOrEmpty(domain))
        {
            // Reuse the already-resolved tenant ID when the user didn't change
            // the domain from what it was when the dialog opened.
            if (string.Equals(domain, InitialDomain?.Trim(), StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrEmpty(InitialTenantId))
            {
                tenantId = InitialTenantId;
            }
            else
            {
                // Setting these before the await lets the re-render that happens when the handler
                // yields show the validating icon and a disabled Save.
                _validating = true;
                _domainError = null;
                var probe = await TenantDiscovery.ResolveAsync(domain);
                _validating = false;

                // Returning here leaves the dialog open. The error stays shown until the next Save
                // attempt clears it.
                if (!probe.Found)
                {
                    _domainError = probe.Error;
                    return; // stay open, show the error inline
                }
                // The domain returned by the lookup, if any, replaces the typed text. For example,
                // typing "Contoso.com" could be stored in a different form.
                domain = probe.Domain ?? domain;
                tenantId = probe.TenantId;
            }
        }

        // An empty string is turned into null so that callers can rely on a null check.
        result.TenantDomain = string.IsNullOrEmpty(domain) ? null : domain;
        result.TenantId = tenantId;

        // Closing with DialogResult.Ok hands the result to the caller. Cancel closes without a
        // result.
        MudDialog?.Close(DialogResult.Ok(result));
    }

    [Inject] private AldaNo.Core.Services.Interfaces.ITenantDiscoveryService TenantDiscovery { get; set; } = default!;

    /// <summary>
    /// A null value means there is no error to show in the domain field.
    /// </summary>
    private string? _domainError;
    private bool _validating;
}
