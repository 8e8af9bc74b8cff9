/*
 * Renders an editor for a single security grant on the session's active model, chosen by
 * PrincipalType and Identifier, with one Build checkbox per environment. BuildRenderTree reads the
 * active model and looks up the matching assignment through IModelSecurityService. It then lists
 * the model's environment profiles, and HasBuild sets each checkbox's state from the assignment's
 * per-environment permission mask. Ticking a box runs ToggleBuildAsync, which changes the
 * permission and then calls SaveAsync to persist the model and update the session's dirty flag.
 * Failures from either step are logged to DebugLog and shown as notifications, not thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using AldaNo.Core.Models;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Interfaces;
using AldaNo.UI.Services;

namespace AldaNo.UI.Components;

/// <summary>
/// Grants the <b>Build</b> permission on the published dataset, per environment: one
/// checkbox per environment. Applied on publish.
/// </summary>
public class ModelSecurityEditor : ComponentBase
{
    /// <summary>
    /// DebugLog and Notifications are used only in the catch blocks of ToggleBuildAsync and
    /// SaveAsync, to report failures.
    /// </summary>
    [Inject] private DebugLogService DebugLog { get; set; } = null!;
    [Inject] private NotificationService Notifications { get; set; } = null!;
    [Inject] private IModelService ModelService { get; set; } = null!;
    [Inject] private IEnvironmentService EnvironmentService { get; set; } = null!;
    [Inject] private IModelSecurityService Security { get; set; } = null!;
    [Inject] private ModelSessionService SessionService { get; set; } = null!;

    /// <summary>The principal type of the grant being edited.</summary>
    [Parameter] public ModelSecurityPrincipalType PrincipalType { get; set; }
    /// <summary>
    /// Matched against assignment identifiers with an ordinal, case-insensitive comparison, so a
    /// different letter case still finds the same grant.
    /// </summary>
    [Parameter] public string Identifier { get; set; } = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The active model is read fresh on every render, so switching models in the session
        // changes what the next render shows.
        var model = SessionService.ActiveModel;
        if (model is null)
        {
            // With no active model, only this placeholder is rendered and nothing below runs.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "editor-placeholder");

            builder.OpenComponent<MudText>(2);
            builder.AddComponentParameter(3, "Typo", Typo.h6);
            builder.AddComponentParameter(4, "Color", Color.Secondary);
            builder.AddAttribute(5, "ChildContent", (RenderFragment)((content) =>
            {
                content.AddContent(6, "No model selected");
            }));
            builder.CloseComponent();

            builder.CloseElement();
            return;
        }

        // FirstOrDefault takes the first assignment whose type matches and whose identifier
        // matches ignoring case. If two such entries exist, only the earlier one in the list is
        // edited.
        var assignment = Security.GetAssignments(model).Assignments
            .FirstOrDefault(a => a.PrincipalType == PrincipalType
                && System.StringComparer.OrdinalIgnoreCase.Equals(a.Identifier, Identifier));

        if (assignment is null)
        {
            // The grant may have been removed; show a notice instead of the editor.
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "pa-3");

            builder.OpenComponent<MudText>(9);
            builder.AddComponentParameter(10, "Typo", Typo.body2);
            builder.AddComponentParameter(11, "Color", Color.Secondary);
            builder.AddAttribute(12, "ChildContent", (RenderFragment)((content) =>
            {
                content.AddContent(13, "This grant no longer exists.");
            }));
            builder.CloseComponent();

            builder.CloseElement();
            return;
        }

        // A null result from GetEnvironments, or null Profiles, falls back to an empty list, which
        // leads to the info alert below instead of an empty table.
        var environments = EnvironmentService.GetEnvironments(model)?.Profiles
                           ?? new List<EnvironmentProfile>();

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "model-security-editor pa-3");

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "d-flex align-center gap-2 mb-1");

        builder.OpenComponent<MudIcon>(18);
        // The icon depends on the principal type: Identity grants get the first SVG path, and
        // every other type gets the second.
        builder.AddComponentParameter(19, "Icon", assignment.PrincipalType == ModelSecurityPrincipalType.Identity
                    ? "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M16 11c1.66 0 2.99-1.34 2.99-3S17.66 5 16 5c-1.66 0-3 1.34-3 3s1.34 3 3 3zm-8 0c1.66 0 2.99-1.34 2.99-3S9.66 5 8 5C6.34 5 5 6.34 5 8s1.34 3 3 3zm0 2c-2.33 0-7 1.17-7 3.5V19h14v-2.5c0-2.33-4.67-3.5-7-3.5zm8 0c-.29 0-.62.02-.97.05 1.16.84 1.97 1.970 1.97 3.45V19h6v-2.5c0-2.33-4.67-3.5-7-3.5z\"/>".Replace("1.970", "1.97")
                    : "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 12c2.21 0 4-1.79 4-4s-1.79-4-4-4-4 1.79-4 4 1.79 4 4 4zm0 2c-2.67 0-8 1.34-8 4v2h16v-2c0-2.66-5.33-4-8-4z\"/>");
        builder.CloseComponent();

        // These whitespace markup fragments keep the spacing between the inline icon, name and
        // chip.
        builder.AddMarkupContent(20, "\r\n                ");

        builder.OpenComponent<MudText>(21);
        builder.AddComponentParameter(22, "Typo", Typo.h6);
        builder.AddComponentParameter(23, "Style", "word-break: break-all;");
        builder.AddAttribute(24, "ChildContent", (RenderFragment)((content) =>
        {
            // Shows the identifier as stored on the assignment, which may differ in case from the
            // Identifier parameter.
            content.AddContent(25, assignment.Identifier);
        }));
        builder.CloseComponent();

        builder.AddMarkupContent(26, "\r\n                ");

        builder.OpenComponent<MudChip<string>>(27);
        builder.AddComponentParameter(28, "Size", (Size?)Size.Small);
        builder.AddComponentParameter(29, "Variant", (Variant?)Variant.Text);
        builder.AddComponentParameter(30, "Color", (Color?)Color.Default);
        builder.AddAttribute(31, "ChildContent", (RenderFragment)((content) =>
        {
            // The enum value is rendered as its name.
            content.AddContent(32, assignment.PrincipalType);
        }));
        builder.CloseComponent();

        builder.CloseElement();

        builder.AddMarkupContent(33, "\r\n            ");

        builder.OpenComponent<MudText>(34);
        builder.AddComponentParameter(35, "Typo", Typo.body2);
        builder.AddComponentParameter(36, "Color", Color.Secondary);
        builder.AddComponentParameter(37, "Class", "mb-3");
        builder.AddAttribute(38, "ChildContent", (RenderFragment)((content) =>
        {
            content.AddMarkupContent(39, "\r\n                Grant the ");
            content.AddMarkupContent(40, "<b>Build</b> permission on the published dataset, per environment. Applied on publish to Fabric / Power BI.\r\n            ");
        }));
        builder.CloseComponent();

        // Without environments there is nowhere to apply the permission, so the alert replaces the
        // table.
        if (environments.Count == 0)
        {
            builder.OpenComponent<MudAlert>(41);
            builder.AddComponentParameter(42, "Severity", Severity.Info);
            builder.AddComponentParameter(43, "Dense", true);
            builder.AddAttribute(44, "ChildContent", (RenderFragment)((content) =>
            {
                content.AddMarkupContent(45, "\r\n                    Set up an environment first — environments define where these permissions apply.\r\n                ");
            }));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<MudSimpleTable>(46);
            builder.AddComponentParameter(47, "Dense", true);
            builder.AddComponentParameter(48, "Hover", true);
            builder.AddComponentParameter(49, "Bordered", true);
            builder.AddComponentParameter(50, "Style", "max-width: 420px;");
            builder.AddAttribute(51, "ChildContent", (RenderFragment)((content) =>
            {
                content.AddMarkupContent(52, "<thead><tr><th>Environment</th>\r\n                            <th style=\"text-align: center; width: 90px;\">Build</th></tr></thead>\r\n                    ");
                content.OpenElement(53, "tbody");

                // Every row reuses the same sequence numbers, and no key is set, so Blazor matches
                // rows by position when the environment list changes between renders.
                foreach (var env in environments)
                {
                    content.OpenElement(54, "tr");

                    content.OpenElement(55, "td");
                    content.AddContent(56, env.Name);
                    content.CloseElement();

                    content.AddMarkupContent(57, "\r\n                                ");

                    content.OpenElement(58, "td");
                    content.AddAttribute(59, "style", "text-align: center;");
                    content.OpenComponent<MudCheckBox<bool>>(60);
                    content.AddComponentParameter(61, "Dense", true);
                    // The checkbox holds no state of its own: its value is recomputed from the
                    // assignment's mask on each render.
                    content.AddComponentParameter(62, "Value", HasBuild(assignment, env.Id));
                    // The lambda captures this iteration's env.Id, so each checkbox toggles only
                    // its own environment. Because the component is the receiver, it re-renders
                    // after the handler completes and shows the updated mask.
                    content.AddComponentParameter(63, "ValueChanged", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>(this, (bool v) => ToggleBuildAsync(assignment, env.Id, v)));
                    content.CloseComponent();
                    content.CloseElement();

                    content.CloseElement();
                }

                content.CloseElement();
            }));
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// A missing environment key gives false. HasFlag tests only the Build bit, so a mask holding
    /// Build plus other flags still returns true.
    /// </summary>
    private static bool HasBuild(ModelSecurityAssignment a, Guid envId)
        => a.Environments.TryGetValue(envId, out var mask) && mask.HasFlag(ModelSecurityPermission.Build);

    private async Task ToggleBuildAsync(ModelSecurityAssignment a, Guid envId, bool granted)
    {
        // The model is read again when the click is handled. If none is active by then, the change
        // is dropped without saving.
        var model = SessionService.ActiveModel;
        if (model is null) return;

        try
        {
            // The permission is set by identifier, type and environment rather than through the
            // assignment object. This happens before the save so that the saved model includes it.
            Security.SetPermission(model, a.Identifier, a.PrincipalType, envId,
                ModelSecurityPermission.Build, granted);
            await SaveAsync(model);
        }
        catch (Exception ex)
        {
            // SaveAsync handles its own save errors, so this catch mainly covers SetPermission
            // failing, in which case no save is attempted. The full exception text goes to the
            // debug log, and only the message is shown to the user.
            DebugLog.LogError("ModelSecurity", $"Toggle Build failed: {ex.Message}", ex.ToString());
            Notifications.Add($"Couldn't update permission: {ex.Message}", Severity.Error);
        }
    }

    /// <summary>Saves the model right after each change; marks it dirty if saving fails.</summary>
    private async Task SaveAsync(OpenModelState model)
    {
        try
        {
            // The change is persisted right after each toggle; there is no batching across
            // checkboxes.
            await ModelService.SaveAsync(model);
            // A successful save clears the dirty flag for this model id.
            SessionService.MarkDirty(model.Id, false);
        }
        catch (Exception ex)
        {
            // The permission change made before this save stays applied. Marking the model dirty
            // tracks the unsaved change, which is why the user sees a warning and not an error.
            SessionService.MarkDirty(model.Id, true);
            DebugLog.LogError("ModelSecurity", $"Autosave failed: {ex.Message}", ex.ToString());
            Notifications.Add("The change was applied but the model couldn't be saved automatically — please save manually.", Severity.Warning);
        }
    }
}
