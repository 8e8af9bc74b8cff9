/*
 * Shows a dialog for choosing the processing workspace of one open semantic model, either a
 * globally configured preset or a custom server configuration, and writes the choice back to the
 * model. The render tree is built by hand. The dialog content reads the fields that OnInitialized
 * fills, and user input changes those fields through ValueChanged callbacks, which trigger a
 * re-render. GetCurrentConfig turns the current selection into a single config or null. Both the
 * Test Connection and Save buttons depend on it, so its rules decide when those actions are
 * enabled. Save mutates the model, persists it when it has a file path, closes the dialog, and
 * then starts a best-effort deployment.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using AldaNo.Core.Helpers;
using AldaNo.Core.Models;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Interfaces;
using AldaNo.UI.Services;

namespace AldaNo.UI.Components;

/// <summary>
/// Builds its markup in code rather than Razor, so every sequence number below is local to the
/// builder or lambda that uses it. Each nested RenderFragment restarts from its own numbers.
/// </summary>
public class ModelProcessingSettings : ComponentBase
{
    /// <summary>
    /// SVG path markup passed as the StartIcon of the test button.
    /// </summary>
    private const string TestConnectionIcon = "<g><path d=\"M0,0h24v24H0V0z\" fill=\"none\"/></g><g><g><path d=\"M20,5V4c0-0.55-0.45-1-1-1h-2c-0.55,0-1,0.45-1,1v1h-1v4c0,0.55,0.45,1,1,1h1v7c0,1.1-0.9,2-2,2s-2-0.9-2-2V7 c0-2.21-1.79-4-4-4S5,4.79,5,7v7H4c-0.55,0-1,0.45-1,1v4h1v1c0,0.55,0.45,1,1,1h2c0.55,0,1-0.45,1-1v-1h1v-4c0-0.55-0.45-1-1-1H7 V7c0-1.1,0.9-2,2-2s2,0.9,2,2v10c0,2.21,1.79,4,4,4s4-1.79,4-4v-7h1c0.55,0,1-0.45,1-1V5H20z\"/></g></g>";

    /// <summary>
    /// Emitted after the dialog component as raw markup; the class names here are the ones assigned
    /// by the content builders below.
    /// </summary>
    private const string StyleMarkup = "<style>\r\n    .model-processing-settings {\r\n        display: flex;\r\n        flex-direction: column;\r\n        gap: 16px;\r\n        min-width: 400px;\r\n    }\r\n\r\n    .workspace-source-select {\r\n        margin-bottom: 8px;\r\n    }\r\n\r\n    .preset-select,\r\n    .custom-config {\r\n        display: flex;\r\n        flex-direction: column;\r\n        gap: 12px;\r\n        padding: 12px;\r\n        background-color: var(--mud-palette-background-grey);\r\n        border-radius: 4px;\r\n    }\r\n\r\n    .test-section {\r\n        display: flex;\r\n        justify-content: flex-start;\r\n        margin-top: 8px;\r\n    }\r\n</style>";

    /// <summary>
    /// Supplied by the hosting MudBlazor dialog and used only to close it. It is null when the
    /// component is rendered outside a dialog, which is why both Close calls use the
    /// null-conditional operator.
    /// </summary>
    [CascadingParameter]
    private IMudDialogInstance? MudDialog { get; set; }

    /// <summary>
    /// Optional model to edit. When absent, OnInitialized falls back to the session's active model.
    /// </summary>
    [Parameter]
    public OpenModelState? Model { get; set; }

    [Inject]
    private NotificationService Notifications { get; set; } = default!;

    [Inject]
    private DebugLogService DebugLogService { get; set; } = default!;

    [Inject]
    private AldaNo.Core.Services.Interfaces.IModelService ModelService { get; set; } = default!;

    [Inject]
    private ModelSessionService SessionService { get; set; } = default!;

    [Inject]
    private IProcessingService ProcessingService { get; set; } = default!;

    [Inject]
    private ISettingsService SettingsService { get; set; } = default!;

    [Inject]
    private WorkingModelAutoDeployService AutoDeploy { get; set; } = default!;

    /// <summary>
    /// Chooses which of the two editing panels is rendered and which branch GetCurrentConfig and
    /// Save follow.
    /// </summary>
    private enum WorkspaceSource { Preset, Custom }

    /// <summary>
    /// Resolved model actually edited; everything else reads this rather than the Model parameter.
    /// </summary>
    private OpenModelState? _model;
    /// <summary>
    /// Preset list from the application settings, loaded once in OnInitialized.
    /// </summary>
    private List<ProcessWorkspaceConfig> _presetWorkspaces = new();
    private WorkspaceSource _workspaceSource = WorkspaceSource.Preset;
    /// <summary>
    /// Id of the chosen preset. Null means nothing is chosen, which Save treats as clearing the
    /// workspace.
    /// </summary>
    private Guid? _selectedPresetId;
    /// <summary>
    /// Working copy edited by the custom panel. It starts as a fresh default instance and is
    /// replaced by a clone when the model already has a non-preset workspace.
    /// </summary>
    private ProcessWorkspaceConfig _config = new();
    /// <summary>
    /// True while a connection test is in flight. It disables the test button and swaps its label
    /// for a spinner.
    /// </summary>
    private bool _isTesting;

    /// <summary>
    /// Wraps title, content and actions in a MudDialog. The title falls back to the word Model when
    /// no model is resolved.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddComponentParameter(1, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenComponent<MudText>(2);
            title.AddComponentParameter(3, "Typo", Typo.h6);
            title.AddComponentParameter(4, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(5, "Processing Settings - ");
                text.AddContent(6, _model?.DisplayName ?? "Model");
            }));
            title.CloseComponent();
        }));
        builder.AddComponentParameter(7, "DialogContent", (RenderFragment)BuildDialogContent);
        builder.AddComponentParameter(8, "DialogActions", (RenderFragment)BuildDialogActions);
        builder.CloseComponent();
        builder.AddMarkupContent(9, StyleMarkup);
    }

    /// <summary>
    /// Builds the dialog body. Without a model only a warning is shown, but the action buttons are
    /// still rendered; Save then returns immediately.
    /// </summary>
    private void BuildDialogContent(RenderTreeBuilder content)
    {
        content.OpenElement(0, "div");
        content.AddAttribute(1, "class", "model-processing-settings");

        if (_model == null)
        {
            content.OpenComponent<MudAlert>(2);
            content.AddComponentParameter(3, "Severity", Severity.Warning);
            content.AddComponentParameter(4, "ChildContent", (RenderFragment)(alert => alert.AddContent(5, "No model selected")));
            content.CloseComponent();
        }
        else
        {
            content.OpenComponent<MudText>(6);
            content.AddComponentParameter(7, "Typo", Typo.body2);
            content.AddComponentParameter(8, "Color", Color.Secondary);
            content.AddComponentParameter(9, "Class", "mb-4");
            content.AddComponentParameter(10, "ChildContent", (RenderFragment)(text =>
                text.AddContent(11, "Configure the processing workspace for this semantic model. Each model can use a different server.")));
            content.CloseComponent();

            content.OpenElement(12, "div");
            content.AddAttribute(13, "class", "workspace-source-select");
            content.OpenComponent<MudRadioGroup<WorkspaceSource>>(14);
            content.AddComponentParameter(15, "Value", _workspaceSource);
            // Switching source only changes the mode. The preset selection and the custom fields
            // are both kept, so switching back restores what was there before.
            content.AddComponentParameter(16, "ValueChanged", EventCallback.Factory.Create<WorkspaceSource>(this, value => _workspaceSource = value));
            content.AddComponentParameter(17, "ChildContent", (RenderFragment)(radios =>
            {
                BuildRadio(radios, WorkspaceSource.Preset, "Use preset workspace");
                BuildRadio(radios, WorkspaceSource.Custom, "Custom configuration");
            }));
            content.CloseComponent();
            content.CloseElement();

            // Only one panel exists in the tree at a time. The hidden panel's state lives in
            // fields, not in the components, so it survives being removed.
            if (_workspaceSource == WorkspaceSource.Preset)
            {
                BuildPresetSelect(content);
            }
            else
            {
                BuildCustomConfig(content);
            }

            content.OpenElement(18, "div");
            content.AddAttribute(19, "class", "test-section");
            content.OpenComponent<MudButton>(20);
            content.AddComponentParameter(21, "Variant", Variant.Outlined);
            content.AddComponentParameter(22, "StartIcon", TestConnectionIcon);
            content.AddComponentParameter(23, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, TestConnection));
            // GetCurrentConfig is null in Preset mode with no selection, in Preset mode with an id
            // not found in the list, and in Custom mode with a blank or whitespace server URL.
            content.AddComponentParameter(24, "Disabled", _isTesting || GetCurrentConfig() == null);
            content.AddComponentParameter(25, "ChildContent", (RenderFragment)(button =>
            {
                if (_isTesting)
                {
                    button.OpenComponent<MudProgressCircular>(26);
                    button.AddComponentParameter(27, "Size", Size.Small);
                    button.AddComponentParameter(28, "Indeterminate", true);
                    button.AddComponentParameter(29, "Class", "mr-2");
                    button.CloseComponent();
                    button.AddContent(30, "Testing...");
                }
                else
                {
                    button.AddContent(31, "Test Connection");
                }
            }));
            content.CloseComponent();
            content.CloseElement();
        }

        content.CloseElement();
    }

    /// <summary>
    /// Static helper that renders one radio option. Its sequence numbers are reused for each call
    /// because each call happens inside the same parent fragment.
    /// </summary>
    private static void BuildRadio(RenderTreeBuilder radios, WorkspaceSource value, string text)
    {
        radios.OpenComponent<MudRadio<WorkspaceSource>>(0);
        radios.AddComponentParameter(1, "Value", value);
        radios.AddComponentParameter(2, "Color", Color.Primary);
        radios.AddComponentParameter(3, "ChildContent", (RenderFragment)(label => label.AddContent(4, text)));
        radios.CloseComponent();
    }

    /// <summary>
    /// Renders the preset dropdown with an explicit None entry whose value is null, followed by one
    /// entry per preset labelled with its name and short type label.
    /// </summary>
    private void BuildPresetSelect(RenderTreeBuilder content)
    {
        content.OpenElement(0, "div");
        content.AddAttribute(1, "class", "preset-select");

        content.OpenComponent<MudSelect<Guid?>>(2);
        content.AddComponentParameter(3, "Value", _selectedPresetId);
        content.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, OnPresetSelected));
        content.AddComponentParameter(5, "Label", "Preset Workspace");
        content.AddComponentParameter(6, "Variant", Variant.Outlined);
        content.AddComponentParameter(7, "Margin", Margin.Dense);
        content.AddComponentParameter(8, "HelperText", "Select from globally configured workspaces");
        content.AddComponentParameter(9, "ChildContent", (RenderFragment)(items =>
        {
            items.OpenComponent<MudSelectItem<Guid?>>(10);
            items.AddComponentParameter(11, "Value", (Guid?)null);
            items.AddComponentParameter(12, "ChildContent", (RenderFragment)(item => item.AddContent(13, "-- None --")));
            items.CloseComponent();

            // Each item's lambda captures its own loop variable, since foreach declares a fresh
            // variable per iteration, so every entry shows its own preset.
            foreach (var workspace in _presetWorkspaces)
            {
                items.OpenComponent<MudSelectItem<Guid?>>(14);
                items.AddComponentParameter(15, "Value", (Guid?)workspace.Id);
                items.AddComponentParameter(16, "ChildContent", (RenderFragment)(item =>
                {
                    item.AddContent(17, workspace.Name);
                    item.AddContent(18, " (");
                    item.AddContent(19, GetWorkspaceTypeLabel(workspace.WorkspaceType));
                    item.AddContent(20, ")");
                }));
                items.CloseComponent();
            }
        }));
        content.CloseComponent();

        // With an empty list the dropdown still offers None, and this hint is shown beneath it.
        if (_presetWorkspaces.Count == 0)
        {
            content.OpenComponent<MudAlert>(21);
            content.AddComponentParameter(22, "Severity", Severity.Info);
            content.AddComponentParameter(23, "Dense", true);
            content.AddComponentParameter(24, "Class", "mt-2");
            content.AddComponentParameter(25, "ChildContent", (RenderFragment)(alert =>
                alert.AddContent(26, "No preset workspaces configured. Go to Settings > Processing to add workspaces that can be reused across models.")));
            content.CloseComponent();
        }

        content.CloseElement();
    }

    /// <summary>
    /// Renders the editable fields of _config. Each field writes straight into the working copy, so
    /// edits are kept even if the user switches to Preset mode.
    /// </summary>
    private void BuildCustomConfig(RenderTreeBuilder content)
    {
        content.OpenElement(0, "div");
        content.AddAttribute(1, "class", "custom-config");

        content.OpenComponent<MudTextField<string>>(2);
        content.AddComponentParameter(3, "Label", "Name");
        content.AddComponentParameter(4, "Variant", Variant.Outlined);
        content.AddComponentParameter(5, "Margin", Margin.Dense);
        content.AddComponentParameter(6, "Value", _config.Name);
        content.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _config.Name = value));
        content.CloseComponent();

        content.OpenComponent<MudSelect<WorkspaceType>>(8);
        content.AddComponentParameter(9, "Value", _config.WorkspaceType);
        // Routed through OnWorkspaceTypeChanged instead of a plain setter so the authentication
        // choice is re-checked against the new type.
        content.AddComponentParameter(10, "ValueChanged", EventCallback.Factory.Create<WorkspaceType>(this, OnWorkspaceTypeChanged));
        content.AddComponentParameter(11, "Label", "Workspace Type");
        content.AddComponentParameter(12, "Variant", Variant.Outlined);
        content.AddComponentParameter(13, "Margin", Margin.Dense);
        content.AddComponentParameter(14, "ChildContent", (RenderFragment)(items =>
        {
            BuildWorkspaceTypeItem(items, WorkspaceType.Fabric, "Microsoft Fabric / Power BI Premium");
            BuildWorkspaceTypeItem(items, WorkspaceType.AzureAS, "Azure Analysis Services");
            BuildWorkspaceTypeItem(items, WorkspaceType.SSAS, "SQL Server Analysis Services");
        }));
        content.CloseComponent();

        content.OpenComponent<MudTextField<string>>(15);
        content.AddComponentParameter(16, "Label", "Server URL");
        content.AddComponentParameter(17, "Variant", Variant.Outlined);
        content.AddComponentParameter(18, "Margin", Margin.Dense);
        content.AddComponentParameter(19, "Required", true);
        // The placeholder follows the currently selected workspace type and updates on the
        // re-render after the type changes.
        content.AddComponentParameter(20, "Placeholder", GetServerUrlHint(_config.WorkspaceType));
        content.AddComponentParameter(21, "Value", _config.ServerUrl);
        content.AddComponentParameter(22, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _config.ServerUrl = value));
        content.CloseComponent();

        content.OpenComponent<MudSelect<ProcessWorkspaceAuthType>>(23);
        content.AddComponentParameter(24, "Label", "Authentication");
        content.AddComponentParameter(25, "Variant", Variant.Outlined);
        content.AddComponentParameter(26, "Margin", Margin.Dense);
        content.AddComponentParameter(27, "Value", _config.AuthType);
        content.AddComponentParameter(28, "ValueChanged", EventCallback.Factory.Create<ProcessWorkspaceAuthType>(this, value => _config.AuthType = value));
        content.AddComponentParameter(29, "ChildContent", (RenderFragment)(items =>
        {
            // The offered authentication options come from WorkspaceAuthRules for the current
            // type. This is why AuthType is passed through Coerce whenever the type is set, so the
            // selected value stays among the listed items.
            foreach (var auth in WorkspaceAuthRules.AllowedFor(_config.WorkspaceType))
            {
                items.OpenComponent<MudSelectItem<ProcessWorkspaceAuthType>>(30);
                items.AddComponentParameter(31, "Value", auth);
                items.AddComponentParameter(32, "ChildContent", (RenderFragment)(item => item.AddContent(33, WorkspaceAuthRules.Label(auth))));
                items.CloseComponent();
            }
        }));
        content.CloseComponent();

        // Tenant and client fields appear only for service principal auth. Switching away hides
        // them but keeps their values in _config, and Save stores them with it.
        if (_config.AuthType == ProcessWorkspaceAuthType.ServicePrincipal)
        {
            content.OpenComponent<MudTextField<string>>(34);
            content.AddComponentParameter(35, "Label", "Tenant ID");
            content.AddComponentParameter(36, "Variant", Variant.Outlined);
            content.AddComponentParameter(37, "Margin", Margin.Dense);
            content.AddComponentParameter(38, "Required", true);
            content.AddComponentParameter(39, "Value", _config.TenantId);
            content.AddComponentParameter(40, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _config.TenantId = value));
            content.CloseComponent();

            content.OpenComponent<MudTextField<string>>(41);
            content.AddComponentParameter(42, "Label", "Client ID (App ID)");
            content.AddComponentParameter(43, "Variant", Variant.Outlined);
            content.AddComponentParameter(44, "Margin", Margin.Dense);
            content.AddComponentParameter(45, "Required", true);
            content.AddComponentParameter(46, "Value", _config.ClientId);
            content.AddComponentParameter(47, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _config.ClientId = value));
            content.CloseComponent();
        }

        // Display only. There is no ValueChanged callback, so the field never changes _config.
        content.OpenComponent<MudTextField<string>>(48);
        content.AddComponentParameter(49, "Value", _config.DeployedModelSuffix);
        content.AddComponentParameter(50, "Label", "Deployed Model Suffix");
        content.AddComponentParameter(51, "Variant", Variant.Outlined);
        content.AddComponentParameter(52, "Margin", Margin.Dense);
        content.AddComponentParameter(53, "ReadOnly", true);
        content.AddComponentParameter(54, "HelperText", "Auto-generated from your system username");
        content.CloseComponent();

        content.CloseElement();
    }

    private static void BuildWorkspaceTypeItem(RenderTreeBuilder items, WorkspaceType type, string text)
    {
        items.OpenComponent<MudSelectItem<WorkspaceType>>(0);
        items.AddComponentParameter(1, "Value", type);
        items.AddComponentParameter(2, "ChildContent", (RenderFragment)(item => item.AddContent(3, text)));
        items.CloseComponent();
    }

    /// <summary>
    /// Cancel and Save buttons for the dialog footer.
    /// </summary>
    private void BuildDialogActions(RenderTreeBuilder actions)
    {
        actions.OpenComponent<MudButton>(0);
        actions.AddComponentParameter(1, "Variant", Variant.Outlined);
        actions.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        actions.AddComponentParameter(3, "ChildContent", (RenderFragment)(button => button.AddContent(4, "Cancel")));
        actions.CloseComponent();

        actions.OpenComponent<MudButton>(5);
        actions.AddComponentParameter(6, "Color", Color.Primary);
        actions.AddComponentParameter(7, "Variant", Variant.Filled);
        actions.AddComponentParameter(8, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
        // Save is disabled only in Custom mode without a server URL. In Preset mode it stays
        // enabled even with None selected, and saving then clears the model's workspace.
        actions.AddComponentParameter(9, "Disabled", GetCurrentConfig() == null && _workspaceSource != WorkspaceSource.Preset);
        actions.AddComponentParameter(10, "ChildContent", (RenderFragment)(button => button.AddContent(11, "Save")));
        actions.CloseComponent();
    }

    /// <summary>
    /// Resolves the model, loads presets, and decides the starting mode and values before the first
    /// render.
    /// </summary>
    protected override void OnInitialized()
    {
        _model = Model ?? SessionService.ActiveModel;
        _presetWorkspaces = SettingsService.Settings.ProcessWorkspaces;

        // Initialize based on existing config
        if (_model?.ProcessWorkspace != null)
        {
            var existingConfig = _model.ProcessWorkspace;

            // Check if it matches a preset
            var matchingPreset = _presetWorkspaces.FirstOrDefault(p =>
                p.ServerUrl == existingConfig.ServerUrl &&
                p.WorkspaceType == existingConfig.WorkspaceType &&
                p.AuthType == existingConfig.AuthType &&
                p.TenantId == existingConfig.TenantId &&
                p.ClientId == existingConfig.ClientId &&
                p.CredentialKey == existingConfig.CredentialKey);

            if (matchingPreset != null)
            {
                _workspaceSource = WorkspaceSource.Preset;
                _selectedPresetId = matchingPreset.Id;
            }
            else
            {
                _workspaceSource = WorkspaceSource.Custom;
                // Cloned so that edits in the dialog do not touch the model's stored config until
                // Save assigns it.
                _config = CloneConfig(existingConfig);
            }
        }
        else if (_presetWorkspaces.Count > 0)
        {
            // Default to preset if available
            _selectedPresetId = SettingsService.Settings.DefaultProcessWorkspaceId
                ?? _presetWorkspaces.FirstOrDefault()?.Id;
        }

        // Coerce auth onto the allowed set for the starting workspace type.
        _config.AuthType = WorkspaceAuthRules.Coerce(_config.WorkspaceType, _config.AuthType);
    }

    /// <summary>
    /// Stores the new type and re-derives the auth type in the same step, so the next render lists
    /// matching options with a valid selection.
    /// </summary>
    private void OnWorkspaceTypeChanged(WorkspaceType type)
    {
        _config.WorkspaceType = type;
        // The selected auth option may no longer apply to the new type.
        _config.AuthType = WorkspaceAuthRules.Coerce(type, _config.AuthType);
    }

    /// <summary>
    /// Only records the id; the preset itself is looked up on demand by GetCurrentConfig and Save.
    /// </summary>
    private void OnPresetSelected(Guid? presetId)
    {
        _selectedPresetId = presetId;
    }

    /// <summary>
    /// Returns the config the buttons act on. In Preset mode it is the list entry itself, not a
    /// copy; in Custom mode it is the working copy.
    /// </summary>
    private ProcessWorkspaceConfig? GetCurrentConfig()
    {
        if (_workspaceSource == WorkspaceSource.Preset && _selectedPresetId.HasValue)
        {
            return _presetWorkspaces.FirstOrDefault(p => p.Id == _selectedPresetId);
        }
        else if (_workspaceSource == WorkspaceSource.Custom && !string.IsNullOrWhiteSpace(_config.ServerUrl))
        {
            return _config;
        }
        return null;
    }

    /// <summary>
    /// Tests the currently selected config through the processing service and reports the outcome
    /// as a notification.
    /// </summary>
    private async Task TestConnection()
    {
        var config = GetCurrentConfig();
        if (config == null) return;

        // Re-rendered before the await so the spinner and disabled state appear while the test
        // runs.
        _isTesting = true;
        StateHasChanged();

        try
        {
            // Show browser prompt if interactive auth
            if (config.AuthType == ProcessWorkspaceAuthType.AzureADInteractive)
            {
                Notifications.Add("Signing in to Azure AD...", Severity.Info);
            }

            // Two kinds of failure are reported separately: a result with Success false shows its
            // Message, and a thrown exception shows the exception message.
            var result = await ProcessingService.TestConnectionAsync(config);

            if (result.Success)
            {
                Notifications.Add($"Connection successful! Server version: {result.ServerVersion}", Severity.Success);
            }
            else
            {
                Notifications.Add($"Connection failed: {result.Message}", Severity.Error);
            }
        }
        catch (Exception ex)
        {
            Notifications.Add($"Connection test failed: {ex.Message}", Severity.Error);
        }
        finally
        {
            // Runs on success, failure and exception alike, so the button always comes back
            // enabled.
            _isTesting = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Applies the selection to the model, persists it, then closes the dialog and starts
    /// deployment. Closing and deployment happen only if persisting did not throw.
    /// </summary>
    private async Task Save()
    {
        if (_model == null) return;

        var config = GetCurrentConfig();

        // Set the model's domain object property directly
        if (_workspaceSource == WorkspaceSource.Preset && _selectedPresetId.HasValue)
        {
            // Copy the selected preset
            var preset = _presetWorkspaces.FirstOrDefault(p => p.Id == _selectedPresetId);
            // A preset is cloned with a new Id so the model does not share the settings object. If
            // the id is no longer in the list, the workspace is cleared.
            _model.ProcessWorkspace = preset != null ? CloneConfig(preset) : null;
        }
        else if (_workspaceSource == WorkspaceSource.Custom)
        {
            // Custom config on this model
            _model.ProcessWorkspace = _config;
        }
        else
        {
            // No processing workspace
            _model.ProcessWorkspace = null;
        }

        // Save the model
        if (!string.IsNullOrEmpty(_model.FilePath))
        {
            try
            {
                await ModelService.SaveAsync(_model);
            }
            catch (Exception ex)
            {
                // On a failed save the dialog stays open for another attempt. The model's
                // in-memory workspace has already been replaced at this point.
                DebugLogService.LogError("ModelProcessingSettings", $"Failed to save working server: {ex.Message}", ex.ToString());
                Notifications.Add($"Failed to save: {ex.Message}", Severity.Error);
                return;
            }
        }

        // Lets other views that depend on the session refresh with the new workspace.
        SessionService.NotifySessionChanged();
        MudDialog?.Close(DialogResult.Ok(true));
        Notifications.Add("Processing settings saved", Severity.Success);

        // Auto-deploy the model to the configured workspace (best-effort).
        if (_model.ProcessWorkspace != null)
        {
            // Started without awaiting, so the dialog closes and the success notification shows
            // without waiting for deployment.
            _ = AutoDeploy.TryAutoDeployAsync(_model);
        }
    }

    /// <summary>
    /// Closes the dialog with a cancel result. Nothing is written to the model, since edits were
    /// held only in this component's fields.
    /// </summary>
    private void Cancel()
    {
        MudDialog?.Close(DialogResult.Cancel());
    }

    /// <summary>
    /// Copies every connection-related field but always assigns a fresh Id. This is why
    /// OnInitialized cannot match presets by Id.
    /// </summary>
    private static ProcessWorkspaceConfig CloneConfig(ProcessWorkspaceConfig source)
    {
        return new ProcessWorkspaceConfig
        {
            Id = Guid.NewGuid(),
            Name = source.Name,
            WorkspaceType = source.WorkspaceType,
            ServerUrl = source.ServerUrl,
            AuthType = source.AuthType,
            TenantId = source.TenantId,
            ClientId = source.ClientId,
            CredentialKey = source.CredentialKey,
            AutoCleanupOnClose = source.AutoCleanupOnClose
        };
    }

    /// <summary>
    /// Short type name shown in brackets after each preset's name. Unlisted types fall back to the
    /// enum member name.
    /// </summary>
    private static string GetWorkspaceTypeLabel(WorkspaceType type) => type switch
    {
        WorkspaceType.Fabric => "Fabric",
        WorkspaceType.AzureAS => "Azure AS",
        WorkspaceType.SSAS => "SSAS",
        _ => type.ToString()
    };

    /// <summary>
    /// Placeholder text for the server URL field by workspace type. Unlisted types get an empty
    /// placeholder.
    /// </summary>
    private static string GetServerUrlHint(WorkspaceType type) => type switch
    {
        WorkspaceType.Fabric => "powerbi://api.powerbi.com/v1.0/myorg/WorkspaceName",
        WorkspaceType.AzureAS => "asazure://region.asazure.windows.net/servername",
        WorkspaceType.SSAS => "localhost\\instance or servername",
        _ => ""
    };
}
