/*
 * Renders a MudBlazor dialog for choosing one of the active model's configured environments and
 * publishing the in-session tabular model to that environment's saved target. OnInitialized loads
 * the environment set and preselects a profile. SelectEnvironment changes the choice, and
 * BuildRenderTree and BuildDialogContent redraw from the fields whenever the component re-renders.
 * Publish runs an ordered pipeline: advisory schema validation, an optional culture check against
 * an existing target model, cloning the model and swapping its connections to the environment's,
 * then routing to either the template deployment service or the XMLA processing service. The
 * shared _isPublishing flag locks selection, inputs and buttons, and Publish's finally block
 * clears it and restores dismissal.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using AldaNo.Core.Connectors;
using AldaNo.Core.Helpers;
using AldaNo.Core.Models;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Interfaces;
using AldaNo.UI.Components.Dialogs;
using AldaNo.UI.Services;
using System.Text.RegularExpressions;

namespace AldaNo.UI.Components;

/// <summary>
/// Markup is built in code through RenderTreeBuilder rather than a Razor template, so every element
/// and parameter below carries an explicit sequence number that the renderer uses to match frames
/// between renders.
/// </summary>
public class PublishDialog : ComponentBase
{
    /// <summary>
    /// Supplied by the enclosing MudBlazor dialog host. Publish uses it to block and re-allow
    /// dismissal and to close with an Ok result on success, and Cancel dismisses through it.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
    [Inject] private ISettingsService SettingsService { get; set; } = null!;
    [Inject] private ConnectorRegistry ConnectorRegistry { get; set; } = null!;
    [Inject] private DebugLogService DebugLogService { get; set; } = null!;
    [Inject] private IDialogService DialogService { get; set; } = null!;
    [Inject] private NotificationService Notifications { get; set; } = null!;
    [Inject] private IProcessingService ProcessingService { get; set; } = null!;
    [Inject] private IDeploymentService DeploymentService { get; set; } = null!;
    /// <summary>
    /// Source of the active model, read by OnInitialized, GetTargetDatabaseName,
    /// CheckCultureMismatchAsync and each step of Publish.
    /// </summary>
    [Inject] private ModelSessionService SessionService { get; set; } = null!;
    [Inject] private IEnvironmentService EnvironmentService { get; set; } = null!;

    /// <summary>
    /// Raw CSS emitted through AddMarkupContent at the end of BuildRenderTree. The class names here
    /// are the ones BuildDialogContent and GetColorClass assign, so renaming one side means
    /// renaming the other.
    /// </summary>
    private const string DialogStyles = @"<style>
    .publish-dialog-content {
        min-width: 450px;
        padding: 8px 0;
    }

    .environment-list {
        display: flex;
        flex-direction: column;
        gap: 8px;
        max-height: 250px;
        overflow-y: auto;
    }

    .environment-option {
        padding: 12px 16px;
        border: 1px solid var(--mud-palette-lines-default);
        border-radius: 8px;
        cursor: pointer;
        transition: all 0.15s ease;
    }

    .environment-option:hover:not(.disabled) {
        border-color: var(--mud-palette-primary);
        background-color: var(--mud-palette-primary-hover);
    }

    .environment-option.selected {
        border-color: var(--mud-palette-primary);
        background-color: var(--mud-palette-primary-hover);
    }

    .environment-option.disabled {
        opacity: 0.5;
        cursor: not-allowed;
    }

    /* Publish in flight — selection is locked in (SelectEnvironment also guards). */
    .environment-option.locked {
        pointer-events: none;
        opacity: 0.65;
    }

    .env-header {
        display: flex;
        align-items: center;
        gap: 8px;
    }

    .env-dot {
        width: 12px;
        height: 12px;
        border-radius: 50%;
        flex-shrink: 0;
    }

    .env-name {
        font-weight: 500;
    }

    .env-target {
        margin-left: 20px;
        margin-top: 4px;
    }

    .env-blue { background-color: #2196F3; }
    .env-green { background-color: #4CAF50; }
    .env-orange { background-color: #FF9800; }
    .env-red { background-color: #F44336; }
    .env-purple { background-color: #9C27B0; }

    .publish-details {
        background-color: var(--mud-palette-background);
        border-radius: 4px;
        padding: 12px 16px;
    }

    .detail-row {
        display: flex;
        justify-content: space-between;
        padding: 4px 0;
    }

    .detail-row:not(:last-child) {
        border-bottom: 1px solid var(--mud-palette-lines-default);
    }
</style>";

    /// <summary>
    /// Profiles of the active model's environment set. It stays an empty list when there is no
    /// active model or no set, which makes the content show the no-environments warning and leaves
    /// Publish disabled.
    /// </summary>
    private List<EnvironmentProfile> _environments = new();
    /// <summary>
    /// The id and the profile below are assigned together in OnInitialized and SelectEnvironment.
    /// The id drives the selected highlight, while the profile feeds the details panel and Publish.
    /// If the active id matches no profile, the id is set but the profile stays null, so nothing
    /// can publish until another option is clicked.
    /// </summary>
    private Guid? _selectedEnvironmentId;
    /// <summary>
    /// Id of the set's active profile, used only for the initial selection and the Active chip.
    /// </summary>
    private Guid? _activeEnvironmentId;
    private EnvironmentProfile? _selectedEnvironment;
    private bool _processAfterDeploy;
    /// <summary>
    /// Defaults to true. Publish copies it onto the target before deploying, and it also decides
    /// whether the culture mismatch check runs at all.
    /// </summary>
    private bool _overwriteExisting = true;
    /// <summary>
    /// Only offered for template workspaces and only passed to DeploymentService.PublishAsync; the
    /// XMLA route never receives it.
    /// </summary>
    private bool _allowDataLossClear;
    /// <summary>
    /// True from the start of Publish until its finally block. While set, it locks environment
    /// selection, disables every checkbox and both buttons, and shows the progress bar with
    /// _publishStatus.
    /// </summary>
    private bool _isPublishing;
    /// <summary>
    /// Text under the progress bar, overwritten at each pipeline step and by every deployment
    /// progress report.
    /// </summary>
    private string _publishStatus = "";

    /// <summary>
    /// True only with a selected profile that has a publish target and no publish already running.
    /// A profile without a target can be selected only by OnInitialized, so in that case this stays
    /// false until the user clicks an option that has one.
    /// </summary>
    private bool CanPublish => _selectedEnvironment?.PublishTarget != null && !_isPublishing;

    /// <summary>
    /// Builds the dialog shell: a title with icon, DialogContent from BuildDialogContent, and the
    /// Cancel and Publish actions, whose Disabled states are recomputed from _isPublishing and
    /// CanPublish on every render.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddAttribute(1, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenElement(2, "div");
            title.AddAttribute(3, "class", "d-flex align-center gap-2");
            title.OpenComponent<MudIcon>(4);
            title.AddComponentParameter(5, "Icon", Icons.Material.Filled.CloudUpload);
            title.CloseComponent();
            title.OpenComponent<MudText>(7);
            title.AddComponentParameter(8, "Typo", Typo.h6);
            title.AddAttribute(9, "ChildContent", (RenderFragment)(text => text.AddContent(10, "Publish Model")));
            title.CloseComponent();
            title.CloseElement();
        }));
        // Passed as a method group so the content is rebuilt from the current field values on each
        // render.
        builder.AddAttribute(11, "DialogContent", (RenderFragment)BuildDialogContent);
        builder.AddAttribute(155, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(156);
            actions.AddComponentParameter(157, "Variant", Variant.Outlined);
            actions.AddComponentParameter(158, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            // Cancel is disabled during a publish, matching the backdrop-click and Escape lock
            // that Publish applies through SetOptionsAsync.
            actions.AddComponentParameter(159, "Disabled", _isPublishing);
            actions.AddAttribute(160, "ChildContent", (RenderFragment)(text => text.AddContent(161, "Cancel")));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(163);
            actions.AddComponentParameter(164, "Color", Color.Primary);
            actions.AddComponentParameter(165, "Variant", Variant.Filled);
            actions.AddComponentParameter(166, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Publish));
            actions.AddComponentParameter(167, "Disabled", !CanPublish || _isPublishing);
            actions.AddComponentParameter(168, "StartIcon", Icons.Material.Filled.CloudUpload);
            actions.AddAttribute(169, "ChildContent", (RenderFragment)(text => text.AddContent(170, "Publish")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
        // The style block is a sibling frame after the MudDialog component, not part of its
        // content.
        builder.AddMarkupContent(172, DialogStyles);
    }

    /// <summary>
    /// Lays out three regions. The first is a status line that picks one of three messages: the
    /// no-environments warning, the no-target warning, or a confirmation sentence. The second is
    /// the clickable environment list. The third, rendered only when the selection has a publish
    /// target, holds the deployment details, the option checkboxes and the progress display.
    /// </summary>
    private void BuildDialogContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "publish-dialog-content");

        if (_environments.Count == 0)
        {
            builder.OpenComponent<MudAlert>(14);
            builder.AddComponentParameter(15, "Severity", Severity.Warning);
            builder.AddComponentParameter(16, "Class", "mb-4");
            builder.AddAttribute(17, "ChildContent", (RenderFragment)(text => text.AddContent(18,
                "No environments configured. Create an environment with a publish workspace or server configured first.")));
            builder.CloseComponent();
        }
        else if (_selectedEnvironment?.PublishTarget is null)
        {
            // Reached when environments exist but the selection is null or has no target, for
            // example when the first profile taken by OnInitialized lacks one.
            builder.OpenComponent<MudAlert>(19);
            builder.AddComponentParameter(20, "Severity", Severity.Warning);
            builder.AddComponentParameter(21, "Class", "mb-4");
            builder.AddAttribute(22, "ChildContent", (RenderFragment)(text => text.AddContent(23,
                "The selected environment does not have a publish workspace or server configured.")));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<MudText>(24);
            builder.AddComponentParameter(25, "Typo", Typo.body1);
            builder.AddComponentParameter(26, "Class", "mb-4");
            builder.AddAttribute(27, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(28, "You are about to publish to the ");
                text.OpenElement(29, "strong");
                // The null-forgiving operator rests on the branches above: this one runs only when
                // _selectedEnvironment and its PublishTarget are both non-null.
                text.AddContent(30, _selectedEnvironment!.Name);
                text.CloseElement();
                text.AddContent(31, " environment.");
            }));
            builder.CloseComponent();
        }

        builder.OpenComponent<MudText>(32);
        builder.AddComponentParameter(33, "Typo", Typo.subtitle2);
        builder.AddComponentParameter(34, "Class", "mb-2");
        builder.AddAttribute(35, "ChildContent", (RenderFragment)(text => text.AddContent(36, "Select Environment")));
        builder.CloseComponent();

        builder.OpenElement(38, "div");
        builder.AddAttribute(39, "class", "environment-list");
        // Every profile is listed, including ones without a target. Those are styled disabled, but
        // their clicks are rejected by SelectEnvironment, not by the markup.
        foreach (var env in _environments)
        {
            builder.OpenElement(40, "div");
            // Joins up to three state modifiers into the class string. For a selected profile with
            // a target while idle, it yields "environment-option selected" followed by blank slots
            // for the absent states, which CSS class matching ignores.
            builder.AddAttribute(41, "class",
                $"environment-option {(env.Id == _selectedEnvironmentId ? "selected" : "")} {(env.PublishTarget is null ? "disabled" : "")} {(_isPublishing ? "locked" : "")}");
            // Each foreach iteration in C# gets its own env variable, so each option's click
            // handler selects its own profile.
            builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectEnvironment(env)));

            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "env-header");
            builder.OpenElement(45, "span");
            // GetColorClass maps the profile's color name to one of the dot classes defined in
            // DialogStyles.
            builder.AddAttribute(46, "class", "env-dot " + GetColorClass(env.IconColor));
            builder.CloseElement();
            builder.OpenComponent<MudText>(48);
            builder.AddComponentParameter(49, "Typo", Typo.body1);
            builder.AddComponentParameter(50, "Class", "env-name");
            builder.AddAttribute(51, "ChildContent", (RenderFragment)(text => text.AddContent(52, env.Name)));
            builder.CloseComponent();
            // The chip marks the set's active profile, which can differ from the current selection
            // once the user clicks another option.
            if (env.Id == _activeEnvironmentId)
            {
                builder.OpenComponent<MudChip<string>>(53);
                builder.AddComponentParameter(54, "Size", Size.Small);
                builder.AddComponentParameter(55, "Color", Color.Info);
                builder.AddComponentParameter(56, "Class", "ml-2");
                builder.AddAttribute(57, "ChildContent", (RenderFragment)(text => text.AddContent(58, "Active")));
                builder.CloseComponent();
            }
            builder.CloseElement();

            // Under each name, the caption shows the target's server URL, or a warning when the
            // profile has no target.
            if (env.PublishTarget is not null)
            {
                builder.OpenComponent<MudText>(59);
                builder.AddComponentParameter(60, "Typo", Typo.caption);
                builder.AddComponentParameter(61, "Color", Color.Secondary);
                builder.AddComponentParameter(62, "Class", "env-target");
                builder.AddAttribute(63, "ChildContent", (RenderFragment)(text => text.AddContent(64, env.PublishTarget.ServerUrl)));
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<MudText>(65);
                builder.AddComponentParameter(66, "Typo", Typo.caption);
                builder.AddComponentParameter(67, "Color", Color.Warning);
                builder.AddComponentParameter(68, "Class", "env-target");
                builder.AddAttribute(69, "ChildContent", (RenderFragment)(text => text.AddContent(70, "No publish workspace or server configured")));
                builder.CloseComponent();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        // The checkboxes and the progress bar also sit inside this block, so none of them render
        // without a publishable selection.
        if (_selectedEnvironment?.PublishTarget is not null)
        {
            builder.OpenComponent<MudDivider>(71);
            builder.AddComponentParameter(72, "Class", "my-4");
            builder.CloseComponent();

            builder.OpenComponent<MudText>(73);
            builder.AddComponentParameter(74, "Typo", Typo.subtitle2);
            builder.AddComponentParameter(75, "Class", "mb-2");
            builder.AddAttribute(76, "ChildContent", (RenderFragment)(text => text.AddContent(77, "Deployment Details")));
            builder.CloseComponent();

            builder.OpenElement(78, "div");
            builder.AddAttribute(79, "class", "publish-details");

            builder.OpenElement(80, "div");
            builder.AddAttribute(81, "class", "detail-row");
            builder.OpenComponent<MudText>(82);
            builder.AddComponentParameter(83, "Typo", Typo.body2);
            builder.AddComponentParameter(84, "Color", Color.Secondary);
            builder.AddAttribute(85, "ChildContent", (RenderFragment)(text => text.AddContent(86, "Server:")));
            builder.CloseComponent();
            builder.OpenComponent<MudText>(88);
            builder.AddComponentParameter(89, "Typo", Typo.body2);
            builder.AddAttribute(90, "ChildContent", (RenderFragment)(text => text.AddContent(91, _selectedEnvironment!.PublishTarget!.ServerUrl)));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(93, "div");
            builder.AddAttribute(94, "class", "detail-row");
            builder.OpenComponent<MudText>(95);
            builder.AddComponentParameter(96, "Typo", Typo.body2);
            builder.AddComponentParameter(97, "Color", Color.Secondary);
            builder.AddAttribute(98, "ChildContent", (RenderFragment)(text => text.AddContent(99, "Target Database:")));
            builder.CloseComponent();
            builder.OpenComponent<MudText>(101);
            builder.AddComponentParameter(102, "Typo", Typo.body2);
            // Shows the configured target name, or the fallback that GetTargetDatabaseName
            // computes.
            builder.AddAttribute(103, "ChildContent", (RenderFragment)(text => text.AddContent(104, GetTargetDatabaseName())));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(106, "div");
            builder.AddAttribute(107, "class", "detail-row");
            builder.OpenComponent<MudText>(108);
            builder.AddComponentParameter(109, "Typo", Typo.body2);
            builder.AddComponentParameter(110, "Color", Color.Secondary);
            builder.AddAttribute(111, "ChildContent", (RenderFragment)(text => text.AddContent(112, "Authentication:")));
            builder.CloseComponent();
            builder.OpenComponent<MudText>(114);
            builder.AddComponentParameter(115, "Typo", Typo.body2);
            builder.AddAttribute(116, "ChildContent", (RenderFragment)(text => text.AddContent(117, _selectedEnvironment!.PublishTarget!.AuthType)));
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();

            // The checkboxes write straight back into the option fields through ValueChanged. They
            // are disabled while publishing, so the options cannot change while Publish reads
            // them.
            builder.OpenComponent<MudCheckBox<bool>>(118);
            builder.AddComponentParameter(119, "Label", "Overwrite if database exists");
            builder.AddComponentParameter(120, "Color", Color.Primary);
            builder.AddComponentParameter(121, "Disabled", _isPublishing);
            builder.AddComponentParameter(122, "Class", "mt-3");
            builder.AddComponentParameter(123, "Value", _overwriteExisting);
            builder.AddComponentParameter(124, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => _overwriteExisting = value));
            builder.CloseComponent();

            builder.OpenComponent<MudCheckBox<bool>>(125);
            builder.AddComponentParameter(126, "Label", "Process tables after deployment");
            builder.AddComponentParameter(127, "Color", Color.Primary);
            builder.AddComponentParameter(128, "Disabled", _isPublishing);
            builder.AddComponentParameter(129, "Value", _processAfterDeploy);
            builder.AddComponentParameter(130, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => _processAfterDeploy = value));
            builder.CloseComponent();

            // The data-loss option appears only for template workspaces. That is the same
            // condition Publish uses to route to DeploymentService.PublishAsync, the only call
            // that receives the option.
            if (_selectedEnvironment.PublishTarget?.WorkspaceType == WorkspaceType.Template)
            {
                builder.OpenComponent<MudCheckBox<bool>>(131);
                builder.AddComponentParameter(132, "Label", "Clear existing data if the model can't be updated in place");
                builder.AddComponentParameter(133, "Color", Color.Warning);
                builder.AddComponentParameter(134, "Disabled", _isPublishing);
                builder.AddComponentParameter(135, "Value", _allowDataLossClear);
                builder.AddComponentParameter(136, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => _allowDataLossClear = value));
                builder.CloseComponent();

                builder.OpenComponent<MudText>(138);
                builder.AddComponentParameter(139, "Typo", Typo.caption);
                builder.AddComponentParameter(140, "Color", Color.Secondary);
                builder.AddComponentParameter(141, "Class", "ml-8");
                builder.AddAttribute(142, "ChildContent", (RenderFragment)(text => text.AddContent(143,
                    "When a schema change would otherwise fail with \"changes will cause data deletion\", " +
                    "the deployed model's data is cleared so the publish can complete. The data is lost.")));
                builder.CloseComponent();
            }

            // The indeterminate bar plus _publishStatus give the only feedback during a publish,
            // since the buttons and list are locked.
            if (_isPublishing)
            {
                builder.OpenComponent<MudProgressLinear>(144);
                builder.AddComponentParameter(145, "Indeterminate", true);
                builder.AddComponentParameter(146, "Color", Color.Primary);
                builder.AddComponentParameter(147, "Class", "mt-4");
                builder.CloseComponent();

                builder.OpenComponent<MudText>(149);
                builder.AddComponentParameter(150, "Typo", Typo.body2);
                builder.AddComponentParameter(151, "Color", Color.Secondary);
                builder.AddComponentParameter(152, "Class", "mt-2");
                builder.AddAttribute(153, "ChildContent", (RenderFragment)(text => text.AddContent(154, _publishStatus)));
                builder.CloseComponent();
            }
        }

        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // Load the environments the user has explicitly configured for the active
        // model. The dialog only picks one and publishes to its saved target. When
        // there are no environments the picker shows a create-an-environment prompt
        // and publishing is disabled.
        if (SessionService.ActiveModel is null) return;
        // A null set leaves the empty list in place, so the no-environments warning shows.
        var envSet = EnvironmentService.GetEnvironments(SessionService.ActiveModel);
        if (envSet is null) return;

        _environments = envSet.Profiles;
        _activeEnvironmentId = envSet.ActiveProfileId;
        // Preselection prefers the set's active profile. Otherwise the first profile is taken
        // directly, even if it has no publish target, which leaves the no-target warning showing
        // until another option is clicked.
        if (_activeEnvironmentId is not null)
        {
            _selectedEnvironmentId = _activeEnvironmentId;
            _selectedEnvironment = _environments.FirstOrDefault(e => e.Id == _activeEnvironmentId);
        }
        else if (_environments.Count > 0)
        {
            _selectedEnvironmentId = _environments[0].Id;
            _selectedEnvironment = _environments[0];
        }
    }

    private void SelectEnvironment(EnvironmentProfile env)
    {
        // Lock the selection once a publish is in flight — re-targeting mid-publish
        // would change which workspace/database the final outcome lands on.
        if (_isPublishing) return;
        // Through a click, a profile without a publish target can never become the selection.
        if (env.PublishTarget is null) return;
        _selectedEnvironmentId = env.Id;
        _selectedEnvironment = env;
    }

    /// <summary>
    /// Matching is case-sensitive, so names outside the five listed, including "blue" in lower case
    /// or a null color, fall through to the blue dot.
    /// </summary>
    private static string GetColorClass(string color) => color switch
    {
        "Blue" => "env-blue",
        "Green" => "env-green",
        "Orange" => "env-orange",
        "Red" => "env-red",
        "Purple" => "env-purple",
        _ => "env-blue"
    };

    /// <summary>
    /// Display-only name resolution: a non-blank configured TargetDatabaseName wins, then the TOM
    /// model's Name, then the session model's DisplayName, then "Unknown". For example, a target
    /// name of whitespace counts as blank, so a model named Sales shows "Sales".
    /// </summary>
    private string GetTargetDatabaseName()
    {
        if (!string.IsNullOrWhiteSpace(_selectedEnvironment?.PublishTarget?.TargetDatabaseName))
            return _selectedEnvironment.PublishTarget.TargetDatabaseName;
        return SessionService.ActiveModel?.TomModel?.Model?.Name ?? SessionService.ActiveModel?.DisplayName ?? "Unknown";
    }

    /// <summary>
    /// Runs the publish pipeline in a fixed order. Every early return after the lock (validation
    /// canceled, culture mismatch declined, unmatched connections) still passes through finally,
    /// which clears _isPublishing and re-enables dismissal.
    /// </summary>
    private async Task Publish()
    {
        // Returning here happens before anything is locked, so it needs no cleanup.
        if (_selectedEnvironment?.PublishTarget is null || SessionService.ActiveModel?.TomModel is null)
            return;

        // Set before the first await so the render Blazor performs when the handler yields already
        // shows the locked state.
        _isPublishing = true;
        _publishStatus = "Checking target model...";

        // Block dialog from being dismissed while publishing.
        await MudDialog.SetOptionsAsync(new DialogOptions
        {
            MaxWidth = MaxWidth.Small,
            FullWidth = true,
            BackdropClick = false,
            CloseOnEscapeKey = false
        });
        StateHasChanged();

        Exception? caught = null;
        try
        {
            // publishTarget refers to the same object as _selectedEnvironment.PublishTarget. Both
            // deployment routes receive it with OverwriteExisting taken from the checkbox.
            var publishTarget = _selectedEnvironment.PublishTarget;
            // The dialog's copy of the environment carries the dialog's choice to both publish routes.
            publishTarget.OverwriteExisting = _overwriteExisting;
            // The culture is read from the in-session model before cloning and is used only by the
            // culture check.
            var localCulture = SessionService.ActiveModel.TomModel.Model?.Culture;

            // --- Pre-publish schema validation (advisory, never blocks) ------------
            // Runs while the dialog is still open so a findings dialog can appear
            // page-side; it fires regardless of the overwrite setting.
            var tomModel = SessionService.ActiveModel.TomModel.Model;
            if (tomModel is not null)
            {
                _publishStatus = "Validating semantic model structure...";
                StateHasChanged();
                var activeModel = SessionService.ActiveModel;
                var envId = _selectedEnvironment.Id;
                // The validator gets a resolver from a data source name to the selected
                // environment's connection, and ConnectorRegistry.Get as the connector lookup. An
                // ArgumentException from GetConnectionForEnvironment comes back as null instead of
                // reaching the outer catch and aborting the publish. activeModel and envId are
                // captured into locals for the callback.
                var validation = await PublishSchemaValidator.ValidateAsync(
                    tomModel,
                    name =>
                    {
                        try { return EnvironmentService.GetConnectionForEnvironment(activeModel, envId, name); }
                        catch (ArgumentException) { return null; }
                    },
                    ConnectorRegistry.Get);

                // With no issues, the findings dialog is skipped. With any issue, whatever its
                // severity, the user must confirm on the findings dialog to continue.
                if (validation.Issues.Count > 0)
                {
                    // Console log so users with the log open can see schema findings.
                    DebugLogService.Log(
                        "PublishDialog",
                        $"Schema validation for '{_selectedEnvironment.Name}': {validation.Issues.Count} issue(s) — " +
                        string.Join("; ", validation.Issues.Select(i => $"[{i.Severity}] {i.TableName}: {i.Detail}")));

                    var validationParams = new DialogParameters<PublishValidationDialog>
                    {
                        { x => x.Result, validation },
                        { x => x.ModelName, SessionService.ActiveModel.DisplayName }
                    };
                    var validationDialog = await DialogService.ShowAsync<PublishValidationDialog>(
                        "Schema Validation",
                        validationParams,
                        new DialogOptions { MaxWidth = MaxWidth.Medium, FullWidth = true });
                    // Awaiting Result suspends Publish until the findings dialog closes. A null or
                    // canceled result ends the publish before any connection swap or deployment.
                    var validationResult = await validationDialog.Result;

                    // Cancel on the findings page = stop the publish before deploy.
                    if (validationResult is null || validationResult.Canceled)
                        return;
                }
            }
            // -----------------------------------------------------------------------

            // Check for culture mismatch before deploying (only when overwriting)
            if (_overwriteExisting)
            {
                // Returns false only when the user declines the mismatch dialog. Unresolvable
                // workspaces, missing models and lookup failures all let the publish continue.
                var proceed = await CheckCultureMismatchAsync(publishTarget, localCulture);
                if (!proceed) return;
            }

            _publishStatus = "Applying environment connections...";
            StateHasChanged();
            // Clone the in-session TOM so the environment connection swap can't mutate
            // the original, and point the clone's data source connections at the
            // target environment's connections.
            var deployModel = CloneForDeploy(SessionService.ActiveModel.TomModel);
            // Rewrites the clone's data sources from the profile's DataSources, and reports the
            // names it swapped and those with no matching entry.
            var swapResult = EnvironmentConnectionApplier.Apply(deployModel.Model, _selectedEnvironment.DataSources);

            DebugLogService.Log(
                "Publish",
                $"Environment '{_selectedEnvironment.Name}': swapped connections [{string.Join(", ", swapResult.Swapped)}]" +
                (swapResult.Unmatched.Count > 0 ? $"; unmatched [{string.Join(", ", swapResult.Unmatched)}]" : ""));

            if (swapResult.Unmatched.Count > 0)
            {
                // Strict by design: silently publishing with the source environment's
                // connections would be far more surprising. The message explains what's
                // missing and where to add it.
                DebugLogService.LogError(
                    "Publish",
                    $"Publish blocked: environment '{_selectedEnvironment.Name}' has no Data Source Connection entry for [{string.Join(", ", swapResult.Unmatched)}]");
                // Nothing has been deployed at this point. After the user acknowledges the
                // message, Publish returns and finally unlocks the dialog.
                await DialogService.ShowMessageBoxAsync(
                    "Publish blocked — missing environment connections",
                    $"The environment '{_selectedEnvironment.Name}' has no Data Source Connection entry for: " +
                    $"{string.Join(", ", swapResult.Unmatched)}. Publishing now would point " +
                    "these at the same server/database as your working model. Add the missing entries under " +
                    "Environments → Data Source Connections, then publish again.",
                    yesText: "OK");
                return;
            }

            _publishStatus = "Initializing...";
            StateHasChanged();

            // Progress<T> posts reports to the synchronization context captured when it is
            // created, and InvokeAsync queues the re-render on the renderer's dispatcher. A report
            // without CurrentOperation shows its phase followed by "...".
            var progress = new Progress<DeploymentProgress>(p =>
            {
                _publishStatus = p.CurrentOperation ?? $"{p.Phase}...";
                InvokeAsync(StateHasChanged);
            });

            // Route by the selected environment's target workspace type.
            DeploymentResult result;
            // Template workspaces go through DeploymentService with the data-loss option and the
            // environment id. Every other workspace type goes through the XMLA publish with no
            // cancellation token.
            if (publishTarget.WorkspaceType == WorkspaceType.Template)
            {
                result = await DeploymentService.PublishAsync(deployModel, publishTarget, _processAfterDeploy, progress, allowDataLossClear: _allowDataLossClear, environmentId: _selectedEnvironmentId);
            }
            else
            {
                result = await ProcessingService.PublishXmlaAsync(
                    deployModel, publishTarget, _processAfterDeploy,
                    progress, CancellationToken.None);
            }
            // Success closes the dialog with Ok(true). Failure leaves it open, and after finally
            // the selection is unlocked so the user can change options and retry.
            if (result.Success)
            {
                Notifications.Add($"Model '{publishTarget.TargetDatabaseName}' published successfully to {_selectedEnvironment.Name}",
                    Severity.Success);
                MudDialog.Close(DialogResult.Ok(true));
            }
            else
            {
                var msg = result.Message ?? "Unknown error";
                // When present, Errors replace Message entirely rather than being appended to it.
                if (result.Errors?.Count > 0) msg = string.Join("; ", result.Errors);
                Notifications.Add($"Publish of '{publishTarget.TargetDatabaseName}' failed: {msg}",
                    Severity.Error);
            }
        }
        catch (Exception ex)
        {
            // Exceptions from any step, including validation and deployment, are logged with the
            // full exception text and shown as a notification, and the dialog stays open.
            DebugLogService.LogError("PublishDialog",
                $"Publish of '{SessionService.ActiveModel?.DisplayName}' failed: {ex.Message}",
                ex.ToString());
            Notifications.Add($"Publish of '{SessionService.ActiveModel?.DisplayName}' failed: {ex.Message}",
                Severity.Error);
        }
        finally
        {
            // Runs on every exit from the try, including the early returns, so the dialog can
            // always be dismissed again afterwards.
            _isPublishing = false;
            // Re-allow dismissal.
            await MudDialog.SetOptionsAsync(new DialogOptions
            {
                MaxWidth = MaxWidth.Small,
                FullWidth = true,
                BackdropClick = true,
                CloseOnEscapeKey = true
            });
            StateHasChanged();
        }
    }

    /// <summary>
    /// Creates a new Database carrying only the source's Name, ID and CompatibilityLevel, then
    /// fills a fresh Model from the source through CopyTo. Other Database-level properties keep
    /// their defaults on the result.
    /// </summary>
    private static Microsoft.AnalysisServices.Tabular.Database CloneForDeploy(Microsoft.AnalysisServices.Tabular.Database source)
    {
        var db = new Microsoft.AnalysisServices.Tabular.Database
        {
            Name = source.Name,
            ID = source.ID,
            CompatibilityLevel = source.CompatibilityLevel
        };
        db.Model = new Microsoft.AnalysisServices.Tabular.Model();
        source.Model.CopyTo(db.Model);
        return db;
    }

    /// <summary>
    /// Compares the in-session culture with the culture of an existing model of the same name in
    /// the target workspace. Every path that cannot find the workspace, the model or its culture
    /// returns true, so the check blocks only on an explicit cancel in the mismatch dialog.
    /// </summary>
    private async Task<bool> CheckCultureMismatchAsync(PublishTargetConfig publishTarget, string? localCulture)
    {
        try
        {
            var serverUrl = publishTarget.ServerUrl;
            Guid? workspaceId = await GetWorkspaceIdFromUrl(serverUrl);
            if (workspaceId is null)
                return true;

            // Mirrors GetTargetDatabaseName's fallback without the "Unknown" default, so a null
            // name matches no model below.
            var targetDbName = string.IsNullOrWhiteSpace(publishTarget.TargetDatabaseName)
                ? SessionService.ActiveModel?.TomModel?.Model?.Name ?? SessionService.ActiveModel?.DisplayName
                : publishTarget.TargetDatabaseName;

            var models = await DeploymentService.GetModelsAsync(workspaceId.Value);
            // The name match ignores case, so a target of "sales" finds an existing "Sales".
            var targetModel = models.FirstOrDefault(m =>
                m.Name.Equals(targetDbName, StringComparison.OrdinalIgnoreCase));

            if (targetModel is null)
                return true;

            var details = await DeploymentService.GetModelDetailsAsync(workspaceId.Value, targetModel.Id);
            if (details?.Culture is null)
                return true;

            var targetCulture = details.Culture;
            // Display strings only. The comparison below still uses the raw values.
            var localCultureDisplay = string.IsNullOrEmpty(localCulture) ? "(not set)" : localCulture;
            var targetCultureDisplay = string.IsNullOrEmpty(targetCulture) ? "(not set)" : targetCulture;

            // A null and an empty culture compare equal, and case is ignored. For example, "en-US"
            // against "EN-us" passes, while "en-US" against "nb-NO" opens the mismatch dialog.
            if (!string.Equals(localCulture ?? "", targetCulture ?? "", StringComparison.OrdinalIgnoreCase))
            {
                var mismatchParams = new DialogParameters<CultureMismatchDialog>
                {
                    { x => x.LocalCulture, localCultureDisplay },
                    { x => x.TargetCulture, targetCultureDisplay },
                    { x => x.TargetModelName, targetModel.Name }
                };
                var mismatchDialog = await DialogService.ShowAsync<CultureMismatchDialog>(
                    "Culture Mismatch Detected",
                    mismatchParams,
                    new DialogOptions { CloseButton = true, MaxWidth = MaxWidth.Small, FullWidth = true });
                var mismatchResult = await mismatchDialog.Result;

                // Declining clears the busy flag and re-renders. Publish then returns, and its
                // finally block repeats the cleanup and restores dismissal.
                if (mismatchResult is null || mismatchResult.Canceled)
                {
                    _isPublishing = false;
                    StateHasChanged();
                    return false;
                }
            }

            return true;
        }
        catch (Exception ex)
        {
            // Don't block publish if culture check fails for other reasons — but surface the failure
            // so silent regressions (empty culture, schema drift) become visible.
            DebugLogService.LogWarning(
                "PublishDialog",
                $"Could not verify target model culture: {ex.Message}",
                ex.ToString());
            // The warning notification appears, but true is still returned, so Publish proceeds.
            Notifications.Add($"Could not verify target model culture: {ex.Message}", Severity.Warning);
            return true;
        }
    }

    private async Task<Guid?> GetWorkspaceIdFromUrl(string? serverUrl)
    {
        if (string.IsNullOrEmpty(serverUrl))
            return null;

        try
        {
            var match = Regex.Match(serverUrl, @"powerbi://api\.powerbi\.com/v1\.0/myorg/(.+)",
                RegexOptions.IgnoreCase);
            if (match.Success)
            {
                var workspaceName = Uri.UnescapeDataString(match.Groups[1].Value.TrimEnd('/'));
                return (await DeploymentService.GetWorkspacesAsync())
                    .FirstOrDefault(w => w.Name.Equals(workspaceName, StringComparison.OrdinalIgnoreCase))?.Id;
            }
        }
        catch { }

        // Exceptions from matching or from the workspace query are swallowed, so a failure looks
        // the same as no match and the culture check is skipped.
        return null;
    }

    /// <summary>
    /// Bound to the Cancel button, which is disabled during a publish, so this closes the dialog
    /// only when idle.
    /// </summary>
    private void Cancel() => MudDialog.Cancel();
}
