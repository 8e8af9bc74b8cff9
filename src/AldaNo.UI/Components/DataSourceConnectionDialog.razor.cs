/*
 * Lets the user edit one saved data source connection inside a MudBlazor dialog, with the UI built
 * by hand in C# rather than markup. OnParametersSet runs once: it copies the name, finds the
 * connector for the connection's type, loads the property values through ConnectionSecretVault and
 * fills in connector defaults. The render methods read `_propertyValues` and the connector's
 * property list to draw the fields, the sign-in panel, the test button and the action buttons.
 * Every field edit goes through SetPropertyValue. Save checks the required fields that are
 * visible, builds a new DataSourceConnection, scrubs its secrets and closes the dialog with a
 * result; Remove confirms first and then closes with a Delete action.
 */
using BelveFen.TelemetryForge.Desktop;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using AldaNo.Core.Connectors;
using AldaNo.Core.Helpers;
using AldaNo.Core.Models;
using AldaNo.Core.Services.Interfaces;
using AldaNo.UI.Services;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace AldaNo.UI.Components;

/// <summary>
/// Needs the cascading dialog instance, which is only present when the component is shown as a
/// MudBlazor dialog; Submit, Delete and Cancel all end by closing that instance.
/// </summary>
public class DataSourceConnectionDialog : ComponentBase
{
    /// <summary>
    /// Supplied by the enclosing MudBlazor dialog; Submit and Delete close it with a
    /// ConnectionDialogResult and Cancel closes it with a canceled result.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    /// <summary>
    /// Only the starting text of the name field: it is copied once into `_connectionName`, and
    /// later changes to this parameter are ignored.
    /// </summary>
    [Parameter] public string ConnectionId { get; set; } = "";
    /// <summary>
    /// ConnectorType picks the connector, and Properties plus CredentialKey seed the form. The
    /// dialog never writes to this object; Submit builds a new one.
    /// </summary>
    [Parameter] public DataSourceConnection DataSource { get; set; } = new();
    /// <summary>
    /// Drives CanRemove and the tooltip text; for example 1 gives "1 table use this connection..."
    /// and 3 gives "3 tables use this connection...".
    /// </summary>
    [Parameter] public int TablesUsingCount { get; set; }

    /// <summary>
    /// True when no table points at this connection any more.
    /// The delete button is disabled otherwise — the connection has
    /// to be moved off every table first.
    /// </summary>
    private bool CanRemove => TablesUsingCount == 0;

    /// <summary>
    /// Services come from dependency injection; ConnectorRegistry is only read in OnParametersSet,
    /// and CredentialService is only passed to ConnectionSecretVault.
    /// </summary>
    [Inject] private IFeatureTracker FeatureTracker { get; set; } = null!;
    [Inject] private NotificationService Notifications { get; set; } = null!;
    [Inject] private IDialogService DialogService { get; set; } = null!;
    [Inject] private IAuthService AuthService { get; set; } = null!;
    [Inject] private ICredentialService CredentialService { get; set; } = null!;
    [Inject] private ConnectorRegistry ConnectorRegistry { get; set; } = null!;

    /// <summary>
    /// Bound to the name field; it is sent back as NewName on save and shown in the delete
    /// confirmation prompt.
    /// </summary>
    private string _connectionName = "";
    /// <summary>
    /// Null when the registry has no connector for the type; in that case a warning replaces the
    /// form, Test Connection is disabled and Submit skips validation.
    /// </summary>
    private IConnector? _connector;
    /// <summary>
    /// The dialog's working copy of property values, keyed by property name. SetPropertyValue
    /// writes to it, and TestConnection and Submit each pass on a fresh copy of it.
    /// </summary>
    private Dictionary<string, string> _propertyValues = new();
    /// <summary>
    /// True while a test runs; it disables Test Connection, Remove, Cancel and Save so the dialog
    /// can't close in the middle of a test.
    /// </summary>
    private bool _isTesting;
    /// <summary>
    /// Last test outcome, shown under the test button. Any property edit or account switch sets it
    /// back to null, so a result never stays on screen after the inputs change.
    /// </summary>
    private ConnectorTestResult? _testResult;
    /// <summary>
    /// True during an account switch; it disables the sign-in button and shows a spinner in it.
    /// </summary>
    private bool _isSwitching;

