/*
 * Lists the single-column relationships of the session's active tabular model in a sortable,
 * filterable grid, and edits them in a form panel below the grid. LoadRelationships copies each
 * relationship into a RelationshipViewModel. Selecting a row, pressing New or pressing Duplicate
 * fills the _edit* fields and sets _isEditing, which makes BuildRenderTree draw the editor. Each
 * table or column picker change runs CheckForSuggestions and ValidateForm, and a table change runs
 * ApplyOneActiveRule before them. CanSave reads the resulting messages to enable the save button.
 * SaveRelationship and DeleteRelationship call IModelService, mark the session dirty, reload the
 * grid and raise OnChanged.
 */
using System.Linq.Expressions;
using Microsoft.AnalysisServices.Tabular;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using BelveFen.TelemetryForge.Desktop;
using AldaNo.Core.Helpers;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Interfaces;
using AldaNo.UI.Services;
using CoreCrossFilteringBehavior = Microsoft.AnalysisServices.Tabular.CrossFilteringBehavior;
using CoreRelationshipEndCardinality = Microsoft.AnalysisServices.Tabular.RelationshipEndCardinality;

namespace AldaNo.UI.Components;

public class RelationshipManager : ComponentBase, IDisposable
{
    /// <summary>
    /// Records the "relationship-create" feature after a successful add. Nothing else in the
    /// component uses it.
    /// </summary>
    [Inject] private IFeatureTracker FeatureTracker { get; set; } = default!;
    /// <summary>
    /// Shows success and failure toasts for save and delete. Exception messages are passed through
    /// as the toast text.
    /// </summary>
    [Inject] private NotificationService Notifications { get; set; } = default!;
    /// <summary>
    /// Performs the actual add, update and delete on the TOM wrapper. Any exception it throws is
    /// caught by the calling handler and turned into a notification.
    /// </summary>
    [Inject] private IModelService ModelService { get; set; } = default!;
    /// <summary>
    /// Supplies the active model, which every lookup in this component reads on demand. It also
    /// marks that model dirty after each successful change.
    /// </summary>
    [Inject] private ModelSessionService SessionService { get; set; } = default!;

    #region Properties

    /// <summary>
    /// This is the same list instance the grid receives as Items. LoadRelationships clears and
    /// refills it in place rather than replacing it.
    /// </summary>
    private List<RelationshipViewModel> _relationships = [];
    /// <summary>
    /// Tracks the grid's selected row. It is cleared on cancel, on save, and when the selected
    /// relationship is deleted, so the grid shows no highlighted row while the editor is closed.
    /// </summary>
    private RelationshipViewModel? _selectedRelationship;
    /// <summary>
    /// When true, BuildRenderTree renders the whole editor section beneath the grid. When false,
    /// only the grid is drawn.
    /// </summary>
    private bool _isEditing;
    /// <summary>
    /// Picks the save branch: AddRelationship when true, UpdateRelationship when false. It also
    /// limits the duplicate check in ValidateForm and switches the header and button labels.
    /// </summary>
    private bool _isNewRelationship;
    /// <summary>
    /// Holds the model name of the relationship being edited, or null for a new or duplicated one.
    /// It is the key passed to UpdateRelationship and the name excluded when
    /// OtherActiveRelationship searches for a competing active relationship.
    /// </summary>
    private string? _editingRelationshipName;
    /// <summary>
    /// Text shown in the info alert with Apply and Dismiss buttons. The alert is rendered only
    /// while this value is non-empty.
    /// </summary>
    private string? _suggestionMessage;
    /// <summary>
    /// The cardinality key that ApplySuggestion copies into _editCardinality. CheckForSuggestions
    /// sets it together with _suggestionMessage, and DismissSuggestion clears it.
    /// </summary>
    private string? _suggestedCardinality;

    // Edit form fields
    private string _editFromTable = "";
    /// <summary>
    /// Reset to empty whenever the From table changes, because a column picked for the old table
    /// cannot belong to the new one.
    /// </summary>
    private string _editFromColumn = "";
    private string _editToTable = "";
    private string _editToColumn = "";
    /// <summary>
    /// Holds one of four keys: ManyToOne, OneToMany, OneToOne or ManyToMany. These must match both
    /// the radio values in BuildRenderTree and the switch in SaveRelationship; any other string is
    /// saved as Many/One.
    /// </summary>
    private string _editCardinality = "ManyToOne";
    private CoreCrossFilteringBehavior _editCrossFilter = CoreCrossFilteringBehavior.OneDirection;
    /// <summary>
    /// ApplyOneActiveRule can force this to false. Nothing in the code sets it back to true
    /// automatically, so the user must switch it on again.
    /// </summary>
    private bool _editIsActive = true;
    private SecurityFilteringBehavior _editSecurityFiltering = SecurityFilteringBehavior.OneDirection;
    /// <summary>
    /// Each message starts with "Warning:" or "Error:". Only "Error:" entries disable saving
    /// through CanSave, while warnings are shown but still allow a save.
    /// </summary>
    private List<string> _validationErrors = [];

    #endregion

    #region View Model

    /// <summary>
    /// Flattened, display-ready copy of one SingleColumnRelationship. Null table or column
    /// references become empty strings. The enum fields keep the raw values, so the form and the
    /// arrow column can be rebuilt without touching the model again.
    /// </summary>
    public class RelationshipViewModel
    {
        public string Name { get; set; } = "";
        public string FromTable { get; set; } = "";
        public string FromColumn { get; set; } = "";
        public string ToTable { get; set; } = "";
        public string ToColumn { get; set; } = "";
        /// <summary>
        /// Long label from GetCardinalityDisplay, such as "Many-to-One". It is shown as the tooltip
        /// on the arrow cell.
        /// </summary>
        public string Cardinality { get; set; } = "";
        /// <summary>
        /// Either "Both" or "Single", derived from CrossFilteringBehavior at load time. The Filter
        /// column binds to this text.
        /// </summary>
        public string CrossFilter { get; set; } = "";
        public bool IsActive { get; set; }
        public SecurityFilteringBehavior SecurityFiltering { get; set; }
        public CoreRelationshipEndCardinality FromCardinality { get; set; }
        public CoreRelationshipEndCardinality ToCardinality { get; set; }
        public CoreCrossFilteringBehavior CrossFilteringBehavior { get; set; }
    }

    #endregion

    #region Rendering

