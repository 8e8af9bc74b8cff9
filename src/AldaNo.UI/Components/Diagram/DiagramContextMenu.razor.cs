/*
 * Renders the model diagram's context menu by building the render tree directly. When a
 * DiagramMenuState is set, it draws a full-screen backdrop and a fixed-position panel whose items
 * come from the state's flags and Kind. Clicking an item raises OnChoose with a DiagramMenuChoice,
 * which carries a hierarchy name only for the add-to-hierarchy submenu. Clicking the backdrop
 * raises OnClose. After each render with a state, the panel's element reference is passed to a
 * JavaScript function, and any failure there is logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BelveFen.ModelDiagram.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using AldaNo.Core.Services;
using AldaNo.UI.Services;

namespace AldaNo.UI.Components.Diagram;

/// <summary>
/// The artefact a menu was opened on.
/// </summary>
public sealed record DiagramMenuContext(
    ItemRef Item,
    DiagramMenuState State,
    IReadOnlyList<FieldKey> Fields,
    IReadOnlyList<string> HierarchyColumns,
    IList<string> LevelNames);

/// <summary>
/// A context menu on the model diagram, kept on screen by `clampContextMenu` after each render.
/// </summary>
public class DiagramContextMenu : ComponentBase
{
    private const string ItemClass = "node-context-item";
    /// <summary>
    /// This keeps the base item class, so danger items get the same padding and cursor. Because the
    /// danger hover rule comes later in Styles with equal specificity, it overrides the normal
    /// hover background.
    /// </summary>
    private const string DangerItemClass = "node-context-item node-context-item-danger";
    /// <summary>
    /// Separators carry no events, so they are added as raw markup instead of built elements.
    /// </summary>
    private const string SeparatorMarkup = "<div class=\"node-context-separator\"></div>";

    /// <summary>
    /// The submenu opens only through the CSS hover rule, with no C# state involved. The z-index
    /// order (backdrop 9998, menu 9999, submenu 10000) keeps the menu above the backdrop, so only
    /// clicks outside the panel reach the backdrop.
    /// </summary>
    private const string Styles = """
        <style>
            .node-context-backdrop {
                position: fixed;
                inset: 0;
                z-index: 9998;
            }

            .node-context-menu {
                position: fixed;
                z-index: 9999;
                background: var(--mud-palette-surface);
                border: 1px solid var(--mud-palette-lines-default);
                border-radius: 4px;
                box-shadow: 0 4px 12px rgba(0, 0, 0, 0.3);
                min-width: 180px;
                padding: 4px 0;
                font-size: 13px;
            }

            .node-context-title {
                padding: 4px 12px;
                font-size: 11px;
                font-weight: 600;
                color: var(--mud-palette-text-secondary);
                text-transform: uppercase;
                letter-spacing: 0.5px;
                white-space: nowrap;
                overflow: hidden;
                text-overflow: ellipsis;
                max-width: 320px;
            }

            .node-context-title-second {
                padding-top: 0;
            }

            .node-context-item {
                padding: 5px 12px;
                cursor: pointer;
                white-space: nowrap;
            }

            .node-context-item:hover {
                background: var(--mud-palette-action-default-hover);
            }

            .node-context-item-danger {
                color: var(--mud-palette-error);
            }

            .node-context-item-danger:hover {
                background: rgba(var(--mud-palette-error-rgb), 0.1);
            }

            .node-context-item-disabled {
                color: var(--mud-palette-text-disabled);
                cursor: default;
            }

            .node-context-item-disabled:hover {
                background: none;
            }

            .node-context-hint {
                padding: 0 12px 5px;
                font-size: 11px;
                color: var(--mud-palette-text-secondary);
                max-width: 260px;
                white-space: normal;
            }

            .node-context-label {
                padding: 4px 12px 2px;
                font-size: 11px;
                color: var(--mud-palette-text-secondary);
            }

            .node-context-check {
                display: inline-block;
                width: 16px;
            }

            .node-context-separator {
                height: 1px;
                background: var(--mud-palette-lines-default);
                margin: 2px 0;
            }

            .node-context-item-has-submenu {
                position: relative;
                display: flex;
                align-items: center;
                justify-content: space-between;
                gap: 8px;
            }

            .submenu-arrow {
                font-size: 9px;
                opacity: 0.6;
            }

            .node-context-submenu {
                display: none;
                position: absolute;
                left: 100%;
                top: 0;
                min-width: 160px;
                background: var(--mud-palette-surface);
                border: 1px solid var(--mud-palette-lines-default);
                border-radius: 4px;
                box-shadow: 0 4px 12px rgba(0, 0, 0, 0.3);
                z-index: 10000;
                padding: 4px 0;
            }

            .node-context-item-has-submenu:hover > .node-context-submenu {
                display: block;
            }
        </style>
        """;

    /// <summary>
    /// This is set by the element capture during rendering, so it is only meaningful once a render
    /// with a non-null State has completed. OnAfterRenderAsync reads it.
    /// </summary>
    private ElementReference _menuElement;

    [Inject] private DebugLogService DebugLog { get; set; } = default!;
    [Inject] private IJSRuntime JSRuntime { get; set; } = default!;

    /// <summary>
    /// A null State means no menu is open, and only the style block is rendered.
    /// </summary>
    [Parameter] public DiagramMenuState? State { get; set; }
    [Parameter] public EventCallback<DiagramMenuChoice> OnChoose { get; set; }
    /// <summary>
    /// The component never clears State itself, so the parent must set it to null in response to
    /// this callback (or to OnChoose) for the menu to disappear.
    /// </summary>
    [Parameter] public EventCallback OnClose { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (State != null)
        {
            // The backdrop is emitted before the menu, so the menu is the later sibling and, with
            // its higher z-index, sits on top.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "node-context-backdrop");
            builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
            builder.CloseElement();

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "node-context-menu");
            // Px formats with the invariant culture, so a position of 12.5 becomes "12.5px" and
            // not "12,5px" under a comma-decimal culture, which CSS would reject.
            builder.AddAttribute(5, "style", "left:" + Px(State.X) + ";top:" + Px(State.Y) + ";");
            builder.AddElementReferenceCapture(6, element => _menuElement = element);

            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "node-context-title");
            builder.AddContent(9, State.Title);
            builder.CloseElement();

            // The second title line is rendered only when non-null; an empty string still produces
            // an empty div.
            if (State.TitleSecondLine != null)
            {
                builder.OpenElement(10, "div");
                builder.AddAttribute(11, "class", "node-context-title node-context-title-second");
                builder.AddContent(12, State.TitleSecondLine);
                builder.CloseElement();
            }

            // Sections follow a fixed order: rename, table actions, add-to-hierarchy, hierarchy
            // delete, hide/show, move up/down, column or measure delete, relationship options,
            // properties, and relationship delete.
            if (State.ShowsRename)
            {
                AddItem(builder, 13, ItemClass, "Rename", DiagramMenuCommand.Rename);
                builder.AddMarkupContent(14, SeparatorMarkup);
            }

            if (State.ShowsTableItems)
            {
                AddItem(builder, 15, ItemClass, "New Measure", DiagramMenuCommand.NewMeasure);
                AddItem(builder, 16, ItemClass, "New Calculated Column", DiagramMenuCommand.NewCalculatedColumn);
                AddItem(builder, 17, ItemClass, "Add Hierarchy", DiagramMenuCommand.AddHierarchy);
                AddItem(builder, 18, ItemClass, "Duplicate Table As...", DiagramMenuCommand.DuplicateTable);
                AddItem(builder, 19, ItemClass, "Refresh Schema...", DiagramMenuCommand.RefreshSchema);
                builder.AddMarkupContent(20, SeparatorMarkup);
                AddItem(builder, 21, DangerItemClass, "Delete Table", DiagramMenuCommand.DeleteTable);
                builder.AddMarkupContent(22, SeparatorMarkup);
            }

            if (State.ShowsAddToHierarchy)
            {
                // The parent row has no click handler, so only the submenu entries inside it raise
                // a choice.
                builder.OpenElement(23, "div");
                builder.AddAttribute(24, "class", "node-context-item node-context-item-has-submenu");
                builder.OpenElement(25, "span");
                builder.AddContent(26, State.AddToHierarchyLabel);
                builder.CloseElement();
                builder.AddMarkupContent(27, "<span class=\"submenu-arrow\">▶</span>");
                builder.OpenElement(28, "div");
                builder.AddAttribute(29, "class", "node-context-submenu");
                // Each hierarchy name is passed as the choice's hierarchy argument, so the parent
                // learns which target was picked. Reusing sequence 30 inside the loop is the usual
                // Blazor pattern for repeated items.
                foreach (var name in State.AvailableHierarchies)
                {
                    AddItem(builder, 30, ItemClass, name, DiagramMenuCommand.AddToHierarchy, name);
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(31, SeparatorMarkup);
            }

            if (State.Kind == DiagramMenuKind.Hierarchy)
            {
                AddItem(builder, 32, DangerItemClass, "Delete", DiagramMenuCommand.DeleteHierarchy);
                builder.AddMarkupContent(33, SeparatorMarkup);
            }

            if (State.ShowsHide)
            {
                AddItem(builder, 34, ItemClass, State.HideLabel, DiagramMenuCommand.Hide);
            }

            if (State.ShowsShow)
            {
                AddItem(builder, 35, ItemClass, State.ShowLabel, DiagramMenuCommand.Show);
            }

            // One separator follows the hide/show group, whether one or both of its items were
            // shown.
            if (State.ShowsHide || State.ShowsShow)
            {
                builder.AddMarkupContent(36, SeparatorMarkup);
            }

            // Move Up and Move Down get no trailing separator of their own.
            if (State.ShowsMoveUp)
            {
                AddItem(builder, 37, ItemClass, "Move Up", DiagramMenuCommand.MoveLevelUp);
            }

            if (State.ShowsMoveDown)
            {
                AddItem(builder, 38, ItemClass, "Move Down", DiagramMenuCommand.MoveLevelDown);
            }

            if (State.Kind == DiagramMenuKind.Column)
            {
                AddItem(builder, 39, DangerItemClass, "Delete", DiagramMenuCommand.DeleteColumn);
                builder.AddMarkupContent(40, SeparatorMarkup);
            }

            if (State.Kind == DiagramMenuKind.Measure)
            {
                AddItem(builder, 41, DangerItemClass, "Delete", DiagramMenuCommand.DeleteMeasure);
                builder.AddMarkupContent(42, SeparatorMarkup);
            }

            if (State.Kind == DiagramMenuKind.Relationship)
            {
                // When toggling is not allowed, the same label is shown as a disabled div with no
                // click handler, followed by a hint naming ActivateBlockedBy.
                if (State.CanToggleActive)
                {
                    AddItem(builder, 43, ItemClass, State.ToggleActiveLabel, DiagramMenuCommand.ToggleRelationshipActive);
                }
                else
                {
                    builder.OpenElement(44, "div");
                    builder.AddAttribute(45, "class", "node-context-item node-context-item-disabled");
                    builder.AddContent(46, State.ToggleActiveLabel);
                    builder.CloseElement();
                    builder.OpenElement(47, "div");
                    builder.AddAttribute(48, "class", "node-context-hint");
                    builder.AddContent(49, State.ActivateBlockedBy);
                    builder.AddContent(50, " is already active between these tables");
                    builder.CloseElement();
                }

                builder.AddMarkupContent(51, SeparatorMarkup);
                builder.AddMarkupContent(52, "<div class=\"node-context-label\">Cross-filter direction</div>");
                // The two entries take opposite flags, so exactly one of Single and Both is
                // ticked. Both still raise their command when clicked, even if already ticked.
                AddCheckItem(builder, 53, "Single", !State.RelationshipFiltersBoth, DiagramMenuCommand.CrossFilterSingle);
                AddCheckItem(builder, 54, "Both", State.RelationshipFiltersBoth, DiagramMenuCommand.CrossFilterBoth);
                builder.AddMarkupContent(55, SeparatorMarkup);
            }

            if (State.ShowsProperties)
            {
                AddItem(builder, 56, ItemClass, "Properties", DiagramMenuCommand.Properties);
            }

            // For relationships, Delete comes after Properties behind its own separator, unlike
            // the other kinds, where Delete comes earlier.
            if (State.Kind == DiagramMenuKind.Relationship)
            {
                builder.AddMarkupContent(57, SeparatorMarkup);
                AddItem(builder, 58, DangerItemClass, "Delete", DiagramMenuCommand.DeleteRelationship);
            }

            builder.CloseElement();
        }

        // The style block sits outside the State check, so it is emitted on every render,
        // including while the menu is closed.
        builder.AddMarkupContent(59, Styles);
    }

    /// <summary>
    /// Opening a region restarts sequence numbers at 0, so this helper's numbers cannot clash with
    /// the caller's. The lambda captures this call's command and hierarchy, so each item reports
    /// its own values.
    /// </summary>
    private void AddItem(RenderTreeBuilder builder, int sequence, string cssClass, string? text, DiagramMenuCommand command, string? hierarchy = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", cssClass);
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Choose(command, hierarchy)));
        builder.AddContent(3, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The tick span has a fixed width and holds an empty string when unchecked, so labels line up
    /// whether or not they are ticked.
    /// </summary>
    private void AddCheckItem(RenderTreeBuilder builder, int sequence, string text, bool isChecked, DiagramMenuCommand command)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", ItemClass);
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Choose(command)));
        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "class", "node-context-check");
        builder.AddContent(5, isChecked ? "✓" : "");
        builder.CloseElement();
        builder.AddContent(6, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// This only forwards the choice and does not close the menu. Closing depends on the parent
    /// clearing State.
    /// </summary>
    private Task Choose(DiagramMenuCommand command, string? hierarchy = null) =>
        OnChoose.InvokeAsync(new DiagramMenuChoice(command, hierarchy));

    private static string Px(double value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture) + "px";

    /// <summary>
    /// This runs after every render, not only the first, so clamping is repeated whenever the
    /// parent moves or replaces the menu.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // When no menu is open, no element was captured in this render, so the call is skipped
        // rather than passing a stale reference.
        if (State == null) return;
        // Any exception from the interop call is caught and only its message is logged under
        // "DiagramContextMenu", so the menu stays usable at the unclamped position.
        try { await JSRuntime.InvokeVoidAsync("clampContextMenu", _menuElement); }
        catch (Exception ex) { DebugLog.Log("DiagramContextMenu", $"Could not keep the menu on screen: {ex.Message}"); }
    }
}