    /// <summary>
    /// Connector types that always use Entra ID. For these the form shows a fixed, disabled
    /// Authentication dropdown next to the account panel. Matching ignores case.
    /// </summary>
    private static readonly HashSet<string> AlwaysEntraConnectors = new(StringComparer.OrdinalIgnoreCase)
    {
        "SharePoint"
    };

    /// <summary>
    /// True for the listed types, or when the stored AuthType value equals the Entra option text
    /// exactly (case-sensitive); it reads only stored values, not defaults.
    /// </summary>
    private bool UsesEntraId =>
        AlwaysEntraConnectors.Contains(DataSource.ConnectorType) ||
        (_propertyValues.TryGetValue("AuthType", out var auth) && auth == "Entra ID MFA");

    /// <summary>
    /// OnParametersSet runs again whenever the parent re-renders. This flag limits the setup to the
    /// first call so the user's edits are not overwritten.
    /// </summary>
    private bool _initialized;

    /// <summary>
    /// Must match the option text a connector offers for AuthType; only then does
    /// RenderConnectorForm give that property the row with the account panel.
    /// </summary>
    private const string EntraAuthOption = "Entra ID MFA";

    /// <summary>
    /// Inline SVG markup passed to MudBlazor's Icon and StartIcon parameters.
    /// </summary>
    private const string AccountIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm0 4c1.93 0 3.5 1.57 3.5 3.5S13.93 13 12 13s-3.5-1.57-3.5-3.5S10.07 6 12 6zm0 14c-2.03 0-4.43-.82-6.14-2.88C7.55 15.8 9.68 15 12 15s4.45.8 6.14 2.12C16.43 19.18 14.03 20 12 20z\"/></g>";
    private const string SwitchAccountIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M4 6H2v14c0 1.1.9 2 2 2h14v-2H4V6zm16-4H8c-1.1 0-2 .9-2 2v12c0 1.1.9 2 2 2h12c1.1 0 2-.9 2-2V4c0-1.1-.9-2-2-2zm-6 2c1.66 0 3 1.34 3 3s-1.34 3-3 3-3-1.34-3-3 1.34-3 3-3zm6 12H8v-1.5c0-1.99 4-3 6-3s6 1.01 6 3V16z\"/>";
    private const string SignInIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M11,7L9.6,8.4l2.6,2.6H2v2h10.2l-2.6,2.6L11,17l5-5L11,7z M20,19h-8v2h8c1.1,0,2-0.9,2-2V5c0-1.1-0.9-2-2-2h-8v2h8V19z\"/></g>";
    private const string TestConnectionIcon = "<g><path d=\"M0,0h24v24H0V0z\" fill=\"none\"/></g><g><g><path d=\"M20,5V4c0-0.55-0.45-1-1-1h-2c-0.55,0-1,0.45-1,1v1h-1v4c0,0.55,0.45,1,1,1h1v7c0,1.1-0.9,2-2,2s-2-0.9-2-2V7 c0-2.21-1.79-4-4-4S5,4.79,5,7v7H4c-0.55,0-1,0.45-1,1v4h1v1c0,0.55,0.45,1,1,1h2c0.55,0,1-0.45,1-1v-1h1v-4c0-0.55-0.45-1-1-1H7 V7c0-1.1,0.9-2,2-2s2,0.9,2,2v10c0,2.21,1.79,4,4,4s4-1.79,4-4v-7h1c0.55,0,1-0.45,1-1V5H20z\"/></g></g>";
    private const string SuccessIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm-2 15-5-5 1.41-1.41L10 14.17l7.59-7.59L19 8l-9 9z\"/>";
    private const string FailureIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm1 15h-2v-2h2v2zm0-4h-2V7h2v6z\"/>";
    private const string DeleteIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V7H6v12zM19 4h-3.5l-1-1h-5l-1 1H5v2h14V4z\"/>";