    /// <summary>
    /// Builds the markup by hand. Sequence numbers are literal constants so the diff can match
    /// frames between renders. Each nested RenderFragment has its own builder, which is why its
    /// numbering restarts at 0.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "relationship-manager");

        // Grid section
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "rm-grid-section");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "rm-toolbar");
        builder.OpenComponent<MudText>(6);
        builder.AddComponentParameter(7, "Typo", Typo.subtitle2);
        builder.AddComponentParameter(8, "Class", "rm-title");
        builder.AddComponentParameter(9, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Relationships")));
        builder.CloseComponent();
        builder.OpenComponent<MudSpacer>(10);
        builder.CloseComponent();
        builder.OpenComponent<MudButton>(11);
        builder.AddComponentParameter(12, "Variant", Variant.Outlined);
        builder.AddComponentParameter(13, "Size", Size.Small);
        builder.AddComponentParameter(14, "StartIcon", Icons.Material.Filled.Add);
        // Opens an empty editor in "new" mode through StartNewRelationship.
        builder.AddComponentParameter(15, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, StartNewRelationship));
        builder.AddComponentParameter(16, "Color", Color.Primary);
        builder.AddComponentParameter(17, "ChildContent", (RenderFragment)(b => b.AddContent(0, "New")));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenComponent<MudDataGrid<RelationshipViewModel>>(18);
        // Rows come straight from _relationships. Because the list is refilled in place, a reload
        // followed by a re-render is enough to refresh the grid.
        builder.AddComponentParameter(19, "Items", _relationships);
        builder.AddComponentParameter(20, "Dense", true);
        builder.AddComponentParameter(21, "Hover", true);
        builder.AddComponentParameter(22, "SelectedItem", _selectedRelationship);
        // Clicking a row opens the editor for that relationship. Deselecting passes null, which
        // only clears the selection.
        builder.AddComponentParameter(23, "SelectedItemChanged", EventCallback.Factory.Create<RelationshipViewModel>(this, OnRelationshipSelected));
        builder.AddComponentParameter(24, "Filterable", true);
        builder.AddComponentParameter(25, "FilterMode", DataGridFilterMode.Simple);
        builder.AddComponentParameter(26, "Class", "rm-data-grid");
        builder.AddComponentParameter(27, "Columns", (RenderFragment)(columns =>
        {
            // From
            columns.OpenComponent<TemplateColumn<RelationshipViewModel>>(0);
            columns.AddComponentParameter(1, "Title", "From");
            // Sorting uses just the table name, so rows from the same table keep no defined column
            // order.
            columns.AddComponentParameter(2, "SortBy", (Func<RelationshipViewModel, object>)(x => x.FromTable));
            columns.AddComponentParameter(3, "CellTemplate", (RenderFragment<CellContext<RelationshipViewModel>>)(context => cell =>
            {
                cell.OpenElement(0, "span");
                cell.AddAttribute(1, "class", "rel-table");
                cell.AddContent(2, context.Item.FromTable);
                cell.CloseElement();
                // Static separator markup between the table and column names. For example, it
                // renders "Sales" "." "CustomerKey".
                cell.AddMarkupContent(3, "<span class=\"rel-separator\">.</span>");
                cell.OpenElement(4, "span");
                cell.AddAttribute(5, "class", "rel-column");
                cell.AddContent(6, context.Item.FromColumn);
                cell.CloseElement();
            }));
            columns.CloseComponent();

            // Cardinality arrow
            columns.OpenComponent<TemplateColumn<RelationshipViewModel>>(4);
            columns.AddComponentParameter(5, "Title", "");
            columns.AddComponentParameter(6, "Sortable", (bool?)false);
            columns.AddComponentParameter(7, "CellTemplate", (RenderFragment<CellContext<RelationshipViewModel>>)(context => cell =>
            {
                cell.OpenElement(0, "span");
                cell.AddAttribute(1, "class", "rel-arrow");
                cell.AddAttribute(2, "title", context.Item.Cardinality);
                // Short glyph form of the cardinality, for example "* → 1" for Many/One. Unmatched
                // pairs show an em dash, and the title attribute carries the longer label.
                cell.AddContent(3, GetCardinalityArrow(context.Item));
                cell.CloseElement();
            }));
            columns.CloseComponent();

            // To
            columns.OpenComponent<TemplateColumn<RelationshipViewModel>>(8);
            columns.AddComponentParameter(9, "Title", "To");
            columns.AddComponentParameter(10, "SortBy", (Func<RelationshipViewModel, object>)(x => x.ToTable));
            columns.AddComponentParameter(11, "CellTemplate", (RenderFragment<CellContext<RelationshipViewModel>>)(context => cell =>
            {
                cell.OpenElement(0, "span");
                cell.AddAttribute(1, "class", "rel-table");
                cell.AddContent(2, context.Item.ToTable);
                cell.CloseElement();
                cell.AddMarkupContent(3, "<span class=\"rel-separator\">.</span>");
                cell.OpenElement(4, "span");
                cell.AddAttribute(5, "class", "rel-column");
                cell.AddContent(6, context.Item.ToColumn);
                cell.CloseElement();
            }));
            columns.CloseComponent();

            // Cross filter
            columns.OpenComponent<PropertyColumn<RelationshipViewModel, string>>(12);
            // A PropertyColumn takes an expression rather than a template. This lets the grid's
            // simple filter and sort work on the CrossFilter text.
            columns.AddComponentParameter(13, "Property", (Expression<Func<RelationshipViewModel, string>>)(x => x.CrossFilter));
            columns.AddComponentParameter(14, "Title", "Filter");
            columns.CloseComponent();

            // Active
            columns.OpenComponent<TemplateColumn<RelationshipViewModel>>(15);
            columns.AddComponentParameter(16, "Title", "Active");
            columns.AddComponentParameter(17, "Sortable", (bool?)false);
            columns.AddComponentParameter(18, "CellTemplate", (RenderFragment<CellContext<RelationshipViewModel>>)(context => cell =>
            {
                if (context.Item.IsActive)
                {
                    cell.OpenComponent<MudIcon>(0);
                    cell.AddComponentParameter(1, "Icon", Icons.Material.Filled.CheckCircle);
                    cell.AddComponentParameter(2, "Size", Size.Small);
                    cell.AddComponentParameter(3, "Color", Color.Success);
                    cell.CloseComponent();
                }
                else
                {
                    cell.OpenComponent<MudIcon>(4);
                    cell.AddComponentParameter(5, "Icon", Icons.Material.Outlined.Cancel);
                    cell.AddComponentParameter(6, "Size", Size.Small);
                    cell.AddComponentParameter(7, "Color", Color.Default);
                    cell.CloseComponent();
                }
            }));
            columns.CloseComponent();

            // Row actions
            columns.OpenComponent<TemplateColumn<RelationshipViewModel>>(19);
            columns.AddComponentParameter(20, "Title", "");
            columns.AddComponentParameter(21, "Sortable", (bool?)false);
            columns.AddComponentParameter(22, "CellTemplate", (RenderFragment<CellContext<RelationshipViewModel>>)(context => cell =>
            {
                cell.OpenElement(0, "div");
                cell.AddAttribute(1, "class", "rm-row-actions");

                cell.OpenComponent<MudTooltip>(2);
                cell.AddComponentParameter(3, "Text", "Duplicate");
                cell.AddComponentParameter(4, "ChildContent", (RenderFragment)(tip =>
                {
                    tip.OpenComponent<MudIconButton>(0);
                    tip.AddComponentParameter(1, "Icon", Icons.Material.Outlined.ContentCopy);
                    tip.AddComponentParameter(2, "Size", Size.Small);
                    // The lambda captures this row's item, so Duplicate copies the row that was
                    // clicked, not the currently selected one.
                    tip.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DuplicateRelationship(context.Item)));
                    tip.CloseComponent();
                }));
                cell.CloseComponent();

                cell.OpenComponent<MudTooltip>(5);
                cell.AddComponentParameter(6, "Text", "Delete");
                cell.AddComponentParameter(7, "ChildContent", (RenderFragment)(tip =>
                {
                    tip.OpenComponent<MudIconButton>(0);
                    tip.AddComponentParameter(1, "Icon", Icons.Material.Outlined.Delete);
                    tip.AddComponentParameter(2, "Size", Size.Small);
                    tip.AddComponentParameter(3, "Color", Color.Error);
                    // Deletes immediately with no confirmation step. Failures are reported by
                    // DeleteRelationship's catch.
                    tip.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteRelationship(context.Item)));
                    tip.CloseComponent();
                }));
                cell.CloseComponent();

                cell.CloseElement();
            }));
            columns.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();

        // Editor section
        if (_isEditing)
        {
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "rm-editor-section");

            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "rm-editor-header");
            builder.OpenComponent<MudText>(32);
            builder.AddComponentParameter(33, "Typo", Typo.subtitle2);
            builder.AddComponentParameter(34, "ChildContent", (RenderFragment)(b => b.AddContent(0, _isNewRelationship ? "New Relationship" : "Edit Relationship")));
            builder.CloseComponent();
            builder.OpenComponent<MudIconButton>(35);
            builder.AddComponentParameter(36, "Icon", Icons.Material.Filled.Close);
            builder.AddComponentParameter(37, "Size", Size.Small);
            builder.AddComponentParameter(38, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelEdit));
            builder.CloseComponent();
            builder.CloseElement();

            // Every message is joined into one alert line separated by spaces, warnings and errors
            // together.
            if (_validationErrors.Any())
            {
                builder.OpenComponent<MudAlert>(39);
                builder.AddComponentParameter(40, "Severity", MudBlazor.Severity.Error);
                builder.AddComponentParameter(41, "Dense", true);
                builder.AddComponentParameter(42, "Class", "mb-2");
                builder.AddComponentParameter(43, "Icon", Icons.Material.Filled.Warning);
                builder.AddComponentParameter(44, "ChildContent", (RenderFragment)(b => b.AddContent(0, string.Join(" ", _validationErrors))));
                builder.CloseComponent();
            }

            // The suggestion alert is independent of validation. It can appear alongside the
            // errors alert.
            if (!string.IsNullOrEmpty(_suggestionMessage))
            {
                builder.OpenComponent<MudAlert>(45);
                builder.AddComponentParameter(46, "Severity", MudBlazor.Severity.Info);
                builder.AddComponentParameter(47, "Dense", true);
                builder.AddComponentParameter(48, "Class", "mb-2");
                builder.AddComponentParameter(49, "ChildContent", (RenderFragment)(b =>
                {
                    b.AddContent(0, _suggestionMessage);
                    b.OpenComponent<MudButton>(1);
                    b.AddComponentParameter(2, "Variant", Variant.Text);
                    b.AddComponentParameter(3, "Color", Color.Primary);
                    b.AddComponentParameter(4, "Size", Size.Small);
                    b.AddComponentParameter(5, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ApplySuggestion));
                    b.AddComponentParameter(6, "Class", "ml-1");
                    b.AddComponentParameter(7, "ChildContent", (RenderFragment)(c => c.AddContent(0, "Apply")));
                    b.CloseComponent();
                    b.OpenComponent<MudButton>(8);
                    b.AddComponentParameter(9, "Variant", Variant.Text);
                    b.AddComponentParameter(10, "Size", Size.Small);
                    b.AddComponentParameter(11, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DismissSuggestion));
                    b.AddComponentParameter(12, "Class", "ml-1");
                    b.AddComponentParameter(13, "ChildContent", (RenderFragment)(c => c.AddContent(0, "Dismiss")));
                    b.CloseComponent();
                }));
                builder.CloseComponent();
            }

            // Table / column pickers
            builder.OpenElement(50, "div");
            builder.AddAttribute(51, "class", "rm-form-grid");

            builder.OpenComponent<MudSelect<string>>(52);
            builder.AddComponentParameter(53, "Value", _editFromTable);
            builder.AddComponentParameter(54, "Label", "From Table");
            builder.AddComponentParameter(55, "Variant", Variant.Outlined);
            builder.AddComponentParameter(56, "Margin", Margin.Dense);
            // Changing a table goes through a handler rather than a plain assignment, because the
            // dependent column, the active rule, the suggestion and the validation must all be
            // recomputed.
            builder.AddComponentParameter(57, "ValueChanged", EventCallback.Factory.Create<string>(this, OnFromTableChanged));
            builder.AddComponentParameter(58, "ChildContent", (RenderFragment)(b =>
            {
                // GetTables is evaluated on every render of this fragment, so tables added to the
                // model elsewhere show up without a reload.
                foreach (var table in GetTables())
                {
                    b.OpenComponent<MudSelectItem<string>>(0);
                    b.AddComponentParameter(1, "Value", table.Name);
                    b.AddComponentParameter(2, "ChildContent", (RenderFragment)(c => c.AddContent(0, table.Name)));
                    b.CloseComponent();
                }
            }));
            builder.CloseComponent();

            builder.OpenComponent<MudSelect<string>>(59);
            builder.AddComponentParameter(60, "Value", _editFromColumn);
            builder.AddComponentParameter(61, "Label", "From Column");
            builder.AddComponentParameter(62, "Variant", Variant.Outlined);
            builder.AddComponentParameter(63, "Margin", Margin.Dense);
            // The column picker stays disabled until a table is chosen. With no table,
            // GetColumnsForTable returns an empty list anyway.
            builder.AddComponentParameter(64, "Disabled", string.IsNullOrEmpty(_editFromTable));
            builder.AddComponentParameter(65, "ValueChanged", EventCallback.Factory.Create<string>(this, OnFromColumnChanged));
            builder.AddComponentParameter(66, "ChildContent", (RenderFragment)(b =>
            {
                foreach (var column in GetColumnsForTable(_editFromTable))
                {
                    b.OpenComponent<MudSelectItem<string>>(0);
                    b.AddComponentParameter(1, "Value", column.Name);
                    b.AddComponentParameter(2, "ChildContent", (RenderFragment)(c => c.AddContent(0, column.Name)));
                    b.CloseComponent();
                }
            }));
            builder.CloseComponent();

            builder.OpenComponent<MudSelect<string>>(67);
            builder.AddComponentParameter(68, "Value", _editToTable);
            builder.AddComponentParameter(69, "Label", "To Table");
            builder.AddComponentParameter(70, "Variant", Variant.Outlined);
            builder.AddComponentParameter(71, "Margin", Margin.Dense);
            builder.AddComponentParameter(72, "ValueChanged", EventCallback.Factory.Create<string>(this, OnToTableChanged));
            builder.AddComponentParameter(73, "ChildContent", (RenderFragment)(b =>
            {
                foreach (var table in GetTables())
                {
                    b.OpenComponent<MudSelectItem<string>>(0);
                    b.AddComponentParameter(1, "Value", table.Name);
                    b.AddComponentParameter(2, "ChildContent", (RenderFragment)(c => c.AddContent(0, table.Name)));
                    b.CloseComponent();
                }
            }));
            builder.CloseComponent();

            builder.OpenComponent<MudSelect<string>>(74);
            builder.AddComponentParameter(75, "Value", _editToColumn);
            builder.AddComponentParameter(76, "Label", "To Column");
            builder.AddComponentParameter(77, "Variant", Variant.Outlined);
            builder.AddComponentParameter(78, "Margin", Margin.Dense);
            builder.AddComponentParameter(79, "Disabled", string.IsNullOrEmpty(_editToTable));
            builder.AddComponentParameter(80, "ValueChanged", EventCallback.Factory.Create<string>(this, OnToColumnChanged));
            builder.AddComponentParameter(81, "ChildContent", (RenderFragment)(b =>
            {
                foreach (var column in GetColumnsForTable(_editToTable))
                {
                    b.OpenComponent<MudSelectItem<string>>(0);
                    b.AddComponentParameter(1, "Value", column.Name);
                    b.AddComponentParameter(2, "ChildContent", (RenderFragment)(c => c.AddContent(0, column.Name)));
                    b.CloseComponent();
                }
            }));
            builder.CloseComponent();

            builder.CloseElement();

            // Options
            builder.OpenElement(82, "div");
            builder.AddAttribute(83, "class", "rm-form-options");

            builder.OpenElement(84, "div");
            builder.OpenComponent<MudText>(85);
            builder.AddComponentParameter(86, "Typo", Typo.caption);
            builder.AddComponentParameter(87, "Class", "rm-option-label");
            builder.AddComponentParameter(88, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Cardinality")));
            builder.CloseComponent();
            builder.OpenComponent<MudRadioGroup<string>>(89);
            builder.AddComponentParameter(90, "Class", "rm-radio-row");
            builder.AddComponentParameter(91, "Value", _editCardinality);
            // Cardinality changes are assigned directly without re-running ValidateForm. No
            // validation rule depends on cardinality.
            builder.AddComponentParameter(92, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _editCardinality = value));
            builder.AddComponentParameter(93, "ChildContent", (RenderFragment)(b =>
            {
                b.OpenComponent<MudRadio<string>>(0);
                b.AddComponentParameter(1, "Value", "ManyToOne");
                b.AddComponentParameter(2, "Color", Color.Primary);
                b.AddComponentParameter(3, "Dense", true);
                // The radio label uses the same arrow text as GetCardinalityArrow, so the form and
                // the grid read the same way.
                b.AddComponentParameter(4, "ChildContent", (RenderFragment)(c => c.AddContent(0, "* → 1")));
                b.CloseComponent();
                b.OpenComponent<MudRadio<string>>(5);
                b.AddComponentParameter(6, "Value", "OneToMany");
                b.AddComponentParameter(7, "Color", Color.Primary);
                b.AddComponentParameter(8, "Dense", true);
                b.AddComponentParameter(9, "ChildContent", (RenderFragment)(c => c.AddContent(0, "1 → *")));
                b.CloseComponent();
                b.OpenComponent<MudRadio<string>>(10);
                b.AddComponentParameter(11, "Value", "OneToOne");
                b.AddComponentParameter(12, "Color", Color.Primary);
                b.AddComponentParameter(13, "Dense", true);
                b.AddComponentParameter(14, "ChildContent", (RenderFragment)(c => c.AddContent(0, "1 → 1")));
                b.CloseComponent();
                b.OpenComponent<MudRadio<string>>(15);
                b.AddComponentParameter(16, "Value", "ManyToMany");
                b.AddComponentParameter(17, "Color", Color.Primary);
                b.AddComponentParameter(18, "Dense", true);
                b.AddComponentParameter(19, "ChildContent", (RenderFragment)(c => c.AddContent(0, "* → *")));
                b.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(94, "div");
            builder.OpenComponent<MudText>(95);
            builder.AddComponentParameter(96, "Typo", Typo.caption);
            builder.AddComponentParameter(97, "Class", "rm-option-label");
            builder.AddComponentParameter(98, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Cross-filter")));
            builder.CloseComponent();
            builder.OpenComponent<MudRadioGroup<CoreCrossFilteringBehavior>>(99);
            builder.AddComponentParameter(100, "Class", "rm-radio-row");
            builder.AddComponentParameter(101, "Value", _editCrossFilter);
            // Cross-filter only offers OneDirection and BothDirections. A loaded relationship with
            // another value is kept in _editCrossFilter, but no radio shows it as selected.
            builder.AddComponentParameter(102, "ValueChanged", EventCallback.Factory.Create<CoreCrossFilteringBehavior>(this, value => _editCrossFilter = value));
            builder.AddComponentParameter(103, "ChildContent", (RenderFragment)(b =>
            {
                b.OpenComponent<MudRadio<CoreCrossFilteringBehavior>>(0);
                b.AddComponentParameter(1, "Value", CoreCrossFilteringBehavior.OneDirection);
                b.AddComponentParameter(2, "Color", Color.Primary);
                b.AddComponentParameter(3, "Dense", true);
                b.AddComponentParameter(4, "ChildContent", (RenderFragment)(c => c.AddContent(0, "Single")));
                b.CloseComponent();
                b.OpenComponent<MudRadio<CoreCrossFilteringBehavior>>(5);
                b.AddComponentParameter(6, "Value", CoreCrossFilteringBehavior.BothDirections);
                b.AddComponentParameter(7, "Color", Color.Primary);
                b.AddComponentParameter(8, "Dense", true);
                b.AddComponentParameter(9, "ChildContent", (RenderFragment)(c => c.AddContent(0, "Both")));
                b.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(104, "div");
            builder.AddAttribute(105, "class", "rm-options-row");
            builder.OpenComponent<MudSwitch<bool>>(106);
            builder.AddComponentParameter(107, "Label", "Active");
            builder.AddComponentParameter(108, "Color", Color.Primary);
            // When another active relationship joins the same tables, the switch is locked.
            // Together with ApplyOneActiveRule, this keeps the edited relationship inactive.
            builder.AddComponentParameter(109, "Disabled", OtherActiveRelationship != null);
            builder.AddComponentParameter(110, "Value", _editIsActive);
            builder.AddComponentParameter(111, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => _editIsActive = value));
            builder.CloseComponent();
            builder.OpenComponent<MudSelect<SecurityFilteringBehavior>>(112);
            builder.AddComponentParameter(113, "Label", "Security Filtering");
            builder.AddComponentParameter(114, "Variant", Variant.Outlined);
            builder.AddComponentParameter(115, "Margin", Margin.Dense);
            builder.AddComponentParameter(116, "Style", "min-width:160px");
            builder.AddComponentParameter(117, "Value", _editSecurityFiltering);
            // Security filtering is stored straight into the form state. Only OneDirection and
            // BothDirections can be chosen here.
            builder.AddComponentParameter(118, "ValueChanged", EventCallback.Factory.Create<SecurityFilteringBehavior>(this, value => _editSecurityFiltering = value));
            builder.AddComponentParameter(119, "ChildContent", (RenderFragment)(b =>
            {
                b.OpenComponent<MudSelectItem<SecurityFilteringBehavior>>(0);
                b.AddComponentParameter(1, "Value", SecurityFilteringBehavior.OneDirection);
                b.AddComponentParameter(2, "ChildContent", (RenderFragment)(c => c.AddContent(0, "One Direction")));
                b.CloseComponent();
                b.OpenComponent<MudSelectItem<SecurityFilteringBehavior>>(3);
                b.AddComponentParameter(4, "Value", SecurityFilteringBehavior.BothDirections);
                b.AddComponentParameter(5, "ChildContent", (RenderFragment)(c => c.AddContent(0, "Both Directions")));
                b.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();

            // Read once into a local so the condition and the captured lambda use the same result.
            // The property recomputes the lookup on every access.
            var otherActive = OtherActiveRelationship;
            if (otherActive != null)
            {
                builder.OpenComponent<MudText>(120);
                builder.AddComponentParameter(121, "Typo", Typo.caption);
                builder.AddComponentParameter(122, "Color", Color.Warning);
                builder.AddComponentParameter(123, "ChildContent", (RenderFragment)(b =>
                {
                    // The name of the competing relationship is added as text content, not markup,
                    // so it is encoded when rendered.
                    b.AddContent(0, "An active relationship between these tables already exists (");
                    b.AddContent(1, otherActive.Name);
                    b.AddContent(2, ") — only one can be active, so this one stays inactive.");
                }));
                builder.CloseComponent();
            }

            builder.CloseElement();

            // Actions
            builder.OpenElement(124, "div");
            builder.AddAttribute(125, "class", "rm-editor-actions");
            builder.OpenComponent<MudButton>(126);
            builder.AddComponentParameter(127, "Variant", Variant.Text);
            builder.AddComponentParameter(128, "Size", Size.Small);
            builder.AddComponentParameter(129, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelEdit));
            builder.AddComponentParameter(130, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Cancel")));
            builder.CloseComponent();
            builder.OpenComponent<MudButton>(131);
            builder.AddComponentParameter(132, "Variant", Variant.Filled);
            builder.AddComponentParameter(133, "Color", Color.Primary);
            builder.AddComponentParameter(134, "Size", Size.Small);
            builder.AddComponentParameter(135, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveRelationship));
            // CanSave is re-evaluated on each render. This happens after every handler, so the
            // button tracks the current form and validation state.
            builder.AddComponentParameter(136, "Disabled", !CanSave());
            builder.AddComponentParameter(137, "ChildContent", (RenderFragment)(b => b.AddContent(0, _isNewRelationship ? "Create" : "Save")));
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();

        // The inline stylesheet is added after the root div is closed, so it renders as a sibling
        // of the component's root element.
        builder.AddMarkupContent(138, """
<style>
    .relationship-manager {
        display: flex;
        flex-direction: column;
        height: 100%;
        overflow: hidden;
    }

    .rm-grid-section {
        display: flex;
        flex-direction: column;
        flex: 1;
        min-height: 0;
        overflow: hidden;
    }

    .rm-toolbar {
        display: flex;
        align-items: center;
        padding: 6px 12px;
        border-bottom: 1px solid var(--mud-palette-lines-default);
        flex-shrink: 0;
    }

    .rm-title {
        font-weight: 600;
        color: var(--mud-palette-text-secondary);
        text-transform: uppercase;
        letter-spacing: 0.05em;
        font-size: 0.7rem;
    }

    .rm-data-grid {
        flex: 1;
        overflow: auto;
    }

    /* Tight column cells */
    .rm-data-grid ::deep .mud-table-cell {
        padding: 2px 8px !important;
        font-size: 0.8125rem;
    }
    .rm-data-grid ::deep .mud-table-head .mud-table-cell {
        padding: 4px 8px !important;
        font-size: 0.75rem;
        font-weight: 600;
        text-transform: uppercase;
        letter-spacing: 0.04em;
        color: var(--mud-palette-text-secondary);
    }

    /* From/To column display */
    .rel-table {
        font-weight: 600;
    }
    .rel-separator {
        color: var(--mud-palette-text-disabled);
        margin: 0 1px;
    }
    .rel-column {
        color: var(--mud-palette-text-secondary);
    }
    .rel-arrow {
        font-size: 0.75rem;
        font-family: monospace;
        color: var(--mud-palette-text-secondary);
        white-space: nowrap;
    }

    .rm-row-actions {
        display: flex;
        gap: 0;
    }
    .rm-row-actions ::deep .mud-icon-button {
        padding: 2px;
    }

    /* ── Editor section ─────────────────────────────────────────── */
    .rm-editor-section {
        flex-shrink: 0;
        border-top: 2px solid var(--mud-palette-primary);
        padding: 10px 12px 12px;
        max-height: 55%;
        overflow-y: auto;
        background-color: var(--mud-palette-surface);
    }

    .rm-editor-header {
        display: flex;
        align-items: center;
        justify-content: space-between;
        margin-bottom: 8px;
    }

    .rm-form-grid {
        display: grid;
        grid-template-columns: 1fr 1fr;
        gap: 8px;
        margin-bottom: 8px;
    }

    .rm-form-options {
        display: flex;
        flex-wrap: wrap;
        gap: 12px;
        margin-bottom: 10px;
    }

    .rm-option-label {
        color: var(--mud-palette-text-secondary);
        display: block;
        margin-bottom: 2px;
    }

    .rm-radio-row {
        display: flex;
        flex-direction: row;
        flex-wrap: wrap;
        gap: 4px;
    }

    .rm-options-row {
        display: flex;
        align-items: center;
        gap: 12px;
    }

    .rm-editor-actions {
        display: flex;
        justify-content: flex-end;
        gap: 6px;
    }
</style>
""");
    }

    #endregion

    #region Lifecycle

    /// <summary>
    /// Loads the list once when the component starts. After that, only this component's own save
    /// and delete reload it.
    /// </summary>
    protected override void OnInitialized()
    {
        LoadRelationships();
    }

    public void Dispose()
    {
    }

    #endregion

    /// <summary>
    /// Raised after a successful delete or save so the parent can react to model changes. It is not
    /// raised when an operation fails or when no model is loaded.
    /// </summary>
    [Parameter] public EventCallback OnChanged { get; set; }

    /// <summary>
    /// Rebuilds the grid rows from the live model. When no model is loaded, the list is left empty
    /// rather than keeping stale rows. Relationships that are not SingleColumnRelationship are
    /// skipped by OfType.
    /// </summary>
    private void LoadRelationships()
    {
        _relationships.Clear();

        var tabularModel = SessionService.ActiveModel?.TomModel?.Model;
        if (tabularModel == null) return;

        foreach (var rel in tabularModel.Relationships.OfType<SingleColumnRelationship>())
        {
            _relationships.Add(new RelationshipViewModel
            {
                Name = rel.Name,
                FromTable = rel.FromTable?.Name ?? "",
                FromColumn = rel.FromColumn?.Name ?? "",
                ToTable = rel.ToTable?.Name ?? "",
                ToColumn = rel.ToColumn?.Name ?? "",
                Cardinality = GetCardinalityDisplay(rel.FromCardinality, rel.ToCardinality),
                CrossFilter = rel.CrossFilteringBehavior == CoreCrossFilteringBehavior.BothDirections ? "Both" : "Single",
                IsActive = rel.IsActive,
                SecurityFiltering = rel.SecurityFilteringBehavior,
                FromCardinality = rel.FromCardinality,
                ToCardinality = rel.ToCardinality,
                CrossFilteringBehavior = rel.CrossFilteringBehavior
            });
        }
    }

    /// <summary>
    /// Maps the two end cardinalities to a long label. For example, (Many, One) gives
    /// "Many-to-One"; any pair outside the four Many/One combinations gives "Unknown".
    /// </summary>
    private static string GetCardinalityDisplay(CoreRelationshipEndCardinality from, CoreRelationshipEndCardinality to)
    {
        return (from, to) switch
        {
            (CoreRelationshipEndCardinality.Many, CoreRelationshipEndCardinality.One) => "Many-to-One",
            (CoreRelationshipEndCardinality.One, CoreRelationshipEndCardinality.Many) => "One-to-Many",
            (CoreRelationshipEndCardinality.One, CoreRelationshipEndCardinality.One) => "One-to-One",
            (CoreRelationshipEndCardinality.Many, CoreRelationshipEndCardinality.Many) => "Many-to-Many",
            _ => "Unknown"
        };
    }

    /// <summary>
    /// Same mapping as GetCardinalityDisplay, but producing glyphs for the narrow arrow column. For
    /// example, (One, Many) gives "1 → *".
    /// </summary>
    private static string GetCardinalityArrow(RelationshipViewModel rel)
    {
        return (rel.FromCardinality, rel.ToCardinality) switch
        {
            (CoreRelationshipEndCardinality.Many, CoreRelationshipEndCardinality.One) => "* → 1",
            (CoreRelationshipEndCardinality.One, CoreRelationshipEndCardinality.Many) => "1 → *",
            (CoreRelationshipEndCardinality.One, CoreRelationshipEndCardinality.One) => "1 → 1",
            (CoreRelationshipEndCardinality.Many, CoreRelationshipEndCardinality.Many) => "* → *",
            _ => "—"
        };
    }

    /// <summary>
    /// Falls back to an empty sequence when no model is loaded, so the pickers render with no items
    /// instead of throwing.
    /// </summary>
    private IEnumerable<Table> GetTables() =>
        SessionService.ActiveModel?.TomModel?.Model?.Tables ?? Enumerable.Empty<Table>();

    /// <summary>
    /// Returns the selectable columns of a table. An empty name gives an empty list, and so does a
    /// name the lookup cannot find. RowNumber columns are filtered out because they are internal
    /// and not offered as join keys.
    /// </summary>
    private IEnumerable<Column> GetColumnsForTable(string tableName)
    {
        if (string.IsNullOrEmpty(tableName)) return [];
        var table = SessionService.ActiveModel?.TomModel?.Model?.Tables.Find(tableName);
        return table?.Columns.Where(c => c.Type != ColumnType.RowNumber) ?? [];
    }

    /// <summary>
    /// Loads the form before clearing _isNewRelationship and setting the name. The form then edits
    /// this relationship, and OtherActiveRelationship excludes it from the competing-active search.
    /// </summary>
    private void OnRelationshipSelected(RelationshipViewModel? rel)
    {
        _selectedRelationship = rel;
        if (rel != null)
        {
            LoadRelationshipIntoForm(rel);
            _isNewRelationship = false;
            _editingRelationshipName = rel.Name;
            _isEditing = true;
        }
    }

    private void LoadRelationshipIntoForm(RelationshipViewModel rel)
    {
        _editFromTable = rel.FromTable;
        _editFromColumn = rel.FromColumn;
        _editToTable = rel.ToTable;
        _editToColumn = rel.ToColumn;
        // Converts the enum pair into the radio key. For example, (One, One) gives "OneToOne".
        // Unmatched pairs default to "ManyToOne", which SaveRelationship writes back as Many/One.
        _editCardinality = (rel.FromCardinality, rel.ToCardinality) switch
        {
            (CoreRelationshipEndCardinality.Many, CoreRelationshipEndCardinality.One) => "ManyToOne",
            (CoreRelationshipEndCardinality.One, CoreRelationshipEndCardinality.Many) => "OneToMany",
            (CoreRelationshipEndCardinality.One, CoreRelationshipEndCardinality.One) => "OneToOne",
            (CoreRelationshipEndCardinality.Many, CoreRelationshipEndCardinality.Many) => "ManyToMany",
            _ => "ManyToOne"
        };
        _editCrossFilter = rel.CrossFilteringBehavior;
        _editIsActive = rel.IsActive;
        _editSecurityFiltering = rel.SecurityFiltering;
        // Clears messages left over from a previous edit. This method does not run ValidateForm
        // itself; callers that need it do so afterwards.
        _validationErrors.Clear();
        _suggestionMessage = null;
    }

    /// <summary>
    /// Resets every form field to the same defaults as the field initializers. With no name being
    /// edited, saving takes the AddRelationship path.
    /// </summary>
    private void StartNewRelationship()
    {
        _selectedRelationship = null;
        _isNewRelationship = true;
        _editingRelationshipName = null;
        _editFromTable = "";
        _editFromColumn = "";
        _editToTable = "";
        _editToColumn = "";
        _editCardinality = "ManyToOne";
        _editCrossFilter = CoreCrossFilteringBehavior.OneDirection;
        _editIsActive = true;
        _editSecurityFiltering = SecurityFilteringBehavior.OneDirection;
        _validationErrors.Clear();
        _suggestionMessage = null;
        _isEditing = true;
    }

    /// <summary>
    /// Copies an existing row into the form as a new relationship. Since all four names still match
    /// the source row, ValidateForm reports "Error: This relationship already exists.", and Save
    /// stays disabled until a table or column is changed.
    /// </summary>
    private void DuplicateRelationship(RelationshipViewModel rel)
    {
        LoadRelationshipIntoForm(rel);
        _isNewRelationship = true;
        _editingRelationshipName = null;
        // With no name excluded, the source relationship itself counts as a competitor if it is
        // active. In that case the copy is switched to inactive.
        ApplyOneActiveRule();
        ValidateForm();
        _isEditing = true;
    }

    /// <summary>
    /// Deletes by model name through IModelService. On success it marks the model dirty, reloads
    /// the rows, closes the editor if it was showing the deleted relationship, then notifies the
    /// parent. On failure it shows an error, and the list and editor are left untouched.
    /// </summary>
    private async Task DeleteRelationship(RelationshipViewModel rel)
    {
        var tabularModel = SessionService.ActiveModel?.TomModel;
        if (tabularModel == null) return;

        try
        {
            ModelService.DeleteRelationship(tabularModel, rel.Name);

            // ActiveModel was non-null a few lines earlier, when TomModel was read. The
            // null-forgiving operator relies on that.
            SessionService.MarkDirty(SessionService.ActiveModel!.Id, true);
            LoadRelationships();

            // Compares by name because LoadRelationships has just replaced every view model. The
            // old selected instance is no longer in the list.
            if (_selectedRelationship?.Name == rel.Name)
            {
                _selectedRelationship = null;
                _isEditing = false;
            }

            Notifications.Add("Relationship deleted", MudBlazor.Severity.Success);
            await OnChanged.InvokeAsync();
        }
        catch (Exception ex)
        {
            Notifications.Add($"Failed to delete: {ex.Message}", MudBlazor.Severity.Error);
        }
    }

    /// <summary>
    /// Asks RelationshipRules for a relationship between the currently chosen From and To tables,
    /// excluding the one being edited by name. The result is recomputed on every access and drives
    /// the locked Active switch, the warning text and ApplyOneActiveRule.
    /// </summary>
    private SingleColumnRelationship? OtherActiveRelationship =>
        RelationshipRules.FindOtherActiveRelationship(
            SessionService.ActiveModel?.TomModel?.Model, _editFromTable, _editToTable, _editingRelationshipName);

    /// <summary>
    /// Only ever turns Active off. Changing back to a table pair with no competitor leaves the
    /// switch off until the user turns it on again.
    /// </summary>
    private void ApplyOneActiveRule()
    {
        if (OtherActiveRelationship != null)
            _editIsActive = false;
    }

    /// <summary>
    /// The steps run in order: store the table, clear the now-invalid column, re-check the active
    /// rule for the new pair, refresh the suggestion, and re-validate, so the rendered state
    /// matches the new table.
    /// </summary>
    private void OnFromTableChanged(string value)
    {
        _editFromTable = value;
        _editFromColumn = "";
        ApplyOneActiveRule();
        CheckForSuggestions();
        ValidateForm();
    }

    /// <summary>
    /// A column change does not alter the table pair, so the one-active rule is not re-checked.
    /// </summary>
    private void OnFromColumnChanged(string value)
    {
        _editFromColumn = value;
        CheckForSuggestions();
        ValidateForm();
    }

    private void OnToTableChanged(string value)
    {
        _editToTable = value;
        _editToColumn = "";
        ApplyOneActiveRule();
        CheckForSuggestions();
        ValidateForm();
    }

    private void OnToColumnChanged(string value)
    {
        _editToColumn = value;
        CheckForSuggestions();
        ValidateForm();
    }

    /// <summary>
    /// Any previous suggestion is cleared first, so a suggestion disappears once it no longer
    /// applies. Only the From column's name is inspected; the To column just has to be chosen.
    /// </summary>
    private void CheckForSuggestions()
    {
        _suggestionMessage = null;
        _suggestedCardinality = null;

        if (!string.IsNullOrEmpty(_editFromColumn) && !string.IsNullOrEmpty(_editToColumn))
        {
            // Check if columns look like foreign key pattern (ends with ID or Key)
            var fromLower = _editFromColumn.ToLowerInvariant();
            // The test is a case-insensitive suffix match. For example, "CustomerID" lowercases to
            // "customerid", which ends in "id", and "ProductKey" ends in "key"; both produce the
            // Many-to-One suggestion.
            if (fromLower.EndsWith("id") || fromLower.EndsWith("key"))
            {
                _suggestionMessage = "Suggested: Many-to-One (foreign key pattern detected)";
                _suggestedCardinality = "ManyToOne";
            }
        }
    }

    /// <summary>
    /// Copies the suggested key into the cardinality radio, then hides the alert. If no suggestion
    /// is pending, it only hides the alert.
    /// </summary>
    private void ApplySuggestion()
    {
        if (_suggestedCardinality != null)
            _editCardinality = _suggestedCardinality;
        DismissSuggestion();
    }

    private void DismissSuggestion()
    {
        _suggestionMessage = null;
        _suggestedCardinality = null;
    }

    /// <summary>
    /// Rebuilds the message list from scratch on each call. Self-join and type mismatch produce
    /// only warnings. The duplicate check produces the single blocking error.
    /// </summary>
    private void ValidateForm()
    {
        _validationErrors.Clear();

        // Check for self-join
        if (_editFromTable == _editToTable && !string.IsNullOrEmpty(_editFromTable))
        {
            _validationErrors.Add("Warning: Self-join detected.");
        }

        // Check for type mismatch
        var fromCol = GetColumnsForTable(_editFromTable)
            .FirstOrDefault(c => c.Name == _editFromColumn);
        var toCol = GetColumnsForTable(_editToTable)
            .FirstOrDefault(c => c.Name == _editToColumn);

        // Compares the DataType of the two picked columns. For example, an Int64 key against a
        // String key adds "Warning: Data type mismatch (Int64 vs String)." The check is skipped
        // until both columns resolve.
        if (fromCol != null && toCol != null && fromCol.DataType != toCol.DataType)
        {
            _validationErrors.Add($"Warning: Data type mismatch ({fromCol.DataType} vs {toCol.DataType}).");
        }

        // Check for duplicate relationship
        if (_isNewRelationship)
        {
            // Copied into locals so the Any predicate captures fixed values rather than reading
            // the fields.
            var fromTableName = _editFromTable;
            var fromColName = _editFromColumn;
            var toTableName = _editToTable;
            var toColName = _editToColumn;

            // The match requires all four names to be exactly equal, case-sensitive. A
            // relationship on the same columns in the opposite direction is not counted as a
            // duplicate.
            var existing = _relationships.Any(r =>
                r.FromTable == fromTableName && r.FromColumn == fromColName &&
                r.ToTable == toTableName && r.ToColumn == toColName);

            if (existing)
                _validationErrors.Add("Error: This relationship already exists.");
        }
    }

    /// <summary>
    /// All four pickers must be filled, and no message may start with "Error:". Warnings alone do
    /// not block saving.
    /// </summary>
    private bool CanSave()
    {
        return !string.IsNullOrEmpty(_editFromTable) &&
               !string.IsNullOrEmpty(_editFromColumn) &&
               !string.IsNullOrEmpty(_editToTable) &&
               !string.IsNullOrEmpty(_editToColumn) &&
               !_validationErrors.Any(e => e.StartsWith("Error:"));
    }

    /// <summary>
    /// Hides the editor without clearing the form fields or messages. The next row selection, New
    /// or Duplicate overwrites them.
    /// </summary>
    private void CancelEdit()
    {
        _isEditing = false;
        _selectedRelationship = null;
    }

    /// <summary>
    /// Converts the form into a RelationshipDefinition and sends it to AddRelationship or
    /// UpdateRelationship, depending on the mode. After success it marks the model dirty, reloads
    /// the grid, closes the editor and notifies the parent.
    /// </summary>
    private async Task SaveRelationship()
    {
        var tabularModel = SessionService.ActiveModel?.TomModel;
        if (tabularModel == null) return;

        // Reverses the radio keys back into end cardinalities. For example, "OneToMany" becomes
        // (One, Many), and an unrecognised key falls back to (Many, One).
        var (fromCard, toCard) = _editCardinality switch
        {
            "ManyToOne" => (CoreRelationshipEndCardinality.Many, CoreRelationshipEndCardinality.One),
            "OneToMany" => (CoreRelationshipEndCardinality.One, CoreRelationshipEndCardinality.Many),
            "OneToOne" => (CoreRelationshipEndCardinality.One, CoreRelationshipEndCardinality.One),
            "ManyToMany" => (CoreRelationshipEndCardinality.Many, CoreRelationshipEndCardinality.Many),
            _ => (CoreRelationshipEndCardinality.Many, CoreRelationshipEndCardinality.One)
        };

        // Arguments are positional, so their order must stay in line with RelationshipDefinition's
        // constructor.
        var definition = new RelationshipDefinition(
            _editFromTable,
            _editFromColumn,
            _editToTable,
            _editToColumn,
            fromCard,
            toCard,
            _editCrossFilter,
            _editIsActive,
            _editSecurityFiltering
        );

        try
        {
            if (_isNewRelationship)
            {
                ModelService.AddRelationship(tabularModel, definition);
                FeatureTracker.TrackFeature("relationship-create");
                Notifications.Add("Relationship created", MudBlazor.Severity.Success);
            }
            else if (_editingRelationshipName != null)
            {
                // Updates the relationship under its original name. This lets an edit change
                // tables or columns while still addressing the same model object.
                ModelService.UpdateRelationship(tabularModel, _editingRelationshipName, definition);
                Notifications.Add("Relationship updated", MudBlazor.Severity.Success);
            }

            // Runs after either branch succeeds. Marking dirty before reloading means the grid is
            // refreshed from the changed model.
            SessionService.MarkDirty(SessionService.ActiveModel!.Id, true);
            LoadRelationships();
            _isEditing = false;
            _selectedRelationship = null;
            await OnChanged.InvokeAsync();
        }
        catch (Exception ex)
        {
            // On failure the editor stays open with the user's values intact, so the save can be
            // retried or adjusted.
            Notifications.Add($"Failed to save: {ex.Message}", MudBlazor.Severity.Error);
        }
    }
}
