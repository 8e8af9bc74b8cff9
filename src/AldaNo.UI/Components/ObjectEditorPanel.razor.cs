/*
 * Shows a properties editor for the object selected in the active model session. On each render it
 * splits the session's slash-separated ActiveObjectPath and maps it to a hosted editor component,
 * a folder listing or a summary view. The first segment picks the area (Model, Relationships,
 * Roles, ModelSecurity, Environments or Tables), and later segments name an object that is looked
 * up in the tabular model or in the environment set. Clicking a listed item writes a new path back
 * to the session and calls NotifySessionChanged, and the panel's SessionChanged handler then
 * re-renders it. A path that names nothing hides the panel by clearing the PropertiesPanelVisible
 * setting, and a path to a missing object also clears that stale path; the handler subscribed in
 * OnInitialized is removed in Dispose.
 */
using Microsoft.AnalysisServices.Tabular;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using AldaNo.Core.Models;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Interfaces;
using System;
using System.Linq;

namespace AldaNo.UI.Components;

/// <summary>
/// ObjectEditorPanel - single-object properties editor
/// Renders the appropriate editor component based on ActiveObjectPath
/// </summary>
public class ObjectEditorPanel : ComponentBase, IDisposable
{
    /// <summary>
    /// Receives one warning for each object path that fails to resolve, written by RenderNotFound;
    /// nothing else in the panel logs.
    /// </summary>
    [Inject] private DebugLogService DebugLogService { get; set; } = null!;
    /// <summary>
    /// Settings.PropertiesPanelVisible is the visibility flag that OnSessionChanged and HidePanel
    /// turn off; this panel only ever sets it to false, never to true.
    /// </summary>
    [Inject] private ISettingsService SettingsService { get; set; } = null!;
    /// <summary>
    /// Supplies the environment profile set for the active model, read both to resolve
    /// Environments/{name} paths and to build the environments summary.
    /// </summary>
    [Inject] private IEnvironmentService EnvironmentService { get; set; } = null!;
    [Inject] private IModelService ModelService { get; set; } = null!;
    [Inject] private UIStateService UIState { get; set; } = null!;
    /// <summary>
    /// ActiveModel supplies the path and the TomModel that every render reads, and SessionChanged
    /// is the event that makes this panel re-render; the panel calls NotifySessionChanged after
    /// each change it makes to the path or to the visibility setting.
    /// </summary>
    [Inject] private ModelSessionService SessionService { get; set; } = null!;  // Multi-session support

    /// <summary>
    /// Forwarded to the table, calculated table and column editors so they can request a data preview.
    /// Parameter is the TOM path: "Tables/X" or "Tables/X/Columns/Y".
    /// </summary>
    [Parameter] public EventCallback<string> OnPreviewRequested { get; set; }

    /// <summary>
    /// Stylesheet for the classes used by this panel's own markup, written out as a raw style block
    /// after the panel div on every render. The env-blue, env-green, env-orange, env-red and
    /// env-purple rules are matched by the lower-cased IconColor of an environment profile, so a
    /// colour outside those five gives a dot with no background.
    /// </summary>
    private const string PanelStyles = "<style>\r\n    .object-editor-panel {\r\n        height: 100%;\r\n        display: flex;\r\n        flex-direction: column;\r\n        min-height: 0;\r\n        overflow-x: hidden;\r\n        overflow-y: auto;\r\n        font-size: 0.875rem;\r\n    }\r\n\r\n    .editor-placeholder,\r\n    .folder-info {\r\n        display: flex;\r\n        flex-direction: column;\r\n        align-items: center;\r\n        justify-content: center;\r\n        height: 100%;\r\n        text-align: center;\r\n        padding: 32px;\r\n    }\r\n\r\n    /* .partition-editor/.editor-header/.editor-form definitions removed 2026-08-21: this\r\n       component's own markup never used them — they existed only as accidental (and colliding)\r\n       support for the hosted editors, which now all own their definitions, qualified by their\r\n       root class. Don't add shared editor classes here; style blocks are global, not scoped. */\r\n\r\n    .folder-list-view {\r\n        padding: 16px;\r\n        max-width: 800px;\r\n    }\r\n\r\n    .folder-header {\r\n        display: flex;\r\n        align-items: center;\r\n        margin-bottom: 16px;\r\n        padding-bottom: 8px;\r\n        border-bottom: 1px solid var(--mud-palette-lines-default);\r\n    }\r\n\r\n    .folder-items-list {\r\n        padding: 0;\r\n    }\r\n\r\n    .folder-item {\r\n        display: flex;\r\n        align-items: flex-start;\r\n        gap: 12px;\r\n        width: 100%;\r\n        cursor: pointer;\r\n    }\r\n\r\n    .folder-item-icon {\r\n        flex-shrink: 0;\r\n        margin-top: 2px;\r\n    }\r\n\r\n    .folder-item-content {\r\n        flex: 1;\r\n        min-width: 0;\r\n    }\r\n\r\n    .folder-item-details {\r\n        display: flex;\r\n        align-items: center;\r\n        gap: 8px;\r\n        margin-top: 2px;\r\n    }\r\n\r\n    .folder-item-chip {\r\n        font-size: 10px;\r\n        height: 18px;\r\n    }\r\n\r\n    .folder-item-description {\r\n        overflow: hidden;\r\n        text-overflow: ellipsis;\r\n        white-space: nowrap;\r\n    }\r\n\r\n    .empty-folder-message {\r\n        padding: 32px;\r\n        text-align: center;\r\n    }\r\n\r\n    .summary-view {\r\n        padding: 24px;\r\n        max-width: 800px;\r\n    }\r\n\r\n    .summary-header {\r\n        display: flex;\r\n        align-items: center;\r\n        margin-bottom: 8px;\r\n    }\r\n\r\n    .role-item,\r\n    .perspective-item {\r\n        display: flex;\r\n        align-items: center;\r\n        width: 100%;\r\n        padding: 4px 0;\r\n        cursor: pointer;\r\n    }\r\n\r\n    .role-item-content,\r\n    .perspective-item-content {\r\n        flex: 1;\r\n    }\r\n\r\n    .empty-summary {\r\n        padding: 32px;\r\n        text-align: center;\r\n    }\r\n\r\n    .environment-item {\r\n        display: flex;\r\n        align-items: center;\r\n        width: 100%;\r\n        padding: 4px 0;\r\n        cursor: pointer;\r\n        gap: 12px;\r\n    }\r\n\r\n    .env-dot {\r\n        width: 12px;\r\n        height: 12px;\r\n        border-radius: 50%;\r\n        flex-shrink: 0;\r\n    }\r\n\r\n    .env-blue { background-color: #2196F3; }\r\n    .env-green { background-color: #4CAF50; }\r\n    .env-orange { background-color: #FF9800; }\r\n    .env-red { background-color: #F44336; }\r\n    .env-purple { background-color: #9C27B0; }\r\n\r\n    .environment-item-content {\r\n        flex: 1;\r\n    }\r\n</style>";

