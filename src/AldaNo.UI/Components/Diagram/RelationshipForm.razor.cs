/*
 * Creates, edits or deletes a single-column relationship in the session's active tabular model,
 * using a form built by hand with RenderTreeBuilder and MudBlazor controls. On initialisation it
 * caches table and column names from the model and copies the prefill parameters into local
 * fields. When editing, it copies the existing relationship's ends and settings into those fields
 * instead, and the form changes only these locals. Save checks the locals, builds a
 * RelationshipDefinition and passes it to the model service to add or update. It then marks the
 * session dirty and raises OnSaved with the saved name. Delete asks for confirmation, removes the
 * relationship from the model's collection itself and raises OnDeleted, while the active switch is
 * forced off whenever another active relationship joins the same two tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BelveFen.TelemetryForge.Desktop;
using Microsoft.AnalysisServices.Tabular;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Interfaces;
using AldaNo.UI.Services;

namespace AldaNo.UI.Components.Diagram
{
    /// <summary>
    /// Nothing reaches the model until Save or DeleteRelationship runs. Every read of the model
    /// goes through SessionService.ActiveModel?.TomModel, so a null at any step means no model is
    /// open.
    /// </summary>
    public class RelationshipForm : ComponentBase
    {
    [Inject]
    private IFeatureTracker FeatureTracker { get; set; }

    [Inject]
    private DebugLogService DebugLogService { get; set; }

    [Inject]
    private NotificationService Notifications { get; set; }

    [Inject]
    private MudBlazor.IDialogService DialogService { get; set; }

    /// <summary>
    /// Supplies the active model that every method reads, and takes the dirty flag after a change.
    /// </summary>
    [Inject]
    private ModelSessionService SessionService { get; set; }

    [Inject]
    private IModelService ModelService { get; set; }

    /// <summary>
    /// True only while Save is running. It disables the Save button and puts a spinner inside it.
    /// </summary>
    private bool _isSaving;
    /// <summary>
    /// An alert renders whenever this is non-empty. Save's checks and its exception handler set it;
    /// the start of a save and FlipFromTo clear it.
    /// </summary>
    private string _errorMessage;
    /// <summary>
    /// These four locals are what the selects bind to and what Save reads. They are filled once in
    /// OnInitialized, so later changes to the matching parameters are not picked up.
    /// </summary>
    private string _localFromTable;
    private string _localFromColumn;
    private string _localToTable;
    private string _localToColumn;

/// <summary>
/// Fills the two caches that the table and column selects draw from, and runs once from
/// OnInitialized.
/// </summary>
private void LoadModelData()
    {
        // Clearing first matters for the early return below: with no model open, both caches stay
        // empty and the selects offer nothing.
        _availableTables.Clear();
        _tableColumns.Clear();

        var model = SessionService.ActiveModel?.TomModel;
        if (model == null) return;

        _availableTables = model.Model.Tables
            .Select(t => t.Name)
            .OrderBy(n => n)
            .ToList();

        // Each table's columns are cached under its name, with row-number columns left out so they
        // cannot be chosen as an end. Assigning by indexer overwrites a repeated name rather than
        // throwing.
        foreach (var table in model.Model.Tables)
        {
            _tableColumns[table.Name] = table.Columns
                .Where(c => c.Type != ColumnType.RowNumber)
                .Select(c => c.Name)
                .OrderBy(n => n)
                .ToList();
        }
    }

    /// <summary>
    /// These strings are the radio values that GetFromCardinality, GetToCardinality and Save
    /// compare against. The defaults are Many to One, single-direction filtering and active.
    /// </summary>
    private string _cardinality = "ManyToOne";
    private string _crossFilter = "Single";
    private bool _isActive = true;

    /// <summary>
    /// The initialisers run at construction, before OnInitialized, so LoadModelData never clears a
    /// null collection.
    /// </summary>
    private List<string> _availableTables = new();
    /// <summary>
    /// The keys are table names under the default case-sensitive comparer, so GetColumns finds a
    /// table only by its exact name.
    /// </summary>
    private Dictionary<string, List<string>> _tableColumns = new();

/// <summary>The name of the relationship being edited; required when <see cref="IsNewRelationship"/> is false.</summary>
    [Parameter]
    public string RelationshipName { get; set; }

    /// <summary>True to create a <i>new</i> relationship; false to edit one.</summary>
    [Parameter]
    public bool IsNewRelationship { get; set; }

    /// <summary>The proposed From table - the Many side. Prefills the selection.</summary>
    [Parameter]
    public string FromTable { get; set; }

    /// <summary>The proposed From column. Prefills the selection.</summary>
    [Parameter]
    public string FromColumn { get; set; }

    /// <summary>The proposed To table - the One side.</summary>
    [Parameter]
    public string ToTable { get; set; }

    /// <summary>The proposed To column.</summary>
    [Parameter]
    public string ToColumn { get; set; }

    /// <summary>Fires with the relationship name once it has been created or saved.</summary>
    [Parameter]
    public EventCallback<string> OnSaved { get; set; }

    /// <summary>Fires once the relationship has been deleted.</summary>
    [Parameter]
    public EventCallback OnDeleted { get; set; }

    /// <summary>Fires when editing is cancelled.</summary>
    [Parameter]
    public EventCallback OnCancelled { get; set; }

    /// <summary>
    /// Order matters here: the caches load first, then the prefill parameters are copied, then an
    /// existing relationship overrides them, and the one-active rule runs last so that it can
    /// override a loaded IsActive of true.
    /// </summary>
    protected override void OnInitialized()
    {
        LoadModelData();

        _localFromTable = FromTable;
        _localFromColumn = FromColumn;
        _localToTable = ToTable;
        _localToColumn = ToColumn;

        // Load the existing relationship's properties when editing one.
        if (!IsNewRelationship
            && SessionService.ActiveModel?.TomModel?.Model.Relationships.Find(RelationshipName)
                is SingleColumnRelationship rel)
        {
            // In edit mode the relationship's own ends replace whatever the prefill parameters
            // supplied.
            _localFromTable = rel.FromTable?.Name;
            _localFromColumn = rel.FromColumn?.Name;
            _localToTable = rel.ToTable?.Name;
            _localToColumn = rel.ToColumn?.Name;
            // Maps the pair of end cardinalities onto a radio value. One and One gives OneToOne,
            // Many and Many gives ManyToMany, and every other pair, such as From Many with To One,
            // gives ManyToOne.
            _cardinality = rel.FromCardinality == RelationshipEndCardinality.One
                           && rel.ToCardinality == RelationshipEndCardinality.One
                               ? "OneToOne"
                               : rel.FromCardinality == RelationshipEndCardinality.Many
                                 && rel.ToCardinality == RelationshipEndCardinality.Many
                                     ? "ManyToMany"
                                     : "ManyToOne";
            // Any behaviour other than BothDirections is shown as Single.
            _crossFilter = rel.CrossFilteringBehavior == CrossFilteringBehavior.BothDirections
                ? "Both"
                : "Single";
            _isActive = rel.IsActive;
        }

        // Only one relationship between the same two tables can be active: when another one already is,
        // this one starts switched off.
        if (OtherActiveRelationship != null) _isActive = false;
    }

    /// <summary>
    /// The active relationship between these two tables other than the one being edited, or null. Recomputed
    /// each render, so switching the tables updates the switch and its explanation immediately.
    /// </summary>
    private SingleColumnRelationship OtherActiveRelationship
        => AldaNo.Core.Helpers.RelationshipRules.FindOtherActiveRelationship(
            SessionService.ActiveModel?.TomModel?.Model,
            _localFromTable,
            _localToTable,
            IsNewRelationship ? null : RelationshipName);

    /// <summary>
    /// True when both ends name the same table - the one combination Analysis Services will not accept,
    /// so it is caught here.
    /// </summary>
    private bool JoinsATableToItself
        => !string.IsNullOrEmpty(_localFromTable)
           && string.Equals(_localFromTable, _localToTable, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Tables selectable at one end: never the table already chosen at the other end.
    /// </summary>
    private IEnumerable<string> TablesFor(string thisEnd, string otherEnd)
        => AldaNo.Core.Helpers.RelationshipRules.SelectableTables(_availableTables, thisEnd, otherEnd);

    /// <summary>
    /// Returns an empty list for a null, empty or unknown table name, so a column select never
    /// receives null. For a known table it returns the cached list itself, which callers must not
    /// change.
    /// </summary>
    private List<string> GetColumns(string tableName)
    {
        if (string.IsNullOrEmpty(tableName)) return new List<string>();
        return _tableColumns.TryGetValue(tableName, out var cols) ? cols : new List<string>();
    }

    /// <summary>
    /// The previous column belongs to the old table, so it is cleared. Otherwise Save could pair a
    /// column name with a table that may not hold it. The check below can only switch the flag off;
    /// it never turns it back on.
    /// </summary>
    private void OnFromTableChanged(string value)
    {
        _localFromTable = value;
        _localFromColumn = null;
        // Recheck the one-active-path rule against the new pair (see OtherActiveRelationship above).
        if (OtherActiveRelationship != null) _isActive = false;
    }

    /// <summary>
    /// This mirrors OnFromTableChanged for the To end: it clears the column and rechecks the
    /// one-active rule.
    /// </summary>
    private void OnToTableChanged(string value)
    {
        _localToTable = value;
        _localToColumn = null;
        if (OtherActiveRelationship != null) _isActive = false;
    }

    /// <summary>
    /// Swaps the From and To ends - tables and columns - to reverse the relationship direction.
    /// </summary>
    private void FlipFromTo()
    {
        (_localFromTable, _localToTable) = (_localToTable, _localFromTable);
        (_localFromColumn, _localToColumn) = (_localToColumn, _localFromColumn);
        // Clears any message that described the ends as they were before the swap. The active rule
        // is not rechecked here, but the switch's Disabled state and the warning are recomputed on
        // the next render.
        _errorMessage = null;
    }

    /// <summary>
    /// Only raises the callback. The local edits are dropped and the model is left unchanged.
    /// </summary>
    private Task Cancel() => OnCancelled.InvokeAsync();

    /// <summary>
    /// Checks run in order and the first failure wins: no model, an incomplete From end, an
    /// incomplete To end, one table at both ends, then One to Many. Each failure sets _errorMessage
    /// and returns before _isSaving is touched.
    /// </summary>
    private async Task Save()
    {
        var model = SessionService.ActiveModel?.TomModel;
        if (model == null)
        {
            _errorMessage = "No model is open";
            return;
        }

        if (string.IsNullOrEmpty(_localFromTable) || string.IsNullOrEmpty(_localFromColumn))
        {
            _errorMessage = "Please select a From table and column.";
            return;
        }

        if (string.IsNullOrEmpty(_localToTable) || string.IsNullOrEmpty(_localToColumn))
        {
            _errorMessage = "Please select a To table and column.";
            return;
        }

        if (JoinsATableToItself)
        {
            _errorMessage = "Pick two different tables: a relationship cannot join a table to itself.";
            return;
        }

        // The radios offer only ManyToOne, OneToOne and ManyToMany, but a OneToMany value would
        // map to a From end of One and a To end of Many, so it is turned away here.
        if (_cardinality == "OneToMany")
        {
            _errorMessage = "One-to-Many (1:*) is not valid. The From side must be Many. Use Many-to-One or flip the From/To.";
            return;
        }

        // Sets the saving state and clears the old error before the model is touched, then asks
        // for a render so the button shows the busy state.
        _isSaving = true;
        _errorMessage = null;
        StateHasChanged();

        try
        {
            // The form has no control for security filtering. A new relationship gets
            // OneDirection, and an edit keeps the existing relationship's value, falling back to
            // OneDirection when the name does not resolve to a single-column relationship.
            var securityFilteringBehavior = IsNewRelationship
                ? SecurityFilteringBehavior.OneDirection
                : model.Model.Relationships.Find(RelationshipName) is SingleColumnRelationship r
                    ? r.SecurityFilteringBehavior
                    : SecurityFilteringBehavior.OneDirection;
            // For example, ManyToOne with Both gives a From end of Many, a To end of One and
            // BothDirections filtering, with the active flag taken straight from the switch.
            var def = new RelationshipDefinition(
                _localFromTable,
                _localFromColumn,
                _localToTable,
                _localToColumn,
                GetFromCardinality(),
                GetToCardinality(),
                _crossFilter == "Both" ? CrossFilteringBehavior.BothDirections : CrossFilteringBehavior.OneDirection,
                _isActive,
                securityFilteringBehavior
            );

            if (IsNewRelationship)
            {
                ModelService.AddRelationship(model, def);
                // Feature usage is recorded only for creation, not for updates.
                FeatureTracker.TrackFeature("relationship-create");
            }
            else
            {
                // The relationship is looked up by the name it had when the form opened, so an
                // update can change both of its ends.
                ModelService.UpdateRelationship(model, RelationshipName, def);
            }

            // ActiveModel cannot be null here, because the model read from it at the top of Save
            // was not null.
            SessionService.MarkDirty(SessionService.ActiveModel.Id);
            Notifications.Add(IsNewRelationship ? "Relationship created" : "Relationship updated", MudBlazor.Severity.Success);

            // The model service assigns the relationship name, so the saved relationship is looked up
            // by its ends to pass its name on.
            var saved = model.Model.Relationships.OfType<SingleColumnRelationship>()
                .FirstOrDefault(r =>
                    r.FromTable?.Name == def.FromTableName && r.FromColumn?.Name == def.FromColumnName &&
                    r.ToTable?.Name == def.ToTableName && r.ToColumn?.Name == def.ToColumnName);
            // The name passed on is that of the first relationship whose four end names match the
            // definition. When none match, OnSaved receives null.
            await OnSaved.InvokeAsync(saved?.Name);
        }
        catch (Exception ex)
        {
            // The log keeps the full exception text, while the form shows only the message in its
            // alert.
            DebugLogService.LogError("RelationshipForm", $"Save failed: {ex.Message}", ex.ToString());
            _errorMessage = ex.Message;
        }
        finally
        {
            // Runs on success and failure alike, so the Save button is always re-enabled and the
            // page re-rendered.
            _isSaving = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Only the edit form shows the Delete button that calls this.
    /// </summary>
    private async Task DeleteRelationship()
    {
        var confirm = await DialogService.ShowMessageBoxAsync(
            "Delete Relationship",
            "Are you sure you want to delete this relationship?",
            yesText: "Delete", cancelText: "Cancel");

        // The message box returns a nullable bool. Only an explicit Delete proceeds; Cancel gives
        // false and a dismissed box gives null.
        if (confirm != true) return;

        var model = SessionService.ActiveModel?.TomModel;
        // With no model open, this returns silently without any notification.
        if (model == null) return;

        try
        {
            // Removes the relationship from the model's collection directly rather than through
            // the model service. If the name is not found, nothing happens and OnDeleted is not
            // raised.
            var relToRemove = model.Model.Relationships.Find(RelationshipName);
            if (relToRemove != null)
            {
                model.Model.Relationships.Remove(relToRemove);
                SessionService.MarkDirty(SessionService.ActiveModel.Id);
                Notifications.Add("Relationship deleted", MudBlazor.Severity.Success);
                await OnDeleted.InvokeAsync();
            }
        }
        catch (Exception ex)
        {
            DebugLogService.LogError("RelationshipForm", $"Failed to delete relationship: {ex.Message}", ex.ToString());
            // Delete failures go to a notification rather than _errorMessage, so the form's alert
            // stays unchanged.
            Notifications.Add($"Failed to delete relationship: {ex.Message}", MudBlazor.Severity.Error);
        }
    }

    /// <summary>
    /// OneToOne and OneToMany give One. ManyToOne, ManyToMany and any other value give Many.
    /// </summary>
    private RelationshipEndCardinality GetFromCardinality()
    {
        return _cardinality == "OneToOne" || _cardinality == "OneToMany"
            ? RelationshipEndCardinality.One
            : RelationshipEndCardinality.Many;
    }

    /// <summary>
    /// OneToOne and ManyToOne give One, and anything else gives Many. ManyToMany therefore gives
    /// Many at both ends.
    /// </summary>
    private RelationshipEndCardinality GetToCardinality()
    {
        return _cardinality == "OneToOne" || _cardinality == "ManyToOne"
            ? RelationshipEndCardinality.One
            : RelationshipEndCardinality.Many;
    }

    /// <summary>
    /// The sequence numbers are fixed for each call site so the renderer can match frames between
    /// renders. They must stay unique and unchanged per position, including inside conditional
    /// blocks. The outer div holds the content area with its four cards and an error alert,
    /// followed by a sticky actions bar and then the style block.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "relationship-form");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "re-content");

        // Columns
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "re-card");
        AddSectionTitle(builder, 6, "Columns");
        builder.AddMarkupContent(7, "<div class=\"re-end\">From</div>");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "re-pair");
        // The table options leave out whatever table is chosen at the To end, so one end cannot
        // offer the other end's table.
        builder.OpenComponent<MudBlazor.MudSelect<string>>(10);
        builder.AddComponentParameter(11, "Value", _localFromTable);
        builder.AddComponentParameter(12, "ValueChanged", EventCallback.Factory.Create<string>(this, OnFromTableChanged));
        builder.AddComponentParameter(13, "Label", "Table");
        builder.AddComponentParameter(14, "Variant", MudBlazor.Variant.Outlined);
        builder.AddComponentParameter(15, "Margin", MudBlazor.Margin.Dense);
        builder.AddComponentParameter(16, "Dense", true);
        builder.AddComponentParameter(17, "ChildContent", SelectItems(TablesFor(_localFromTable, _localToTable)));
        builder.CloseComponent();
        builder.OpenComponent<MudBlazor.MudSelect<string>>(18);
        builder.AddComponentParameter(19, "Label", "Column");
        builder.AddComponentParameter(20, "Variant", MudBlazor.Variant.Outlined);
        builder.AddComponentParameter(21, "Margin", MudBlazor.Margin.Dense);
        builder.AddComponentParameter(22, "Dense", true);
        // The column select stays disabled until a table is picked, because its options come from
        // that table.
        builder.AddComponentParameter(23, "Disabled", string.IsNullOrEmpty(_localFromTable));
        builder.AddComponentParameter(24, "Value", _localFromColumn);
        // Picking a column only stores it; nothing else is rechecked.
        builder.AddComponentParameter(25, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => _localFromColumn = value));
        builder.AddComponentParameter(26, "ChildContent", SelectItems(GetColumns(_localFromTable)));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "re-flip");
        builder.OpenComponent<MudBlazor.MudTooltip>(29);
        builder.AddComponentParameter(30, "Text", "Swap the From and To ends");
        // A nested fragment has its own sequence space, so numbering inside it starts again from
        // zero.
        builder.AddComponentParameter(31, "ChildContent", (RenderFragment)(tooltip =>
        {
            tooltip.OpenComponent<MudBlazor.MudButton>(0);
            tooltip.AddComponentParameter(1, "Variant", MudBlazor.Variant.Outlined);
            tooltip.AddComponentParameter(2, "Color", MudBlazor.Color.Primary);
            tooltip.AddComponentParameter(3, "Size", MudBlazor.Size.Small);
            tooltip.AddComponentParameter(4, "StartIcon", MudBlazor.Icons.Material.Filled.SwapVert);
            tooltip.AddComponentParameter(5, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, FlipFromTo));
            tooltip.AddComponentParameter(6, "ChildContent", (RenderFragment)(button => button.AddContent(0, "Flip From / To")));
            tooltip.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(32, "<div class=\"re-end\">To</div>");
        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "re-pair");
        builder.OpenComponent<MudBlazor.MudSelect<string>>(35);
        builder.AddComponentParameter(36, "Value", _localToTable);
        builder.AddComponentParameter(37, "ValueChanged", EventCallback.Factory.Create<string>(this, OnToTableChanged));
        builder.AddComponentParameter(38, "Label", "Table");
        builder.AddComponentParameter(39, "Variant", MudBlazor.Variant.Outlined);
        builder.AddComponentParameter(40, "Margin", MudBlazor.Margin.Dense);
        builder.AddComponentParameter(41, "Dense", true);
        builder.AddComponentParameter(42, "ChildContent", SelectItems(TablesFor(_localToTable, _localFromTable)));
        builder.CloseComponent();
        builder.OpenComponent<MudBlazor.MudSelect<string>>(43);
        builder.AddComponentParameter(44, "Label", "Column");
        builder.AddComponentParameter(45, "Variant", MudBlazor.Variant.Outlined);
        builder.AddComponentParameter(46, "Margin", MudBlazor.Margin.Dense);
        builder.AddComponentParameter(47, "Dense", true);
        builder.AddComponentParameter(48, "Disabled", string.IsNullOrEmpty(_localToTable));
        builder.AddComponentParameter(49, "Value", _localToColumn);
        builder.AddComponentParameter(50, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => _localToColumn = value));
        builder.AddComponentParameter(51, "ChildContent", SelectItems(GetColumns(_localToTable)));
        builder.CloseComponent();
        builder.CloseElement();

        // The same test that blocks Save also shows this warning as soon as both ends match.
        if (JoinsATableToItself)
        {
            builder.AddMarkupContent(52, "<div class=\"re-muted re-warning\">Both ends are the same table. Analysis Services does not support a relationship from a table to itself, so pick a different table for one end.</div>");
        }
        builder.CloseElement();

        // Cardinality
        builder.OpenElement(53, "div");
        builder.AddAttribute(54, "class", "re-card");
        AddSectionTitle(builder, 55, "Cardinality");
        builder.OpenComponent<MudBlazor.MudRadioGroup<string>>(56);
        builder.AddComponentParameter(57, "Class", "re-radios");
        builder.AddComponentParameter(58, "Value", _cardinality);
        builder.AddComponentParameter(59, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => _cardinality = value));
        builder.AddComponentParameter(60, "ChildContent", (RenderFragment)(group =>
        {
            AddRadio(group, 0, "ManyToOne", "Many to One (*:1)");
            AddRadio(group, 1, "OneToOne", "One to One (1:1)");
            AddRadio(group, 2, "ManyToMany", "Many to Many (*:*)");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(61, "<div class=\"re-muted\">The From side must always be Many unless creating a 1:1 relationship.</div>");
        builder.CloseElement();

        // Cross-filter direction
        builder.OpenElement(62, "div");
        builder.AddAttribute(63, "class", "re-card");
        AddSectionTitle(builder, 64, "Cross-filter Direction");
        builder.OpenComponent<MudBlazor.MudRadioGroup<string>>(65);
        builder.AddComponentParameter(66, "Class", "re-radios");
        builder.AddComponentParameter(67, "Value", _crossFilter);
        builder.AddComponentParameter(68, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => _crossFilter = value));
        builder.AddComponentParameter(69, "ChildContent", (RenderFragment)(group =>
        {
            AddRadio(group, 0, "Single", "Single");
            AddRadio(group, 1, "Both", "Both (bidirectional)");
        }));
        builder.CloseComponent();
        builder.CloseElement();

        // Status
        builder.OpenElement(70, "div");
        builder.AddAttribute(71, "class", "re-card");
        AddSectionTitle(builder, 72, "Status");
        builder.OpenComponent<MudBlazor.MudSwitch<bool>>(73);
        builder.AddComponentParameter(74, "Label", "Active relationship");
        builder.AddComponentParameter(75, "Color", MudBlazor.Color.Primary);
        // While another active relationship joins the pair, the switch is locked. Together with
        // the forced false in the table handlers, this keeps the relationship inactive.
        builder.AddComponentParameter(76, "Disabled", OtherActiveRelationship != null);
        builder.AddComponentParameter(77, "Value", _isActive);
        builder.AddComponentParameter(78, "ValueChanged", EventCallback.Factory.Create<bool>(this, (bool value) => _isActive = value));
        builder.CloseComponent();
        // Read once into a local because the property runs the model search on every access.
        var other = OtherActiveRelationship;
        if (other != null)
        {
            builder.OpenElement(79, "div");
            builder.AddAttribute(80, "class", "re-muted re-warning");
            builder.AddContent(81, "An active relationship between these tables already exists (");
            builder.AddContent(82, other.Name);
            builder.AddContent(83, ") — only one can be active, so this one stays inactive.");
            builder.CloseElement();
        }
        builder.CloseElement();

        // The alert sits inside the content div, below the cards and above the actions bar.
        if (!string.IsNullOrEmpty(_errorMessage))
        {
            builder.OpenComponent<MudBlazor.MudAlert>(84);
            builder.AddComponentParameter(85, "Severity", MudBlazor.Severity.Error);
            builder.AddComponentParameter(86, "Dense", true);
            builder.AddComponentParameter(87, "ChildContent", (RenderFragment)(alert => alert.AddContent(0, _errorMessage)));
            builder.CloseComponent();
        }
        builder.CloseElement();

        // Actions
        builder.OpenElement(88, "div");
        builder.AddAttribute(89, "class", "re-actions");
        // Delete is shown only when editing an existing relationship.
        if (!IsNewRelationship)
        {
            builder.OpenComponent<MudBlazor.MudButton>(90);
            builder.AddComponentParameter(91, "Variant", MudBlazor.Variant.Outlined);
            builder.AddComponentParameter(92, "Color", MudBlazor.Color.Error);
            builder.AddComponentParameter(93, "Size", MudBlazor.Size.Small);
            builder.AddComponentParameter(94, "StartIcon", MudBlazor.Icons.Material.Outlined.Delete);
            builder.AddComponentParameter(95, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteRelationship));
            builder.AddComponentParameter(96, "ChildContent", (RenderFragment)(button => button.AddContent(0, "Delete")));
            builder.CloseComponent();
        }
        // The spacer takes the free width, which keeps Delete on the left and Cancel and Save on
        // the right.
        builder.OpenComponent<MudBlazor.MudSpacer>(97);
        builder.CloseComponent();
        builder.OpenComponent<MudBlazor.MudButton>(98);
        builder.AddComponentParameter(99, "Variant", MudBlazor.Variant.Outlined);
        builder.AddComponentParameter(100, "Size", MudBlazor.Size.Small);
        builder.AddComponentParameter(101, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddComponentParameter(102, "ChildContent", (RenderFragment)(button => button.AddContent(0, "Cancel")));
        builder.CloseComponent();
        builder.OpenComponent<MudBlazor.MudButton>(103);
        builder.AddComponentParameter(104, "Variant", MudBlazor.Variant.Filled);
        builder.AddComponentParameter(105, "Color", MudBlazor.Color.Primary);
        builder.AddComponentParameter(106, "Size", MudBlazor.Size.Small);
        builder.AddComponentParameter(107, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
        // Disabling the button while a save runs stops a second click from starting another save.
        builder.AddComponentParameter(108, "Disabled", _isSaving);
        builder.AddComponentParameter(109, "ChildContent", (RenderFragment)(button =>
        {
            if (_isSaving)
            {
                button.OpenComponent<MudBlazor.MudProgressCircular>(0);
                button.AddComponentParameter(1, "Size", MudBlazor.Size.Small);
                button.AddComponentParameter(2, "Indeterminate", true);
                button.AddComponentParameter(3, "Class", "mr-2");
                button.CloseComponent();
            }
            button.AddContent(4, IsNewRelationship ? "Create" : "Save");
        }));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();

        // The style block is emitted as markup on every render, after the form.
        builder.AddMarkupContent(110, FormStyles);
    }

    /// <summary>
    /// OpenRegion gives the helper its own sequence space, so its inner numbers 0 to 3 never clash
    /// with the caller's numbers whatever sequence is passed.
    /// </summary>
    private static void AddSectionTitle(RenderTreeBuilder builder, int sequence, string title)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudBlazor.MudText>(0);
        builder.AddComponentParameter(1, "Typo", MudBlazor.Typo.subtitle2);
        builder.AddComponentParameter(2, "Class", "pane-section-title");
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(text => text.AddContent(0, title)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Like AddSectionTitle, this wraps the radio in a region so that every call can reuse the
    /// inner numbers.
    /// </summary>
    private static void AddRadio(RenderTreeBuilder builder, int sequence, string value, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudBlazor.MudRadio<string>>(0);
        builder.AddComponentParameter(1, "Value", value);
        builder.AddComponentParameter(2, "Color", MudBlazor.Color.Primary);
        builder.AddComponentParameter(3, "Dense", true);
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(radio => radio.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// The returned fragment enumerates the values only when it renders, so TablesFor and
    /// GetColumns are evaluated at render time. Every item reuses sequence 0 without a key, so
    /// items are matched by position between renders.
    /// </summary>
    private static RenderFragment SelectItems(IEnumerable<string> values) => builder =>
    {
        foreach (var value in values)
        {
            builder.OpenComponent<MudBlazor.MudSelectItem<string>>(0);
            builder.AddComponentParameter(1, "Value", value);
            builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(item => item.AddContent(0, value)));
            builder.CloseComponent();
        }
    };

    /// <summary>
    /// Every rule is nested under .relationship-form, and each class carries the re- prefix,
    /// because the block applies to the whole page.
    /// </summary>
    private const string FormStyles = """
<style>
    /* Prefixed re- (relationship form): inline style blocks are global, so generic names collide.
       The values mirror MainLayout's Properties pane header and the FormView editors' section cards. */
    .relationship-form .re-content {
        padding: 4px 12px 0;
    }

    .relationship-form .re-card {
        padding: 2px 14px 14px;
        margin-bottom: 12px;
        border-radius: 8px;
        background-color: color-mix(in srgb, var(--mud-palette-text-primary) 3%, transparent);
        box-shadow: inset 0 0 0 1px color-mix(in srgb, var(--mud-palette-text-primary) 6%, transparent);
    }

    .relationship-form .re-pair {
        display: grid;
        grid-template-columns: 1fr 1fr;
        gap: 8px;
    }

    .relationship-form .re-end {
        margin-bottom: 4px;
        font-size: 0.75rem;
        font-weight: 600;
        color: var(--mud-palette-text-secondary);
    }

    .relationship-form .re-flip {
        display: flex;
        justify-content: center;
        margin: 10px 0 6px;
    }

    /* One option per line. Both selectors: MudBlazor may put the class on the group or on its wrapper. */
    .relationship-form .re-radios .mud-radio-group,
    .relationship-form .mud-radio-group.re-radios {
        display: flex;
        flex-direction: column;
        align-items: flex-start;
    }

    .relationship-form .re-muted {
        margin-top: 6px;
        font-size: 0.75rem;
        color: var(--mud-palette-text-secondary);
    }

    .relationship-form .re-warning {
        color: var(--mud-palette-warning);
    }

    /* Stays in view at the bottom of whatever scrolls the form (the pane or the drawer). */
    .relationship-form .re-actions {
        position: sticky;
        bottom: 0;
        display: flex;
        align-items: center;
        gap: 8px;
        padding: 8px 12px 12px;
        background-color: var(--tone-pane-2, var(--mud-palette-surface));
    }
</style>
""";
}
}