    /// <summary>
    /// CSS emitted next to the dialog. It sets the minimum width, the two-column auth-row grid used
    /// by the authentication rows, and the flex layout of the action row.
    /// </summary>
    private const string DialogStyles = """
<style>
    .connection-dialog {
        min-width: 450px;
    }

    .consistent-dialog .mud-dialog-content {
        padding: 16px 24px;
    }

    .consistent-dialog .mud-dialog-actions {
        padding: 0;
    }

    .dialog-actions-inner {
        width: 100%;
    }

    .dialog-actions-row {
        display: flex;
        align-items: center;
        padding: 8px 24px 16px;
        gap: 8px;
    }

    .auth-row {
        display: grid;
        grid-template-columns: 1fr 1fr;
        gap: 16px;
        align-items: start;
    }

    .auth-account {
        display: flex;
        flex-direction: column;
        align-items: center;
        justify-content: center;
        gap: 4px;
    }

    .auth-switch-btn {
        padding-left: 0;
    }

    .auth-sign-in-btn {
        padding-left: 0;
        font-size: 1.1rem !important;
        font-weight: 600 !important;
    }

    .auth-username {
        display: flex;
        align-items: center;
        gap: 6px;
        font-size: 0.95rem;
        font-weight: 600;
        line-height: 1.4;
    }
</style>
""";