    /// <summary>
    /// Builds the outer panel div and fills it from the active session. With no active model it
    /// shows a placeholder, with a null or empty path it leaves the div empty, and otherwise it
    /// inserts the fragment from RenderEditorForPath. That fragment is built anew on every render,
    /// so lookups always run against the current model.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers at this level are fixed per call site, as Blazor's diff expects. The
        // placeholder uses 2 to 8 and the editor content uses 9, so the two branches never share a
        // number.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "object-editor-panel");

        if (SessionService.ActiveModel == null)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "editor-placeholder");

            builder.OpenComponent<MudBlazor.MudText>(4);
            builder.AddAttribute(5, "Typo", MudBlazor.Typo.h6);
            builder.AddAttribute(6, "Color", MudBlazor.Color.Secondary);
            builder.AddAttribute(7, "ChildContent", (RenderFragment)(b => b.AddContent(8, "No model selected")));
            builder.CloseComponent();

            builder.CloseElement();
        }
        else if (!string.IsNullOrEmpty(SessionService.ActiveModel.ActiveObjectPath))
        {
            // AddContent with a RenderFragment opens its own region, so the fragment's builders
            // can start their sequence numbers again at 0 without clashing with the numbers used
            // here.
            builder.AddContent(9, RenderEditorForPath(SessionService.ActiveModel.ActiveObjectPath));
        }

        builder.CloseElement();

        // The spacing and the style markup are siblings placed after the closed panel div, and
        // they are emitted in the placeholder, empty and editor cases alike.
        builder.AddMarkupContent(10, "\r\n\r\n\r\n");
        builder.AddMarkupContent(11, PanelStyles);
    }

    /// <summary>
    /// Any session change, including those this panel raises itself through NavigateToPath or
    /// HidePanel, reaches OnSessionChanged and re-renders the panel; Dispose must remove this same
    /// handler.
    /// </summary>
    protected override void OnInitialized()
    {
        SessionService.SessionChanged += OnSessionChanged;
    }

    /// <summary>
    /// Either hides the panel or re-renders it. For example, if the path is cleared while the panel
    /// is visible, the flag becomes false and NotifySessionChanged is called. If that raises
    /// SessionChanged again, this handler finds the flag already false and takes the re-render
    /// branch, so the cycle stops after one more pass.
    /// </summary>
    private void OnSessionChanged()
    {
        // When nothing is selected any more, make sure the panel is actually hidden,
        // not left empty-but-visible.
        if (string.IsNullOrEmpty(SessionService.ActiveModel?.ActiveObjectPath)
            && SettingsService.Settings.PropertiesPanelVisible)
        {
            SettingsService.Settings.PropertiesPanelVisible = false;
            SessionService.NotifySessionChanged();
        }
        else
        {
            // InvokeAsync runs StateHasChanged on the renderer's dispatcher, which Blazor requires
            // when the event is raised from another thread.
            InvokeAsync(StateHasChanged);
        }
    }


    /// <summary>
    /// Returns a fragment that resolves the path when the renderer invokes it. Splitting on '/'
    /// turns 'Tables/Sales/Columns/Amount' into the four parts Tables, Sales, Columns and Amount.
    /// Each branch renders at most one editor or view and then returns, and a path that no branch
    /// matches ends in HidePanel, so the panel closes rather than showing an empty area.
    /// </summary>
    private RenderFragment RenderEditorForPath(string path) => builder =>
    {
        var parts = path.Split('/');
        var model = SessionService.ActiveModel?.TomModel?.Model;
        // Without a loaded tabular model nothing is rendered and the visibility setting is left
        // alone. This check comes before the Model branch, so even the model settings view needs a
        // loaded model.
        if (model == null) return;

        // Model settings
        if (path == "Model")
        {
            // Matches only the exact path 'Model'; a path such as 'Model/x' matches no branch and
            // ends in HidePanel.
            builder.OpenComponent<ModelSettingsView>(0);
            builder.CloseComponent();
            return;
        }

        // Relationships
        if (parts.Length >= 1 && parts[0] == "Relationships")
        {
            // Any path whose first segment is Relationships shows the one relationship manager,
            // whatever follows; its OnChanged re-renders this panel.
            builder.OpenComponent<RelationshipManager>(0);
            builder.AddAttribute(1, "OnChanged", EventCallback.Factory.Create(this, StateHasChanged));
            builder.CloseComponent();
            return;
        }

        // Roles
        if (parts.Length >= 1 && parts[0] == "Roles")
        {
            // 'Roles' alone shows the summary list, while 'Roles/Sales' looks up the role named
            // Sales.
            if (parts.Length == 1)
            {
                // Just Roles folder selected - show summary
                RenderRolesSummary(builder);
                return;
            }

            // Only the second segment is used as the role name, so any further segments are
            // ignored.
            var roleName = parts[1];
            // Find yields null for an unknown name, which leads to the not-found handling below.
            var role = model.Roles.Find(roleName);
            if (role != null)
            {
                builder.OpenComponent<RoleEditor>(0);
                builder.AddAttribute(1, "Role", role);
                // Each hosted editor's OnChanged is wired to this panel's StateHasChanged, so a
                // change reported by the editor re-renders the panel and runs the path lookup
                // again.
                builder.AddAttribute(2, "OnChanged", EventCallback.Factory.Create(this, StateHasChanged));
                builder.CloseComponent();
                return;
            }

            // Reached only when no role has that name. It logs the miss, clears the stale path and
            // hides the panel instead of showing an error.
            RenderNotFound(builder, "Role", roleName);
            return;
        }

        // Model security — opened from the "Model Security" node or a grant under it
        if (parts.Length >= 1 && parts[0] == "ModelSecurity")
        {
            // ModelSecurity/{type}/{identifier} — a specific grant
            if (parts.Length >= 3 && Enum.TryParse<ModelSecurityPrincipalType>(parts[1], out var principalType))
            {
                // Reached only when there are at least three parts and parts[1] parses as a
                // ModelSecurityPrincipalType. The editor receives the raw identifier from parts[2]
                // and the parsed type, and no grant lookup happens here, so an identifier with no
                // matching grant is still passed on.
                builder.OpenComponent<ModelSecurityEditor>(0);
                builder.AddAttribute(1, "Identifier", parts[2]);
                builder.AddAttribute(2, "PrincipalType", principalType);
                builder.CloseComponent();
                return;
            }

            // Just the "Model Security" node — summary
            RenderModelSecuritySummary(builder);
            // Also reached for two-part paths and for paths whose second segment does not parse as
            // a principal type, so a ModelSecurity path never hides the panel.
            return;
        }

        // Environments
        if (parts.Length >= 1 && parts[0] == "Environments")
        {
            if (parts.Length == 1)
            {
                // Just Environments folder selected - show summary
                RenderEnvironmentsSummary(builder);
                return;
            }

            // Only the second segment is used as the profile name; any further segments are
            // ignored.
            var envName = parts[1];
            var environments = EnvironmentService.GetEnvironments(SessionService.ActiveModel);
            // Profiles are matched by exact, case-sensitive name, and when names repeat, the first
            // profile in list order wins. A null environment set is treated the same as a missing
            // profile.
            var environment = environments?.Profiles.FirstOrDefault(e => e.Name == envName);
            if (environment != null)
            {
                builder.OpenComponent<EnvironmentEditor>(0);
                builder.AddAttribute(1, "Environment", environment);
                builder.AddAttribute(2, "OnChanged", EventCallback.Factory.Create(this, StateHasChanged));
                builder.CloseComponent();
                return;
            }

            RenderNotFound(builder, "Environment", envName);
            return;
        }

        // Tables and objects within tables
        if (parts.Length >= 1 && parts[0] == "Tables")
        {
            // Exactly two parts means a table node, three parts means a folder inside a table, and
            // four or more means an object inside that folder. 'Tables' on its own falls through
            // to the last HidePanel.
            if (parts.Length == 2)
            {
                // Table selected directly
                var tableName = parts[1];
                var table = model.Tables.Find(tableName);
                if (table != null)
                {
                    // Calculated table: dedicated editor. All other tables fall through to the
                    // generic table-properties view underneath.
                    if (table.Partitions.Count == 1
                        && table.Partitions[0].Source is CalculatedPartitionSource)
                    {
                        // The calculated-table editor is chosen only when the table has exactly
                        // one partition and that partition's source is a
                        // CalculatedPartitionSource. A table with two partitions goes to the
                        // generic TableEditor even if one of them is calculated.
                        builder.OpenComponent<FormView.CalculatedTableEditor>(0);
                        builder.AddAttribute(1, "Table", table);
                        builder.AddAttribute(2, "OnChanged", EventCallback.Factory.Create(this, StateHasChanged));
                        // The panel's own OnPreviewRequested is passed through unchanged, so a
                        // preview request from the editor goes straight to this component's
                        // parent.
                        builder.AddAttribute(3, "OnPreviewRequested", OnPreviewRequested);
                        builder.CloseComponent();
                        return;
                    }

                    builder.OpenComponent<FormView.TableEditor>(0);
                    builder.AddAttribute(1, "Table", table);
                    builder.AddAttribute(2, "OnChanged", EventCallback.Factory.Create(this, StateHasChanged));
                    builder.AddAttribute(3, "OnPreviewRequested", OnPreviewRequested);
                    builder.CloseComponent();
                    return;
                }

                // A table name that no longer resolves takes the not-found path, which clears the
                // selection and hides the panel.
                RenderNotFound(builder, "Table", tableName);
            }
            else if (parts.Length >= 4)
            {
                // Object within table - the object name is everything after the folder segment
                var tableName = parts[1];
                var folderType = parts[2];
                // Joining the remaining parts keeps names that contain '/' intact:
                // 'Tables/Sales/Measures/Net/Gross' gives the measure name 'Net/Gross'. The table
                // name, by contrast, comes from parts[1] alone.
                var objectName = string.Join("/", parts.Skip(3));
                var table = model.Tables.Find(tableName);
                // The table is checked before the folder type, so a missing table is reported as
                // not found even when the folder segment would otherwise have hidden the panel.
                if (table == null)
                {
                    RenderNotFound(builder, "Table", tableName);
                    return;
                }

                if (folderType == "Measures")
                {
                    var measure = table.Measures.Find(objectName);
                    if (measure != null)
                    {
                        builder.OpenComponent<FormView.MeasureEditor>(0);
                        // Measure, column and hierarchy editors all receive the owning table along
                        // with the object itself.
                        builder.AddAttribute(1, "Measure", measure);
                        builder.AddAttribute(2, "Table", table);
                        builder.AddAttribute(3, "OnChanged", EventCallback.Factory.Create(this, StateHasChanged));
                        builder.CloseComponent();
                        return;
                    }

                    RenderNotFound(builder, "Measure", objectName);
                }
                else if (folderType == "Columns")
                {
                    var column = table.Columns.Find(objectName);
                    if (column != null)
                    {
                        builder.OpenComponent<FormView.ColumnEditor>(0);
                        builder.AddAttribute(1, "Column", column);
                        builder.AddAttribute(2, "Table", table);
                        builder.AddAttribute(3, "OnChanged", EventCallback.Factory.Create(this, StateHasChanged));
                        builder.AddAttribute(4, "OnPreviewRequested", OnPreviewRequested);
                        builder.CloseComponent();
                        return;
                    }

                    RenderNotFound(builder, "Column", objectName);
                }
                else if (folderType == "Hierarchies")
                {
                    var hierarchy = table.Hierarchies.Find(objectName);
                    if (hierarchy != null)
                    {
                        builder.OpenComponent<FormView.HierarchyEditor>(0);
                        builder.AddAttribute(1, "Hierarchy", hierarchy);
                        builder.AddAttribute(2, "Table", table);
                        builder.AddAttribute(3, "OnChanged", EventCallback.Factory.Create(this, StateHasChanged));
                        builder.CloseComponent();
                        return;
                    }

                    RenderNotFound(builder, "Hierarchy", objectName);
                }
                else
                {
                    // Any other folder segment at this depth hides the panel. This includes the
                    // 'Tables/X/Partitions/Y' paths written by the partition rows of the folder
                    // listing.
                    HidePanel();
                }
            }
            else if (parts.Length == 3)
            {
                // Folder selected - show folder info only, don't reset panel state
                RenderFolderInfo(builder, parts[1], parts[2]);
            }
            else
            {
                // Reached only for the one-part path 'Tables'.
                HidePanel();
            }
        }
        else
        {
            // Reached for any first segment not matched above, such as the empty segment produced
            // by a leading slash in '/Tables/Sales'.
            HidePanel();
        }
    };

    /// <summary>
    /// Lists the items of one folder of a table, sorted by name, each as a clickable row that links
    /// to its own path. Partitions return early and hide the panel, so the list is built only for
    /// the other folder types. A folder type that the switch does not cover shows the header with
    /// the default folder icon and an empty list with no empty-state message.
    /// </summary>
    private void RenderFolderInfo(RenderTreeBuilder builder, string tableName, string folderType)
    {
        // Partitions are not listed here; hide the panel instead.
        if (folderType == "Partitions")
        {
            HidePanel();
            return;
        }

        // The table is looked up again here by name from the session's model rather than passed in
        // by the caller, and a missing model is reported the same way as a missing table.
        var table = SessionService.ActiveModel?.TomModel?.Model?.Tables.Find(tableName);
        if (table == null)
        {
            RenderNotFound(builder, "Table", tableName);
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "folder-list-view");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "folder-header");

        builder.OpenComponent<MudBlazor.MudIcon>(4);
        builder.AddAttribute(5, "Icon", GetFolderIcon(folderType));
        builder.AddAttribute(6, "Size", MudBlazor.Size.Medium);
        builder.AddAttribute(7, "Class", "mr-2");
        builder.CloseComponent();

        builder.OpenComponent<MudBlazor.MudText>(8);
        builder.AddAttribute(9, "Typo", MudBlazor.Typo.subtitle2);
        // The header reads, for example, 'Measures in Sales'.
        builder.AddAttribute(10, "ChildContent", (RenderFragment)(b => b.AddContent(0, $"{folderType} in {tableName}")));
        builder.CloseComponent();

        builder.CloseElement();

        // The list's ChildContent switch chooses which collection to walk, and each case sorts its
        // items by Name before rendering them.
        builder.OpenComponent<MudBlazor.MudList<string>>(11);
        builder.AddAttribute(12, "Dense", true);
        builder.AddAttribute(13, "Class", "folder-items-list");
        builder.AddAttribute(14, "ChildContent", (RenderFragment)(listBuilder =>
        {
            switch (folderType)
            {
                case "Measures":
                    // Each measure row uses its format string as the chip text, so a measure
                    // without one shows no chip, and a null Description gives no description line.
                    foreach (var measure in table.Measures.OrderBy(m => m.Name))
                    {
                        RenderFolderItem(listBuilder, "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M19,3H5C3.9,3,3,3.9,3,5v14c0,1.1,0.9,2,2,2h14c1.1,0,2-0.9,2-2V5C21,3.9,20.1,3,19,3z M13.03,7.06L14.09,6l1.41,1.41 L16.91,6l1.06,1.06l-1.41,1.41l1.41,1.41l-1.06,1.06L15.5,9.54l-1.41,1.41l-1.06-1.06l1.41-1.41L13.03,7.06z M6.25,7.72h5v1.5h-5 V7.72z M11.5,16h-2v2H8v-2H6v-1.5h2v-2h1.5v2h2V16z M18,17.25h-5v-1.5h5V17.25z M18,14.75h-5v-1.5h5V14.75z\"/></g>", measure.Name,
                            $"Tables/{tableName}/Measures/{measure.Name}", measure.Description ?? "", measure.FormatString ?? "");
                    }
                    // The empty-state message is added after the loop and appears only when the
                    // collection produced no rows.
                    if (table.Measures.Count == 0)
                        RenderEmptyFolderMessage(listBuilder, "No measures defined");
                    break;

                case "Columns":
                    // Exclude RowNumber columns
                    foreach (var column in table.Columns.Where(c => c.Type != ColumnType.RowNumber).OrderBy(c => c.Name))
                    {
                        // Calculated columns get the same icon as measures and a 'Calculated'
                        // chip. Other columns show the name of their DataType, such as String or
                        // Int64.
                        var icon = column is CalculatedColumn 
                            ? "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M19,3H5C3.9,3,3,3.9,3,5v14c0,1.1,0.9,2,2,2h14c1.1,0,2-0.9,2-2V5C21,3.9,20.1,3,19,3z M13.03,7.06L14.09,6l1.41,1.41 L16.91,6l1.06,1.06l-1.41,1.41l1.41,1.41l-1.06,1.06L15.5,9.54l-1.41,1.41l-1.06-1.06l1.41-1.41L13.03,7.06z M6.25,7.72h5v1.5h-5 V7.72z M11.5,16h-2v2H8v-2H6v-1.5h2v-2h1.5v2h2V16z M18,17.25h-5v-1.5h5V17.25z M18,14.75h-5v-1.5h5V14.75z\"/></g>"
                            : "<path d=\"M20 10V8h-4V4h-2v4h-4V4H8v4H4v2h4v4H4v2h4v4h2v-4h4v4h2v-4h4v-2h-4v-4h4zm-6 4h-4v-4h4v4z\"/>";
                        var typeInfo = column is CalculatedColumn ? "Calculated" : column.DataType.ToString();
                        RenderFolderItem(listBuilder, icon, column.Name, $"Tables/{tableName}/Columns/{column.Name}", column.Description ?? "", typeInfo);
                    }
                    // Uses the same RowNumber filter as the loop, so a table whose only column is
                    // the row-number column still shows 'No columns defined'.
                    if (table.Columns.Count(c => c.Type != ColumnType.RowNumber) == 0)
                        RenderEmptyFolderMessage(listBuilder, "No columns defined");
                    break;

                case "Hierarchies":
                    foreach (var hierarchy in table.Hierarchies.OrderBy(h => h.Name))
                    {
                        // The chip shows the level count; for example, a hierarchy with three
                        // levels shows '3 levels'.
                        var levelCount = $"{hierarchy.Levels.Count} levels";
                        RenderFolderItem(listBuilder, "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M22 11V3h-7v3H9V3H2v8h7V8h2v10h4v3h7v-8h-7v3h-2V8h2v3z\"/>", hierarchy.Name, 
                            $"Tables/{tableName}/Hierarchies/{hierarchy.Name}", hierarchy.Description ?? "", levelCount);
                    }
                    if (table.Hierarchies.Count == 0)
                        RenderEmptyFolderMessage(listBuilder, "No hierarchies defined");
                    break;

                case "Partitions":
                    foreach (var partition in table.Partitions.OrderBy(p => p.Name))
                    {
                        // Maps the source class to a short label; any other source type, or a null
                        // source, shows Unknown.
                        var sourceType = partition.Source switch
                        {
                            MPartitionSource => "M Query",
                            QueryPartitionSource => "SQL Query",
                            CalculatedPartitionSource => "DAX",
                            _ => "Unknown"
                        };
                        RenderFolderItem(listBuilder, "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M2 20h20v-4H2v4zm2-3h2v2H4v-2zM2 4v4h20V4H2zm4 3H4V5h2v2zm-4 7h20v-4H2v4zm2-3h2v2H4v-2z\"/>", 
                            partition.Name, $"Tables/{tableName}/Partitions/{partition.Name}", "", sourceType);
                    }
                    if (table.Partitions.Count == 0)
                        RenderEmptyFolderMessage(listBuilder, "No partitions defined");
                    break;
            }
        }));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// Renders one row whose Value and click target are both the given path, and a click passes
    /// that path to NavigateToPath. Each call's lambda captures its own path, so rows in the same
    /// list navigate independently.
    /// </summary>
    private void RenderFolderItem(RenderTreeBuilder builder, string icon, string name, string path, string description, string typeInfo)
    {
        builder.OpenComponent<MudBlazor.MudListItem<string>>(0);
        builder.AddAttribute(1, "Value", path);
        builder.AddAttribute(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NavigateToPath(path)));
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(itemBuilder =>
        {
            itemBuilder.OpenElement(0, "div");
            itemBuilder.AddAttribute(1, "class", "folder-item");

            itemBuilder.OpenComponent<MudBlazor.MudIcon>(2);
            itemBuilder.AddAttribute(3, "Icon", icon);
            itemBuilder.AddAttribute(4, "Size", MudBlazor.Size.Small);
            itemBuilder.AddAttribute(5, "Class", "folder-item-icon");
            itemBuilder.CloseComponent();

            itemBuilder.OpenElement(6, "div");
            itemBuilder.AddAttribute(7, "class", "folder-item-content");

            itemBuilder.OpenComponent<MudBlazor.MudText>(8);
            itemBuilder.AddAttribute(9, "Typo", MudBlazor.Typo.body2);
            itemBuilder.AddAttribute(10, "ChildContent", (RenderFragment)(b => b.AddContent(0, name)));
            itemBuilder.CloseComponent();

            // The details line is emitted only when there is a chip or a description, so a row
            // with neither shows just the icon and the name.
            if (!string.IsNullOrEmpty(description) || !string.IsNullOrEmpty(typeInfo))
            {
                itemBuilder.OpenElement(11, "div");
                itemBuilder.AddAttribute(12, "class", "folder-item-details");
                
                if (!string.IsNullOrEmpty(typeInfo))
                {
                    itemBuilder.OpenComponent<MudBlazor.MudChip<string>>(13);
                    itemBuilder.AddAttribute(14, "Size", MudBlazor.Size.Small);
                    itemBuilder.AddAttribute(15, "Variant", MudBlazor.Variant.Text);
                    itemBuilder.AddAttribute(16, "Class", "folder-item-chip");
                    itemBuilder.AddAttribute(17, "ChildContent", (RenderFragment)(b => b.AddContent(0, typeInfo)));
                    itemBuilder.CloseComponent();
                }

                if (!string.IsNullOrEmpty(description))
                {
                    itemBuilder.OpenComponent<MudBlazor.MudText>(18);
                    itemBuilder.AddAttribute(19, "Typo", MudBlazor.Typo.caption);
                    itemBuilder.AddAttribute(20, "Color", MudBlazor.Color.Secondary);
                    itemBuilder.AddAttribute(21, "Class", "folder-item-description");
                    itemBuilder.AddAttribute(22, "ChildContent", (RenderFragment)(b => b.AddContent(0, description)));
                    itemBuilder.CloseComponent();
                }
                
                itemBuilder.CloseElement();
            }

            // This first close ends the folder-item-content div, and the next one ends the
            // folder-item div.
            itemBuilder.CloseElement();
            itemBuilder.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Shared empty-state line for all folder types; it is placed inside the list's content, under
    /// the header.
    /// </summary>
    private void RenderEmptyFolderMessage(RenderTreeBuilder builder, string message)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "empty-folder-message");
        
        builder.OpenComponent<MudBlazor.MudText>(2);
        builder.AddAttribute(3, "Typo", MudBlazor.Typo.body2);
        builder.AddAttribute(4, "Color", MudBlazor.Color.Secondary);
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(b => b.AddContent(0, message)));
        builder.CloseComponent();
        
        builder.CloseElement();
    }

    /// <summary>
    /// A click only rewrites the session's path and announces it. The panel then re-renders through
    /// its SessionChanged handler, which resolves the new path. With no active model the click does
    /// nothing.
    /// </summary>
    private void NavigateToPath(string path)
    {
        if (SessionService.ActiveModel != null)
        {
            SessionService.ActiveModel.ActiveObjectPath = path;
            SessionService.NotifySessionChanged();
        }
    }

    /// <summary>
    /// Picks the header icon for each folder type; any type not listed gets the generic folder icon
    /// from the default arm.
    /// </summary>
    private string GetFolderIcon(string folderType) => folderType switch
    {
        "Measures" => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M18 4H6v2l6.5 6L6 18v2h12v-3h-7l5-5-5-5h7z\"/>",
        "Columns" => "<rect fill=\"none\" height=\"24\" width=\"24\"/><g><path d=\"M14.67,5v14H9.33V5H14.67z M15.67,19H21V5h-5.33V19z M8.33,19V5H3v14H8.33z\"/></g>",
        "Hierarchies" => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M22 11V3h-7v3H9V3H2v8h7V8h2v10h4v3h7v-8h-7v3h-2V8h2v3z\"/>",
        "Partitions" => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M2 20h20v-4H2v4zm2-3h2v2H4v-2zM2 4v4h20V4H2zm4 3H4V5h2v2zm-4 7h20v-4H2v4zm2-3h2v2H4v-2z\"/>",
        _ => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M10 4H4c-1.1 0-1.99.9-1.99 2L2 18c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2V8c0-1.1-.9-2-2-2h-8l-2-2z\"/>"
    };

    /// <summary>
    /// Handle an object path that resolves to nothing: log it, clear the stale
    /// ActiveObjectPath and hide the panel.
    /// </summary>
    private void RenderNotFound(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder, string objectType, string objectName)
    {
        // The path is captured before the deferred work so that the later check can tell whether
        // the selection has changed in the meantime.
        var stalePath = SessionService.ActiveModel?.ActiveObjectPath;
        DebugLogService.LogWarning("ObjectEditorPanel", $"Object not found: {objectType} '{objectName}' (path: {stalePath})");
        InvokeAsync(() =>
        {
            // Clears the path only while it still equals the one that failed, so a newer selection
            // made in between is kept. The clear raises no notification here; the only
            // notification comes from HidePanel, and only when the panel was visible.
            if (SessionService.ActiveModel != null && SessionService.ActiveModel.ActiveObjectPath == stalePath)
            {
                SessionService.ActiveModel.ActiveObjectPath = null;
            }
        });

        // Close the panel rather than showing a message.
        HidePanel();
    }

    // Every non-actionable path hides the panel instead of showing an empty one.
    private void HidePanel()
    {
        // Does nothing once the panel is already hidden. Repeated renders of a dead path therefore
        // stop calling NotifySessionChanged after the first one.
        InvokeAsync(() =>
        {
            if (SettingsService.Settings.PropertiesPanelVisible)
            {
                SettingsService.Settings.PropertiesPanelVisible = false;
                SessionService.NotifySessionChanged();
            }
        });
    }

    /// <summary>
    /// Static text only: a header and a hint, with no list, because grants are opened from the tree
    /// and resolved through ModelSecurity/{type}/{identifier} paths.
    /// </summary>
    private void RenderModelSecuritySummary(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "summary-view");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "summary-header");

        builder.OpenComponent<MudBlazor.MudIcon>(4);
        builder.AddAttribute(5, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 1L3 5v6c0 5.55 3.84 10.74 9 12 5.16-1.26 9-6.45 9-12V5l-9-4z\"/>");
        builder.AddAttribute(6, "Size", MudBlazor.Size.Medium);
        builder.AddAttribute(7, "Class", "mr-2");
        builder.CloseComponent();

        builder.OpenComponent<MudBlazor.MudText>(8);
        builder.AddAttribute(9, "Typo", MudBlazor.Typo.subtitle2);
        builder.AddAttribute(10, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Model Security")));
        builder.CloseComponent();

        builder.CloseElement();

        builder.OpenComponent<MudBlazor.MudText>(11);
        builder.AddAttribute(12, "Typo", MudBlazor.Typo.body2);
        builder.AddAttribute(13, "Color", MudBlazor.Color.Secondary);
        builder.AddAttribute(14, "Class", "mb-4");
        builder.AddAttribute(15, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Grant the Build permission on the published dataset to users and groups, per environment. Right-click \"Model Security\" → \"Add grant…\", then pick a grant to set its environments.")));
        builder.CloseComponent();

        builder.CloseElement();
    }

    private void RenderRolesSummary(RenderTreeBuilder builder)
    {
        // Model can be null here, in which case the check below falls through to the empty-roles
        // message.
        var model = SessionService.ActiveModel?.TomModel?.Model;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "summary-view");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "summary-header");

        builder.OpenComponent<MudBlazor.MudIcon>(4);
        builder.AddAttribute(5, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M16 11c1.66 0 2.99-1.34 2.99-3S17.66 5 16 5c-1.66 0-3 1.34-3 3s1.34 3 3 3zm-8 0c1.66 0 2.99-1.34 2.99-3S9.66 5 8 5C6.34 5 5 6.34 5 8s1.34 3 3 3zm0 2c-2.33 0-7 1.17-7 3.5V19h14v-2.5c0-2.33-4.67-3.5-7-3.5zm8 0c-.29 0-.62.02-.97.05 1.16.84 1.970 1.97 1.97 3.45V19h6v-2.5c0-2.33-4.67-3.5-7-3.5z\"/>".Replace("1.970 1.97", "1.97 1.97"));
        builder.AddAttribute(6, "Size", MudBlazor.Size.Medium);
        builder.AddAttribute(7, "Class", "mr-2");
        builder.CloseComponent();

        builder.OpenComponent<MudBlazor.MudText>(8);
        builder.AddAttribute(9, "Typo", MudBlazor.Typo.subtitle2);
        builder.AddAttribute(10, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Roles")));
        builder.CloseComponent();

        builder.CloseElement();

        builder.OpenComponent<MudBlazor.MudText>(11);
        builder.AddAttribute(12, "Typo", MudBlazor.Typo.body2);
        builder.AddAttribute(13, "Color", MudBlazor.Color.Secondary);
        builder.AddAttribute(14, "Class", "mb-4");
        builder.AddAttribute(15, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Roles define security permissions and row-level security (RLS) for the model.")));
        builder.CloseComponent();

        // The list and the empty message use separate ranges of sequence numbers, 16 to 18 and 19
        // to 24, so the diff never confuses one with the other when roles are added or removed.
        if (model != null && model.Roles.Count > 0)
        {
            builder.OpenComponent<MudBlazor.MudList<string>>(16);
            builder.AddAttribute(17, "Dense", true);
            builder.AddAttribute(18, "ChildContent", (RenderFragment)(listBuilder =>
            {
                foreach (var role in model.Roles.OrderBy(r => r.Name))
                {
                    listBuilder.OpenComponent<MudBlazor.MudListItem<string>>(0);
                    listBuilder.AddAttribute(1, "Value", role.Name);
                    // Opens Roles/{name}, which RenderEditorForPath resolves again with
                    // Roles.Find.
                    listBuilder.AddAttribute(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NavigateToPath($"Roles/{role.Name}")));
                    listBuilder.AddAttribute(3, "ChildContent", (RenderFragment)(itemBuilder =>
                    {
                        itemBuilder.OpenElement(0, "div");
                        itemBuilder.AddAttribute(1, "class", "role-item");

                        itemBuilder.OpenComponent<MudBlazor.MudIcon>(2);
                        itemBuilder.AddAttribute(3, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 12c2.21 0 4-1.79 4-4s-1.79-4-4-4-4 1.79-4 4 1.79 4 4 4zm0 2c-2.67 0-8 1.34-8 4v2h16v-2c0-2.66-5.33-4-8-4z\"/>");
                        itemBuilder.AddAttribute(4, "Size", MudBlazor.Size.Small);
                        itemBuilder.AddAttribute(5, "Class", "mr-2");
                        itemBuilder.CloseComponent();

                        itemBuilder.OpenElement(6, "div");
                        itemBuilder.AddAttribute(7, "class", "role-item-content");

                        itemBuilder.OpenComponent<MudBlazor.MudText>(8);
                        itemBuilder.AddAttribute(9, "Typo", MudBlazor.Typo.body2);
                        itemBuilder.AddAttribute(10, "ChildContent", (RenderFragment)(b => b.AddContent(0, role.Name)));
                        itemBuilder.CloseComponent();

                        itemBuilder.OpenComponent<MudBlazor.MudText>(11);
                        itemBuilder.AddAttribute(12, "Typo", MudBlazor.Typo.caption);
                        itemBuilder.AddAttribute(13, "Color", MudBlazor.Color.Secondary);
                        // Caption example: a role with Read permission, two members and one table
                        // permission reads 'Read • 2 members • 1 table filters'.
                        itemBuilder.AddAttribute(14, "ChildContent", (RenderFragment)(b => b.AddContent(0, $"{role.ModelPermission} • {role.Members.Count} members • {role.TablePermissions.Count} table filters")));
                        itemBuilder.CloseComponent();

                        itemBuilder.CloseElement();
                        itemBuilder.CloseElement();
                    }));
                    listBuilder.CloseComponent();
                }
            }));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "empty-summary");

            builder.OpenComponent<MudBlazor.MudText>(21);
            builder.AddAttribute(22, "Typo", MudBlazor.Typo.body2);
            builder.AddAttribute(23, "Color", MudBlazor.Color.Secondary);
            builder.AddAttribute(24, "ChildContent", (RenderFragment)(b => b.AddContent(0, "No roles defined. Right-click the Roles folder to add a new role.")));
            builder.CloseComponent();

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void RenderEnvironmentsSummary(RenderTreeBuilder builder)
    {
        // envSet can be null, and the check below then shows the empty-environments message.
        var envSet = EnvironmentService.GetEnvironments(SessionService.ActiveModel);
        
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "summary-view");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "summary-header");

        builder.OpenComponent<MudBlazor.MudIcon>(4);
        builder.AddAttribute(5, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M11.99 18.54l-7.37-5.73L3 14.07l9 7 9-7-1.63-1.27-7.38 5.74zM12 16l7.36-5.73L21 9l-9-7-9 7 1.63 1.27L12 16z\"/>");
        builder.AddAttribute(6, "Size", MudBlazor.Size.Medium);
        builder.AddAttribute(7, "Class", "mr-2");
        builder.CloseComponent();

        builder.OpenComponent<MudBlazor.MudText>(8);
        builder.AddAttribute(9, "Typo", MudBlazor.Typo.subtitle2);
        builder.AddAttribute(10, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Environments")));
        builder.CloseComponent();

        builder.CloseElement();

        builder.OpenComponent<MudBlazor.MudText>(11);
        builder.AddAttribute(12, "Typo", MudBlazor.Typo.body2);
        builder.AddAttribute(13, "Color", MudBlazor.Color.Secondary);
        builder.AddAttribute(14, "Class", "mb-4");
        builder.AddAttribute(15, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Environment profiles bundle processing, publishing, and connection settings. Switch environments to target different servers (Dev, QA, Production).")));
        builder.CloseComponent();

        if (envSet != null && envSet.Profiles.Count > 0)
        {
            builder.OpenComponent<MudBlazor.MudList<string>>(16);
            builder.AddAttribute(17, "Dense", true);
            builder.AddAttribute(18, "ChildContent", (RenderFragment)(listBuilder =>
            {
                foreach (var env in envSet.Profiles.OrderBy(e => e.Name))
                {
                    // The Active chip marks each profile whose Id equals the set's
                    // ActiveProfileId.
                    var isActive = env.Id == envSet.ActiveProfileId;
                    var details = new System.Collections.Generic.List<string>();
                    if (env.PublishTarget != null) details.Add("Publish");
                    if (env.DataSources.Count > 0) details.Add($"{env.DataSources.Count} connections");
                    // For example, a profile with a publish target and two data sources reads
                    // 'Publish • 2 connections', and one with neither reads 'No configuration'.
                    var descText = details.Count > 0 ? string.Join(" • ", details) : "No configuration";
                    listBuilder.OpenComponent<MudBlazor.MudListItem<string>>(0);
                    listBuilder.AddAttribute(1, "Value", env.Name);
                    // The profile is opened by name and found again by name, so when two profiles
                    // share a name, clicking either one opens the first.
                    listBuilder.AddAttribute(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NavigateToPath($"Environments/{env.Name}")));
                    listBuilder.AddAttribute(3, "ChildContent", (RenderFragment)(itemBuilder =>
                    {
                        itemBuilder.OpenElement(0, "div");
                        itemBuilder.AddAttribute(1, "class", $"environment-item");

                        itemBuilder.OpenElement(2, "span");
                        // An IconColor of 'Green' becomes the class 'env-green', which matches a
                        // rule in PanelStyles.
                        itemBuilder.AddAttribute(3, "class", $"env-dot env-{env.IconColor.ToLowerInvariant()}");
                        itemBuilder.CloseElement();

                        itemBuilder.OpenElement(4, "div");
                        itemBuilder.AddAttribute(5, "class", "environment-item-content");

                        itemBuilder.OpenElement(6, "div");
                        itemBuilder.AddAttribute(7, "class", "d-flex align-center gap-2");

                        itemBuilder.OpenComponent<MudBlazor.MudText>(8);
                        itemBuilder.AddAttribute(9, "Typo", MudBlazor.Typo.body2);
                        itemBuilder.AddAttribute(10, "ChildContent", (RenderFragment)(b => b.AddContent(0, env.Name)));
                        itemBuilder.CloseComponent();

                        if (isActive)
                        {
                            itemBuilder.OpenComponent<MudBlazor.MudChip<string>>(11);
                            itemBuilder.AddAttribute(12, "Size", MudBlazor.Size.Small);
                            itemBuilder.AddAttribute(13, "Color", MudBlazor.Color.Success);
                            itemBuilder.AddAttribute(14, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Active")));
                            itemBuilder.CloseComponent();
                        }

                        itemBuilder.CloseElement();

                        itemBuilder.OpenComponent<MudBlazor.MudText>(15);
                        itemBuilder.AddAttribute(16, "Typo", MudBlazor.Typo.caption);
                        itemBuilder.AddAttribute(17, "Color", MudBlazor.Color.Secondary);
                        itemBuilder.AddAttribute(18, "ChildContent", (RenderFragment)(b => b.AddContent(0, descText)));
                        itemBuilder.CloseComponent();
                        
                        itemBuilder.CloseElement();
                        itemBuilder.CloseElement();
                    }));
                    listBuilder.CloseComponent();
                }
            }));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "empty-summary");
            
            builder.OpenComponent<MudBlazor.MudText>(21);
            builder.AddAttribute(22, "Typo", MudBlazor.Typo.body2);
            builder.AddAttribute(23, "Color", MudBlazor.Color.Secondary);
            builder.AddAttribute(24, "ChildContent", (RenderFragment)(b => b.AddContent(0, "No environments defined. Right-click the Environments folder to add a new environment.")));
            builder.CloseComponent();
            
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Removes the handler added in OnInitialized, so a disposed panel no longer reacts to
    /// SessionChanged and is no longer held by the service's event.
    /// </summary>
    public void Dispose()
    {
        SessionService.SessionChanged -= OnSessionChanged;
    }
}