    /// <summary>
    /// Opens MudDialog with a title, content and actions. The styles are added as a sibling after
    /// the dialog closes. Sequence numbers are fixed per position in the source so Blazor's diff
    /// can match elements between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddComponentParameter(1, "Class", "consistent-dialog");
        builder.AddAttribute(2, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenComponent<MudText>(0);
            title.AddComponentParameter(1, "Typo", Typo.h6);
            title.AddAttribute(2, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Edit Connection")));
            title.CloseComponent();
        }));
        // Method groups cast to RenderFragment run again on every render, so the content always
        // reflects the current field values.
        builder.AddAttribute(3, "DialogContent", (RenderFragment)RenderDialogContent);
        builder.AddAttribute(4, "DialogActions", (RenderFragment)RenderDialogActions);
        builder.CloseComponent();
        builder.AddMarkupContent(5, DialogStyles);
    }

    /// <summary>
    /// Draws the name field, the headings, then either the connector form or an unknown-type
    /// warning, and finally a row with the test button and the last result.
    /// </summary>
    private void RenderDialogContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "connection-dialog");

        builder.OpenComponent<MudTextField<string>>(2);
        builder.AddComponentParameter(3, "Label", "Connection Name");
        builder.AddComponentParameter(4, "Variant", Variant.Outlined);
        builder.AddComponentParameter(5, "Margin", Margin.Dense);
        builder.AddComponentParameter(6, "HelperText", "Name is shared across all environments");
        builder.AddComponentParameter(7, "Class", "mb-4");
        builder.AddComponentParameter(8, "Value", _connectionName);
        // The callback only stores the text; an EventCallback with this component as receiver
        // re-renders the component after it runs.
        builder.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _connectionName = value; }));
        builder.CloseComponent();

        builder.OpenComponent<MudText>(10);
        builder.AddComponentParameter(11, "Typo", Typo.subtitle2);
        builder.AddComponentParameter(12, "Class", "mb-2");
        builder.AddAttribute(13, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Connection Properties")));
        builder.CloseComponent();

        builder.OpenComponent<MudText>(14);
        builder.AddComponentParameter(15, "Typo", Typo.caption);
        builder.AddComponentParameter(16, "Color", Color.Secondary);
        builder.AddComponentParameter(17, "Class", "mb-3");
        builder.AddAttribute(18, "ChildContent", (RenderFragment)(text => text.AddContent(0, "These settings are specific to this environment.")));
        builder.CloseComponent();

        // The connector form is only drawn when a connector was found, so RenderConnectorForm
        // always runs with a non-null connector.
        if (_connector is not null)
        {
            builder.OpenComponent<MudForm>(19);
            builder.AddAttribute(20, "ChildContent", (RenderFragment)RenderConnectorForm);
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<MudAlert>(21);
            builder.AddComponentParameter(22, "Severity", Severity.Warning);
            builder.AddComponentParameter(23, "Dense", true);
            builder.AddAttribute(24, "ChildContent", (RenderFragment)(alert =>
            {
                alert.AddContent(0, "Unknown connector type: ");
                alert.AddContent(1, DataSource.ConnectorType);
            }));
            builder.CloseComponent();
        }

        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "mt-3 d-flex align-center gap-3");

        builder.OpenComponent<MudButton>(27);
        builder.AddComponentParameter(28, "Variant", Variant.Outlined);
        builder.AddComponentParameter(29, "Color", Color.Primary);
        builder.AddComponentParameter(30, "Size", Size.Small);
        builder.AddComponentParameter(31, "StartIcon", TestConnectionIcon);
        builder.AddComponentParameter(32, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, TestConnection));
        // Also disabled with no connector, because TestConnection needs one.
        builder.AddComponentParameter(33, "Disabled", _isTesting || _connector is null);
        builder.AddAttribute(34, "ChildContent", (RenderFragment)(button =>
        {
            // While a test runs, the label becomes a spinner plus "Testing..."; otherwise it reads
            // "Test Connection".
            if (_isTesting)
            {
                button.OpenComponent<MudProgressCircular>(0);
                button.AddComponentParameter(1, "Size", Size.Small);
                button.AddComponentParameter(2, "Indeterminate", true);
                button.AddComponentParameter(3, "Class", "mr-2");
                button.CloseComponent();
                button.AddMarkupContent(4, "<span>Testing...</span>");
            }
            else
            {
                button.AddMarkupContent(5, "<span>Test Connection</span>");
            }
        }));
        builder.CloseComponent();

        if (_testResult is not null)
        {
            // The local copy lets the fragment lambda use a non-null result even though the field
            // is nullable.
            var result = _testResult;
            builder.OpenComponent<MudText>(35);
            builder.AddComponentParameter(36, "Typo", Typo.body2);
            builder.AddComponentParameter(37, "Color", result.Success ? Color.Success : Color.Error);
            builder.AddAttribute(38, "ChildContent", (RenderFragment)(text =>
            {
                text.OpenComponent<MudIcon>(0);
                text.AddComponentParameter(1, "Icon", result.Success ? SuccessIcon : FailureIcon);
                text.AddComponentParameter(2, "Size", Size.Small);
                text.AddComponentParameter(3, "Class", "mr-1");
                text.CloseComponent();
                text.AddContent(4, result.Message);
            }));
            builder.CloseComponent();
        }

        // These two calls close the test row div and then the outer connection-dialog div.
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// For always-Entra types, first adds the fixed authentication row. Then it walks the
    /// connector's properties in order, skipping hidden ones and drawing each as an auth row or an
    /// ordinary field.
    /// </summary>
    private void RenderConnectorForm(RenderTreeBuilder builder)
    {
        if (AlwaysEntraConnectors.Contains(DataSource.ConnectorType))
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "auth-row mb-3");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "auth-dropdown");
            builder.OpenComponent<MudSelect<string>>(4);
            builder.AddComponentParameter(5, "Label", "Authentication");
            builder.AddComponentParameter(6, "Value", EntraAuthOption);
            builder.AddComponentParameter(7, "Disabled", true);
            builder.AddComponentParameter(8, "Variant", Variant.Outlined);
            builder.AddComponentParameter(9, "Margin", Margin.Dense);
            builder.AddAttribute(10, "ChildContent", RenderOptions(new[] { EntraAuthOption }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddContent(11, (RenderFragment)RenderAccountPanel);
            builder.CloseElement();
        }

        // Defensive only: RenderDialogContent calls this method only when a connector exists.
        if (_connector is null) return;

        foreach (var prop in _connector.GetProperties())
        {
            if (!ShouldShowProperty(prop)) continue;

            // An AuthType select that offers the Entra option gets its own two-column row so the
            // account panel can sit beside the dropdown.
            if (prop.Name == "AuthType" && prop.Type == ConnectorPropertyType.Select
                && prop.Options?.Contains(EntraAuthOption) == true)
            {
                // Each property is wrapped in its own fragment, so its inner sequence numbers
                // start fresh; reusing 12 and 13 inside the loop is then fine.
                builder.AddContent(12, (RenderFragment)(row => RenderAuthTypeRow(row, prop)));
                continue;
            }

            builder.AddContent(13, (RenderFragment)(field => RenderPropertyField(field, prop)));
        }
    }

    /// <summary>
    /// Puts the dropdown in the left grid cell. The account panel is added only when the current
    /// value, whether stored or defaulted, is the Entra option, so changing the selection shows or
    /// hides the panel on the next render.
    /// </summary>
    private void RenderAuthTypeRow(RenderTreeBuilder builder, ConnectorProperty prop)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "auth-row mb-3");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "auth-dropdown");
        builder.AddContent(4, (RenderFragment)(select => RenderPropertySelect(select, prop)));
        builder.CloseElement();
        if (GetPropertyValue(prop) == EntraAuthOption)
        {
            builder.AddContent(5, (RenderFragment)RenderAccountPanel);
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Shows the signed-in user's name when authenticated. The button label, icon and CSS class
    /// switch between "Switch Account" and "Sign In...", and both labels call SwitchAccountAsync.
    /// </summary>
    private void RenderAccountPanel(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "auth-account");

        if (AuthService.IsAuthenticated)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "auth-username");
            builder.OpenComponent<MudIcon>(4);
            builder.AddComponentParameter(5, "Icon", AccountIcon);
            builder.AddComponentParameter(6, "Size", Size.Medium);
            builder.AddComponentParameter(7, "Color", Color.Success);
            builder.CloseComponent();
            builder.OpenElement(8, "span");
            builder.AddContent(9, AuthService.CurrentAccount?.Username);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenComponent<MudButton>(10);
        builder.AddComponentParameter(11, "Size", Size.Small);
        builder.AddComponentParameter(12, "Variant", Variant.Text);
        builder.AddComponentParameter(13, "StartIcon", AuthService.IsAuthenticated ? SwitchAccountIcon : SignInIcon);
        builder.AddComponentParameter(14, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SwitchAccountAsync));
        builder.AddComponentParameter(15, "Disabled", _isSwitching);
        builder.AddComponentParameter(16, "Class", AuthService.IsAuthenticated ? "auth-switch-btn" : "auth-sign-in-btn");
        builder.AddAttribute(17, "ChildContent", (RenderFragment)(button =>
        {
            if (_isSwitching)
            {
                button.OpenComponent<MudProgressCircular>(0);
                button.AddComponentParameter(1, "Size", Size.Small);
                button.AddComponentParameter(2, "Indeterminate", true);
                button.AddComponentParameter(3, "Class", "mr-1");
                button.CloseComponent();
            }
            button.AddContent(4, AuthService.IsAuthenticated ? "Switch Account" : "Sign In...");
        }));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// Chooses the control from the property type. Text and Password share one text field, with
    /// Password masking the input. A type not listed here leaves an empty spacing div.
    /// </summary>
    private void RenderPropertyField(RenderTreeBuilder builder, ConnectorProperty prop)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mb-3");

        switch (prop.Type)
        {
            case ConnectorPropertyType.Text:
            case ConnectorPropertyType.Password:
                builder.OpenComponent<MudTextField<string>>(2);
                builder.AddComponentParameter(3, "Label", prop.DisplayName);
                builder.AddComponentParameter(4, "Value", GetPropertyValue(prop));
                builder.AddComponentParameter(5, "ValueChanged", TextChangedCallback(prop));
                builder.AddComponentParameter(6, "Required", prop.IsRequired);
                builder.AddComponentParameter(7, "HelperText", prop.Description);
                if (prop.Type == ConnectorPropertyType.Password)
                    builder.AddComponentParameter(8, "InputType", InputType.Password);
                builder.AddComponentParameter(9, "Variant", Variant.Outlined);
                builder.AddComponentParameter(10, "Margin", Margin.Dense);
                builder.CloseComponent();
                break;

            case ConnectorPropertyType.Select:
                builder.AddContent(11, (RenderFragment)(select => RenderPropertySelect(select, prop)));
                break;

            case ConnectorPropertyType.Number:
                builder.OpenComponent<MudNumericField<int>>(12);
                builder.AddComponentParameter(13, "Label", prop.DisplayName);
                // The stored string is parsed on each render; text that is not a number shows as
                // 0.
                builder.AddComponentParameter(14, "Value", GetNumericValue(prop));
                // Numbers are stored back as their string form, because `_propertyValues` holds
                // only strings.
                builder.AddComponentParameter(15, "ValueChanged", EventCallback.Factory.Create<int>(this, v => SetPropertyValue(prop.Name, v.ToString())));
                builder.AddComponentParameter(16, "Required", prop.IsRequired);
                builder.AddComponentParameter(17, "HelperText", prop.Description);
                builder.AddComponentParameter(18, "Variant", Variant.Outlined);
                builder.AddComponentParameter(19, "Margin", Margin.Dense);
                builder.CloseComponent();
                break;

            case ConnectorPropertyType.Boolean:
                builder.OpenComponent<MudSwitch<bool>>(20);
                builder.AddComponentParameter(21, "Label", prop.DisplayName);
                builder.AddComponentParameter(22, "Value", GetBoolValue(prop));
                // Booleans are stored as "true" or "false"; GetBoolValue reads them back without
                // regard to case.
                builder.AddComponentParameter(23, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => SetPropertyValue(prop.Name, v.ToString().ToLowerInvariant())));
                builder.AddComponentParameter(24, "Color", Color.Primary);
                builder.CloseComponent();
                break;
        }

        builder.CloseElement();
    }

    /// <summary>
    /// String-valued select used both for ordinary Select properties and for the AuthType row; its
    /// choices come from prop.Options.
    /// </summary>
    private void RenderPropertySelect(RenderTreeBuilder builder, ConnectorProperty prop)
    {
        builder.OpenComponent<MudSelect<string>>(0);
        builder.AddComponentParameter(1, "Label", prop.DisplayName);
        builder.AddComponentParameter(2, "Value", GetPropertyValue(prop));
        builder.AddComponentParameter(3, "ValueChanged", TextChangedCallback(prop));
        builder.AddComponentParameter(4, "Required", prop.IsRequired);
        builder.AddComponentParameter(5, "HelperText", prop.Description);
        builder.AddComponentParameter(6, "Variant", Variant.Outlined);
        builder.AddComponentParameter(7, "Margin", Margin.Dense);
        builder.AddAttribute(8, "ChildContent", RenderOptions(prop.Options));
        builder.CloseComponent();
    }

    /// <summary>
    /// Static, so it depends only on its argument. Null options give an empty list, and each option
    /// serves as both the item's value and its label.
    /// </summary>
    private static RenderFragment RenderOptions(IEnumerable<string>? options) => builder =>
    {
        if (options is null) return;

        foreach (var option in options)
        {
            builder.OpenComponent<MudSelectItem<string>>(0);
            builder.AddComponentParameter(1, "Value", option);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(item => item.AddContent(0, option)));
            builder.CloseComponent();
        }
    };

    /// <summary>
    /// Shared by text fields and selects so that both go through SetPropertyValue's trimming and
    /// clearing of the test result.
    /// </summary>
    private EventCallback<string> TextChangedCallback(ConnectorProperty prop) =>
        EventCallback.Factory.Create<string>(this, v => SetPropertyValue(prop.Name, v));

    /// <summary>
    /// Remove sits on the left; a spacer pushes Cancel and Save to the right. Each button here is
    /// disabled while a test runs.
    /// </summary>
    private void RenderDialogActions(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dialog-actions-inner");
        builder.OpenComponent<MudDivider>(2);
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "dialog-actions-row");

        builder.OpenComponent<MudTooltip>(5);
        builder.AddComponentParameter(6, "Arrow", true);
        // The tooltip is turned off when removal is allowed, so the explanation only appears over
        // a disabled Remove button.
        builder.AddComponentParameter(7, "Disabled", CanRemove);
        builder.AddComponentParameter(8, "Text",
            $"{TablesUsingCount} table{(TablesUsingCount == 1 ? "" : "s")} use this connection. Move them to another connection before removing it.");
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(tooltip =>
        {
            tooltip.OpenComponent<MudButton>(0);
            tooltip.AddComponentParameter(1, "Variant", Variant.Outlined);
            tooltip.AddComponentParameter(2, "Color", Color.Error);
            tooltip.AddComponentParameter(3, "StartIcon", DeleteIcon);
            tooltip.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Delete));
            // Disabled during a test or while any table still uses the connection.
            tooltip.AddComponentParameter(5, "Disabled", _isTesting || !CanRemove);
            tooltip.AddAttribute(6, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Remove")));
            tooltip.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudSpacer>(10);
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(11);
        builder.AddComponentParameter(12, "Variant", Variant.Outlined);
        builder.AddComponentParameter(13, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddComponentParameter(14, "Disabled", _isTesting);
        builder.AddAttribute(15, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Cancel")));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(16);
        builder.AddComponentParameter(17, "Color", Color.Primary);
        builder.AddComponentParameter(18, "Variant", Variant.Filled);
        builder.AddComponentParameter(19, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Submit));
        builder.AddComponentParameter(20, "Disabled", _isTesting);
        builder.AddAttribute(21, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Save")));
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Order matters: the connector is looked up before defaults are applied, and defaults are
    /// applied after the stored values load, so a stored value always wins.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (_initialized) return;
        _initialized = true;

        _connectionName = ConnectionId;
        _connector = ConnectorRegistry.Get(DataSource.ConnectorType);
        // Resolve the saved connection's credential.
        _propertyValues = ConnectionSecretVault.Hydrate(DataSource.Properties, DataSource.CredentialKey, CredentialService);

        // Apply connector defaults for missing properties only
        if (_connector is not null)
        {
            foreach (var prop in _connector.GetProperties())
            {
                // Only keys that are missing get a default, and only when it is non-empty. A
                // stored empty string is kept: if the stored values have no Timeout and its
                // default is "30", Timeout becomes "30", but a stored "" stays "".
                if (!_propertyValues.ContainsKey(prop.Name) && !string.IsNullOrEmpty(prop.DefaultValue))
                {
                    _propertyValues[prop.Name] = prop.DefaultValue;
                }
            }
        }
    }

    /// <summary>
    /// A property with no DependsOn is always shown. Otherwise it is shown only when the referenced
    /// property's stored value equals DependsOnValue exactly; defaults are not consulted, so a
    /// missing key counts as null.
    /// </summary>
    private bool ShouldShowProperty(ConnectorProperty prop) =>
        string.IsNullOrEmpty(prop.DependsOn) || GetPropertyValue(prop.DependsOn) == prop.DependsOnValue;

    /// <summary>
    /// Falls back from the stored value to the property's default and then to "", so controls never
    /// get null.
    /// </summary>
    private string GetPropertyValue(ConnectorProperty prop) =>
        GetPropertyValue(prop.Name) ?? prop.DefaultValue ?? "";

    private string? GetPropertyValue(string name) =>
        _propertyValues.TryGetValue(name, out var v) ? v : null;

    /// <summary>
    /// Empty or non-numeric text such as "abc" gives 0.
    /// </summary>
    private int GetNumericValue(ConnectorProperty prop) =>
        int.TryParse(GetPropertyValue(prop), out var v) ? v : 0;

    /// <summary>
    /// "true", "True" and "TRUE" all give true; anything else, including "", gives false.
    /// </summary>
    private bool GetBoolValue(ConnectorProperty prop) =>
        string.Equals(GetPropertyValue(prop), "true", StringComparison.OrdinalIgnoreCase);

    private void TrimPropertyValues()
    {
        // The loop runs over a snapshot of the keys, so it never enumerates the dictionary it
        // writes to.
        foreach (var key in _propertyValues.Keys.ToList())
        {
            _propertyValues[key] = ConnectionStringHelper.TrimConnectionValue(_propertyValues[key]);
        }
    }

    /// <summary>
    /// Every edit passes through here: the value is trimmed, an exact "True" or "False" is lowered,
    /// the value is stored, the stale test result is dropped and the component re-renders.
    /// </summary>
    private void SetPropertyValue(string name, string? value)
    {
        value = ConnectionStringHelper.TrimConnectionValue(value);
        // Normalize "True"/"False" to lowercase
        if (value == "True" || value == "False")
            value = value.ToLowerInvariant();
        _propertyValues[name] = value;
        _testResult = null;
        StateHasChanged();
    }

    /// <summary>
    /// Sets the flag and re-renders before awaiting so the spinner shows during sign-in. Success
    /// and failure each raise a notification, and finally always clears the flag.
    /// </summary>
    private async Task SwitchAccountAsync()
    {
        _isSwitching = true;
        _testResult = null;
        StateHasChanged();

        try
        {
            await AuthService.SwitchAccountAsync();
            Notifications.Add($"Signed in as {AuthService.CurrentAccount?.Username}", Severity.Success);
        }
        catch (Exception ex)
        {
            Notifications.Add($"Sign-in failed: {ex.Message}", Severity.Error);
        }
        finally
        {
            _isSwitching = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Returns at once when there is no connector. It trims first so the test uses the same values
    /// Save would persist.
    /// </summary>
    private async Task TestConnection()
    {
        if (_connector is null) return;

        _isTesting = true;
        _testResult = null;
        StateHasChanged();

        try
        {
            TrimPropertyValues();
            // The connector gets its own copy of the dictionary, so changes it makes to the config
            // don't reach `_propertyValues`.
            var config = new ConnectorConfig(_connector.ConnectorType, new Dictionary<string, string>(_propertyValues));
            _testResult = await _connector.TestConnectionAsync(config);
            // Backstop: a closed sign-in window can still arrive
            // as a failure; show the friendly outcome.
            if (!_testResult.Success && IsAuthCancellation(_testResult.Error))
                _testResult = new ConnectorTestResult(false, "Sign-in was canceled.", null);
        }
        catch (Exception ex)
        {
            // A cancellation can come back as a failed result or as a thrown exception; both paths
            // give the same "Sign-in was canceled." message.
            if (IsAuthCancellation(ex))
            {
                _testResult = new ConnectorTestResult(false, "Sign-in was canceled.", null);
            }
            else
            {
                // Any other exception becomes a failed result that shows its message and keeps the
                // exception.
                _testResult = new ConnectorTestResult(false, ex.Message, ex);
            }
        }
        finally
        {
            _isTesting = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// True when the exception chain carries an authentication error with a
    /// user-cancel message — the user closed the sign-in window, which should
    /// read as an outcome, not an error.
    /// </summary>
    private static bool IsAuthCancellation(Exception? ex)
    {
        // Walks the InnerException chain. For example, a wrapper exception whose inner
        // AuthenticationException reads "Operation Canceled by user" gives true; the message check
        // ignores case.
        while (ex != null)
        {
            if (ex is AldaNo.Core.Services.Interfaces.AuthenticationException authEx
                && authEx.Message.Contains("canceled", StringComparison.OrdinalIgnoreCase))
                return true;
            ex = ex.InnerException;
        }
        return false;
    }

    /// <summary>
    /// Validation stops at the first required, visible property whose stored value is empty or
    /// whitespace, shows a warning and leaves the dialog open. Required properties hidden by
    /// DependsOn are not checked.
    /// </summary>
    private void Submit()
    {
        TrimPropertyValues();

        // Validate required fields
        if (_connector is not null)
        {
            foreach (var prop in _connector.GetProperties())
            {
                if (prop.IsRequired && ShouldShowProperty(prop))
                {
                    // Reads only the stored value; non-empty defaults were already copied in by
                    // OnParametersSet.
                    var value = GetPropertyValue(prop.Name);
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        Notifications.Add($"'{prop.DisplayName}' is required", Severity.Warning);
                        return;
                    }
                }
            }
        }

        // A new object is built instead of changing the DataSource parameter, so the caller's
        // instance stays untouched until it handles the result.
        var result = new DataSourceConnection
        {
            ConnectorType = DataSource.ConnectorType,
            Properties = new Dictionary<string, string>(_propertyValues),
            // Keep the existing credential link.
            CredentialKey = DataSource.CredentialKey
        };
        // Persist the secret through the credential service and keep only
        // non-secret fields in the settings file.
        ConnectionSecretVault.Scrub(result, CredentialService);

        // The feature is tracked only when validation passes and the dialog closes with Save.
        FeatureTracker.TrackFeature("data-source-edit");
        MudDialog.Close(DialogResult.Ok(new ConnectionDialogResult(
            ConnectionDialogAction.Save,
            result,
            _connectionName)));
    }

    /// <summary>
    /// Returns without asking when tables still use the connection. ShowMessageBoxAsync gives a
    /// nullable bool, and only an explicit true closes the dialog. The Delete result carries no
    /// connection and no name.
    /// </summary>
    private async Task Delete()
    {
        // Defensive: the delete button is disabled while tables still
        // reference this connection, but keep the guard here.
        if (!CanRemove) return;

        var confirmed = await DialogService.ShowMessageBoxAsync(
            "Delete Connection",
            $"Are you sure you want to delete '{_connectionName}' from all environments?",
            yesText: "Delete",
            cancelText: "Cancel");

        if (confirmed == true)
        {
            MudDialog.Close(DialogResult.Ok(new ConnectionDialogResult(ConnectionDialogAction.Delete, null)));
        }
    }

    /// <summary>
    /// Closes with a canceled result, so the caller receives no ConnectionDialogResult.
    /// </summary>
    private void Cancel() => MudDialog.Cancel();

    /// <summary>
    /// Tells the caller whether to save the returned connection, along with any rename, or to
    /// delete it.
    /// </summary>
    public enum ConnectionDialogAction { Save, Delete }

    /// <param name="NewName">
    /// The connection's name as entered in the dialog. Connection names are
    /// shared across all environments.
    /// </param>
    public record ConnectionDialogResult(ConnectionDialogAction Action, DataSourceConnection? DataSource, string? NewName = null);
}
