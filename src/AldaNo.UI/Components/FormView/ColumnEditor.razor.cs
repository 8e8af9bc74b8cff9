/*
 * Provides a Blazor properties editor for a single tabular-model column, built in code with
 * RenderTreeBuilder and MudBlazor components. Parameters select the column, and OnParametersSet
 * copies its properties into private fields; the rendered inputs bind to those fields. Each change
 * handler writes the new value straight back into the column. Most handlers then only mark the
 * session dirty, but renames, description edits, expression saves and TMDL applies also save the
 * model file. A second view mode serializes the column to TMDL text, lets the user edit it and
 * applies it back. After a successful apply, the fields are reloaded from the updated column so
 * both views agree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AnalysisServices.Tabular;
using MudBlazor;
using AldaNo.Core.Helpers;
using AldaNo.Core.Services;
using AldaNo.UI.Components.Dialogs;
using AldaNo.UI.Services;

namespace AldaNo.UI.Components.FormView;

/// <summary>
/// Keeps a mirror of the column's properties in fields so inputs can show edits in progress. The
/// column object itself is updated only inside the change and blur handlers.
/// </summary>
public class ColumnEditor : ComponentBase
{
    /// <summary>
    /// Every handler dereferences Column with '!', so the component expects a non-null column once
    /// parameters are set.
    /// </summary>
    [Parameter, EditorRequired] public Column? Column { get; set; }
    /// <summary>
    /// When Table is null, the editor skips name-collision checks, DAX reference rewriting and the
    /// sort-by picker, and the Id field shows only the column name.
    /// </summary>
    [Parameter] public Table? Table { get; set; }
    /// <summary>
    /// Raised from MarkDirty after each change, and therefore also before each disk save.
    /// </summary>
    [Parameter] public EventCallback OnChanged { get; set; }

    [Parameter] public EventCallback<string> OnPreviewRequested { get; set; }

    [Inject] private AldaNo.Core.Services.OntologyRenameService OntologyRename { get; set; } = default!;
    [Inject] private AldaNo.Core.Services.Interfaces.IGitService GitService { get; set; } = default!;
    [Inject] private AldaNo.Core.Services.UIStateService UIState { get; set; } = default!;
    [Inject] private AldaNo.Core.Services.ProjectService ProjectService { get; set; } = default!;
    [Inject] private NotificationService Notifications { get; set; } = default!;
    [Inject] private DebugLogService DebugLogService { get; set; } = default!;
    [Inject] private IDialogService DialogService { get; set; } = default!;
    [Inject] private AldaNo.Core.Services.Interfaces.ISettingsService SettingsService { get; set; } = default!;
    [Inject] private ThemeService ThemeService { get; set; } = default!;
    [Inject] private SemanticScript.Core.Completion.IEditorContext EditorContext { get; set; } = default!;
    [Inject] private AldaNo.Core.Services.Interfaces.IModelService ModelService { get; set; } = default!;
    [Inject] private AldaNo.Core.Services.ModelSessionService SessionService { get; set; } = default!;
    /// <summary>
    /// Holds either "Form" or "TMDL". BuildRenderTree renders the form only for "Form"; any other
    /// value shows the TMDL view.
    /// </summary>
    private string _viewMode = "Form";
    private string _name = "";
    private string _dataType = "";
    private string _summarizeBy = "Default";
    private string _expression = "";
    /// <summary>
    /// Baseline for the inline DAX editor. _expressionDirty is true when the normalized text in
    /// _expression differs from it, and that flag enables the save and discard buttons.
    /// </summary>
    private string _savedExpression = "";
    private bool _expressionDirty;
    private string _description = "";
    private string? _formatString;
    private string? _displayFolder;
    private string? _dataCategory;
    private string? _sortByColumn;
    private string _encodingHint = "Default";
    private bool _isHidden;
    private bool _isNullable = true;
    private bool _isUnique;
    private bool _isKey;
    private bool _keepUniqueRows;
    private List<string> _synonyms = [];

    // TMDL view state
    private string _tmdlContent = "";
    /// <summary>
    /// The serialized TMDL as of the last load, apply or discard. _tmdlDirty compares the edited
    /// text against it.
    /// </summary>
    private string _tmdlOriginal = "";
    private bool _tmdlDirty;
    /// <summary>
    /// Set from a failed apply and shown as the tooltip of an error icon. Any further edit in the
    /// TMDL editor clears it.
    /// </summary>
    private string? _tmdlError;

    // Track which column we last loaded so parameter changes re-trigger loading
    private Column? _loadedColumn;

    /// <summary>
    /// SVG markup strings passed to the Icon and StartIcon parameters of MudBlazor buttons and
    /// icons.
    /// </summary>
    private const string OpenInFullIcon = "<rect fill=\"none\" height=\"24\" width=\"24\"/><polygon points=\"21,11 21,3 13,3 16.29,6.29 6.29,16.29 3,13 3,21 11,21 7.71,17.71 17.71,7.71\"/>";
    private const string SaveIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17 3H5c-1.11 0-2 .9-2 2v14c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2V7l-4-4zm-5 16c-1.66 0-3-1.34-3-3s1.34-3 3-3 3 1.34 3 3-1.34 3-3 3zm3-10H5V5h10v4z\"/>";
    private const string UndoIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12.5 8c-2.65 0-5.05.99-6.9 2.6L2 7v9h9l-3.62-3.62c1.39-1.16 3.16-1.88 5.12-1.88 3.54 0 6.55 2.31 7.6 5.5l2.37-.78C21.08 11.03 17.15 8 12.5 8z\"/>";
    private const string ErrorIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm1 15h-2v-2h2v2zm0-4h-2V7h2v6z\"/>";

    /// <summary>
    /// These labels must match DataTypeToLabel and the switch in OnDataTypeChanged. A label missing
    /// from that switch leaves the column's DataType unchanged.
    /// </summary>
    private static readonly string[] DataTypeOptions =
        ["Whole Number", "Decimal Number", "Currency", "Text", "Boolean", "Date"];

    /// <summary>
    /// The empty Value stands for "Uncategorized". OnDataCategoryChanged turns it into a null
    /// DataCategory on the column.
    /// </summary>
    private static readonly (string Value, string Text)[] DataCategoryOptions =
    [
        ("", "Uncategorized"),
        ("Address", "Address"),
        ("City", "City"),
        ("Continent", "Continent"),
        ("Country", "Country"),
        ("County", "County"),
        ("Image", "Image"),
        ("ImageUrl", "Image URL"),
        ("Latitude", "Latitude"),
        ("Longitude", "Longitude"),
        ("Organization", "Organization"),
        ("Place", "Place"),
        ("PostalCode", "Postal Code"),
        ("StateOrProvince", "State or Province"),
        ("WebUrl", "Web URL")
    ];

    /// <summary>
    /// These labels must match the EncodingHint switches in LoadFromColumn and
    /// OnEncodingHintChanged.
    /// </summary>
    private static readonly string[] EncodingHintOptions = ["Default", "Hash", "Value"];

    /// <summary>
    /// Emitted as raw markup after the root div on every render. The class names here match the
    /// ones set in BuildRenderTree, RenderForm and RenderTmdlView.
    /// </summary>
    private const string EditorStyles = """
        <style>
            .column-editor {
                padding: 16px;
                max-width: 800px;
                display: flex;
                flex-direction: column;
                font-size: 0.875rem;
            }

            .expression-action-bar {
                display: flex;
                gap: 2px;
            }

            .column-editor .editor-header {
                display: flex;
                justify-content: space-between;
                align-items: center;
                margin-bottom: 16px;
                flex-shrink: 0;
            }

            .column-editor .view-toggle {
                flex-shrink: 0;
            }

            .column-editor .editor-form {
                display: flex;
                flex-direction: column;
            }

            .dax-expression ::deep textarea {
                font-family: 'Cascadia Code', 'Fira Code', 'Consolas', monospace !important;
            }

            .column-close-bar {
                display: flex;
                justify-content: flex-end;
                gap: 8px;
                padding-top: 8px;
                border-top: 1px solid var(--mud-palette-lines-default);
            }

            .column-editor .tmdl-view {
                flex: 1;
                min-height: 0;
            }

            .column-editor .tmdl-view ::deep .sse-root {
                height: 100%;
                display: flex;
                flex-direction: column;
            }

            .column-editor .tmdl-view ::deep .sse-container {
                flex: 1;
                min-height: 0;
            }

            .column-editor .tmdl-action-bar {
                display: flex;
                justify-content: space-between;
                align-items: center;
                padding-top: 8px;
                flex-shrink: 0;
                border-top: 1px solid var(--mud-palette-lines-default);
            }
        </style>
        """;

    // ========================================================================
    // Layout
    // ========================================================================

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are literals so Blazor's diffing can match frames between renders.
        // Sub-blocks use regions or separate RenderFragments, so each can restart its numbering at
        // 0.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "column-editor");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "editor-header");
        builder.OpenComponent<MudText>(4);
        builder.AddComponentParameter(5, "Typo", Typo.subtitle2);
        builder.AddComponentParameter(6, "Class", "editor-pane-title");
        builder.AddComponentParameter(7, "ChildContent", (RenderFragment)(content => content.AddContent(0, GetTitle())));
        builder.CloseComponent();
        builder.OpenComponent<FormTmdlToggle>(8);
        builder.AddComponentParameter(9, "Value", _viewMode);
        // The toggle routes mode changes through OnViewModeChanged, which refreshes the TMDL text
        // on entering TMDL mode before the mode field changes.
        builder.AddComponentParameter(10, "ValueChanged", EventCallback.Factory.Create<string>(this, OnViewModeChanged));
        builder.CloseComponent();
        builder.CloseElement();

        if (_viewMode == "Form")
            builder.AddContent(11, (RenderFragment)RenderForm);
        else
            builder.AddContent(12, (RenderFragment)RenderTmdlView);

        builder.CloseElement();
        // The style block is added outside the root div but still belongs to this component's
        // output.
        builder.AddMarkupContent(13, EditorStyles);
    }

    /// <summary>
    /// Renders the form fields in a fixed order. Text fields and the description commit on blur
    /// through UpdateName and UpdateDescription, while selects, switches and pickers commit on each
    /// change.
    /// </summary>
    private void RenderForm(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "editor-form");

        builder.OpenComponent<MudTextField<string>>(2);
        builder.AddComponentParameter(3, "Label", "Name");
        builder.AddComponentParameter(4, "Variant", Variant.Outlined);
        builder.AddComponentParameter(5, "Margin", Margin.Dense);
        builder.AddComponentParameter(6, "Required", true);
        builder.AddComponentParameter(7, "RequiredError", "Name is required");
        builder.AddComponentParameter(8, "OnBlur", EventCallback.Factory.Create<FocusEventArgs>(this, UpdateName));
        builder.AddComponentParameter(9, "Value", _name);
        // Typing only updates the field; the column is renamed in UpdateName when the field loses
        // focus.
        builder.AddComponentParameter(10, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _name = value));
        builder.CloseComponent();

        builder.OpenComponent<MudTextField<string>>(11);
        builder.AddComponentParameter(12, "Label", "Description");
        builder.AddComponentParameter(13, "Variant", Variant.Outlined);
        builder.AddComponentParameter(14, "Margin", Margin.Dense);
        builder.AddComponentParameter(15, "Lines", 3);
        builder.AddComponentParameter(16, "Class", "mt-3");
        builder.AddComponentParameter(17, "OnBlur", EventCallback.Factory.Create<FocusEventArgs>(this, UpdateDescription));
        builder.AddComponentParameter(18, "Value", _description);
        builder.AddComponentParameter(19, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _description = value));
        builder.CloseComponent();

        builder.OpenComponent<DisplayFolderCombo>(20);
        builder.AddComponentParameter(21, "Value", _displayFolder);
        builder.AddComponentParameter(22, "ValueChanged", EventCallback.Factory.Create<string>(this, OnDisplayFolderChanged));
        builder.AddComponentParameter(23, "TableName", Table?.Name);
        builder.AddComponentParameter(24, "Class", "mt-3");
        builder.AddComponentParameter(25, "Label", "Display Folder");
        builder.CloseComponent();

        // Only data columns and calculated columns get an editable data type. Any other column
        // kind shows its type as text, using the enum name when DataTypeToLabel has no label for
        // it.
        if (Column is DataColumn || Column is CalculatedColumn)
        {
            AddSelect(builder, 26, "Data Type", _dataType, OnDataTypeChanged, items =>
            {
                foreach (var option in DataTypeOptions)
                    AddSelectItem(items, 0, option, option);
            });
        }
        else
        {
            AddReadOnlyField(builder, 27, DataTypeToLabel(Column!.DataType), "Data Type", disabled: false);
        }

        // The expression editor and its buttons appear only for calculated columns. Save and
        // Discard are disabled until the text differs from the saved baseline.
        if (Column is CalculatedColumn)
        {
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "mt-3");
            builder.OpenComponent<MudText>(30);
            builder.AddComponentParameter(31, "Typo", Typo.caption);
            builder.AddComponentParameter(32, "Class", "mb-1");
            builder.AddComponentParameter(33, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Expression")));
            builder.CloseComponent();
            builder.OpenComponent<DaxEditor>(34);
            builder.AddComponentParameter(35, "Value", _expression);
            builder.AddComponentParameter(36, "ValueChanged", EventCallback.Factory.Create<string>(this, OnExpressionChanged));
            builder.AddComponentParameter(37, "Height", "240px");
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "expression-action-bar mt-1");
            AddIconButton(builder, 40, "Open in large editor", OpenInFullIcon, null, null,
                EventCallback.Factory.Create<MouseEventArgs>(this, OpenDaxModal));
            AddIconButton(builder, 41, "Save expression", SaveIcon, Color.Success, !_expressionDirty,
                EventCallback.Factory.Create<MouseEventArgs>(this, SaveExpression));
            AddIconButton(builder, 42, "Discard changes", UndoIcon, Color.Default, !_expressionDirty,
                EventCallback.Factory.Create<MouseEventArgs>(this, RevertExpression));
            builder.CloseElement();
        }

        // Compares the current label rather than the column's DataType, so switching the type to
        // Text in the select hides the format picker on the next render.
        if (_dataType == "Text")
        {
            AddReadOnlyField(builder, 43, "Not applicable", "Format String", disabled: true);
        }
        else
        {
            builder.OpenComponent<FormatStringCombo>(44);
            builder.AddComponentParameter(45, "Value", _formatString);
            builder.AddComponentParameter(46, "ValueChanged", EventCallback.Factory.Create<string>(this, OnFormatStringChanged));
            builder.AddComponentParameter(47, "Class", "mt-3");
            builder.AddComponentParameter(48, "Label", "Format String");
            builder.AddComponentParameter(49, "DataType", _dataType);
            builder.CloseComponent();
        }

        AddSelect(builder, 50, "Data Category", _dataCategory ?? "", OnDataCategoryChanged, items =>
        {
            foreach (var (value, text) in DataCategoryOptions)
                AddSelectItem(items, 0, value, text);
        });

        if (Table != null)
        {
            // The first item has the value "" and the label "None". OnSortByColumnChanged maps
            // that value to a null sort column.
            AddSelect(builder, 51, "Sort By Column", _sortByColumn ?? "", OnSortByColumnChanged, items =>
            {
                AddSelectItem(items, 0, "", "None");
                // Excludes the edited column by name, so a column cannot be picked as its own sort
                // column.
                foreach (var col in Table.Columns.Where(c => c.Name != Column!.Name))
                    AddSelectItem(items, 1, col.Name, col.Name);
            });
        }

        AddSelect(builder, 52, "Summarize By", _summarizeBy, OnSummarizeByChanged, items =>
        {
            // The options depend on _dataType. For "Text", "Boolean" or "Date" only "Default" is
            // listed.
            foreach (var option in GetSummarizeByOptions())
                AddSelectItem(items, 0, option, option);
        });

        // Each switch sets one field and then calls SaveFlags, which writes all five flags to the
        // column together.
        AddFlagSwitch(builder, 53, "Hidden", "mt-2", _isHidden, value => _isHidden = value);
        AddFlagSwitch(builder, 54, "Nullable", "mt-1", _isNullable, value => _isNullable = value);
        AddFlagSwitch(builder, 55, "Unique", "mt-1", _isUnique, value => _isUnique = value);
        AddFlagSwitch(builder, 56, "Row Identifier", "mt-1", _isKey, value => _isKey = value);
        AddFlagSwitch(builder, 57, "Keep Unique Rows", "mt-1", _keepUniqueRows, value => _keepUniqueRows = value);

        AddSelect(builder, 58, "Encoding Hint", _encodingHint, OnEncodingHintChanged, items =>
        {
            foreach (var option in EncodingHintOptions)
                AddSelectItem(items, 0, option, option);
        });

        builder.OpenComponent<SynonymsEditor>(59);
        builder.AddComponentParameter(60, "Synonyms", _synonyms);
        builder.AddComponentParameter(61, "SynonymsChanged", EventCallback.Factory.Create<List<string>>(this, OnSynonymsChanged));
        builder.AddComponentParameter(62, "Label", "Synonyms");
        builder.CloseComponent();

        // Shows the column name and table name joined by a colon, as built by GetColumnId.
        AddReadOnlyField(builder, 63, GetColumnId(), "Id", disabled: true);
        // Lineage fields are shown only when they have a value, and they can't be edited.
        if (!string.IsNullOrEmpty(Column!.LineageTag))
            AddReadOnlyField(builder, 64, Column.LineageTag, "Lineage Tag", disabled: true);
        if (!string.IsNullOrEmpty(Column.SourceLineageTag))
            AddReadOnlyField(builder, 65, Column.SourceLineageTag, "Source Lineage Tag", disabled: true);

        builder.OpenElement(66, "div");
        builder.AddAttribute(67, "class", "column-close-bar mt-4");
        AddButton(builder, 68, "Close", Variant.Outlined, Color.Default, null, null,
            EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Renders the TMDL editor bound to _tmdlContent, plus buttons to expand, apply, discard or
    /// close. Save and Discard are disabled until the text differs from _tmdlOriginal.
    /// </summary>
    private void RenderTmdlView(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "tmdl-view");
        builder.OpenComponent<SemanticScript.Blazor.Components.SemanticEditor>(2);
        builder.AddComponentParameter(3, "Value", _tmdlContent);
        builder.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<string>(this, OnTmdlChanged));
        builder.AddComponentParameter(5, "Mode", SemanticScript.Core.EditorMode.Tmdl);
        builder.AddComponentParameter(6, "Dark", ThemeService.IsDarkTheme);
        builder.AddComponentParameter(7, "Height", "calc(100vh - 240px)");
        builder.AddComponentParameter(8, "ReadOnly", false);
        builder.AddComponentParameter(9, "EditorContext", EditorContext);
        builder.AddComponentParameter(10, "ShowLineNumbers", true);
        builder.AddComponentParameter(11, "ShowModeIndicator", false);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "tmdl-action-bar");
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "d-flex gap-2");
        AddButton(builder, 16, "Expand", Variant.Outlined, null, OpenInFullIcon, null,
            EventCallback.Factory.Create<MouseEventArgs>(this, OpenTmdlDialog));
        AddButton(builder, 17, "Save", Variant.Filled, Color.Primary, SaveIcon, !_tmdlDirty,
            EventCallback.Factory.Create<MouseEventArgs>(this, ApplyTmdl));
        AddButton(builder, 18, "Discard", Variant.Outlined, Color.Default, UndoIcon, !_tmdlDirty,
            EventCallback.Factory.Create<MouseEventArgs>(this, DiscardTmdl));
        builder.CloseElement();
        AddButton(builder, 19, "Close", Variant.Outlined, Color.Default, null, null,
            EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        // The error icon appears only after a failed apply. Its Title holds the error message, and
        // OnTmdlChanged removes it on the next edit.
        if (_tmdlError != null)
        {
            builder.OpenComponent<MudIcon>(20);
            builder.AddComponentParameter(21, "Icon", ErrorIcon);
            builder.AddComponentParameter(22, "Color", Color.Error);
            builder.AddComponentParameter(23, "Size", Size.Small);
            builder.AddComponentParameter(24, "Title", _tmdlError);
            builder.CloseComponent();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Wraps a MudSelect in a region at the caller's sequence number, so the inner frames can
    /// number from 0. The caller-supplied fragment provides the options.
    /// </summary>
    private void AddSelect(RenderTreeBuilder builder, int sequence, string label, string value,
        Func<string, Task> onChanged, RenderFragment items)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudSelect<string>>(0);
        builder.AddComponentParameter(1, "Value", value);
        builder.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<string>(this, onChanged));
        builder.AddComponentParameter(3, "Label", label);
        builder.AddComponentParameter(4, "Variant", Variant.Outlined);
        builder.AddComponentParameter(5, "Margin", Margin.Dense);
        builder.AddComponentParameter(6, "Class", "mt-3");
        builder.AddComponentParameter(7, "ChildContent", items);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Several items in a loop share one sequence number. Each gets its own region so the inner
    /// component frames stay distinct.
    /// </summary>
    private static void AddSelectItem(RenderTreeBuilder builder, int sequence, string value, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudSelectItem<string>>(0);
        builder.AddComponentParameter(1, "Value", value);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// A value of false for disabled omits the Disabled parameter entirely, which leaves the
    /// component at its default.
    /// </summary>
    private static void AddReadOnlyField(RenderTreeBuilder builder, int sequence, string value, string label, bool disabled)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudTextField<string>>(0);
        builder.AddComponentParameter(1, "Value", value);
        builder.AddComponentParameter(2, "Label", label);
        builder.AddComponentParameter(3, "Variant", Variant.Outlined);
        builder.AddComponentParameter(4, "Margin", Margin.Dense);
        builder.AddComponentParameter(5, "ReadOnly", true);
        if (disabled)
            builder.AddComponentParameter(6, "Disabled", true);
        builder.AddComponentParameter(7, "Class", "mt-3");
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void AddFlagSwitch(RenderTreeBuilder builder, int sequence, string label, string cssClass,
        bool value, Action<bool> setter)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudSwitch<bool>>(0);
        builder.AddComponentParameter(1, "Label", label);
        builder.AddComponentParameter(2, "Color", Color.Primary);
        builder.AddComponentParameter(3, "Class", cssClass);
        builder.AddComponentParameter(4, "Value", value);
        // The lambda captures the setter, so each switch updates its own field before SaveFlags
        // copies every flag field into the column.
        builder.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<bool>(this, async (bool newValue) =>
        {
            setter(newValue);
            await SaveFlags();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// A null color or disabled value leaves that parameter unset on MudIconButton, so it keeps its
    /// default rather than being forced to a value.
    /// </summary>
    private static void AddIconButton(RenderTreeBuilder builder, int sequence, string tooltip, string icon,
        Color? color, bool? disabled, EventCallback<MouseEventArgs> onClick)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudTooltip>(0);
        builder.AddComponentParameter(1, "Text", tooltip);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudIconButton>(0);
            content.AddComponentParameter(1, "Icon", icon);
            content.AddComponentParameter(2, "Size", Size.Small);
            if (color.HasValue)
                content.AddComponentParameter(3, "Color", color.Value);
            if (disabled.HasValue)
                content.AddComponentParameter(4, "Disabled", disabled.Value);
            content.AddComponentParameter(5, "OnClick", onClick);
            content.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Optional parameters are added only when supplied, in the same way as AddIconButton. The text
    /// is rendered as the button's child content.
    /// </summary>
    private static void AddButton(RenderTreeBuilder builder, int sequence, string text, Variant variant,
        Color? color, string? startIcon, bool? disabled, EventCallback<MouseEventArgs> onClick)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "Variant", variant);
        builder.AddComponentParameter(2, "Size", Size.Small);
        if (color.HasValue)
            builder.AddComponentParameter(3, "Color", color.Value);
        if (startIcon != null)
            builder.AddComponentParameter(4, "StartIcon", startIcon);
        if (disabled.HasValue)
            builder.AddComponentParameter(5, "Disabled", disabled.Value);
        builder.AddComponentParameter(6, "OnClick", onClick);
        builder.AddComponentParameter(7, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Reloads only when a different column instance arrives. In TMDL mode, DiscardTmdl then
    /// re-serializes the new column, so the text editor never shows the previous column.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (!ReferenceEquals(Column, _loadedColumn))
        {
            _loadedColumn = Column;
            LoadFromColumn();
            if (_viewMode == "TMDL")
                DiscardTmdl();
        }
    }

    /// <summary>
    /// Copies every editable property from the column into the mirror fields. It runs on column
    /// change and after a successful TMDL apply.
    /// </summary>
    private void LoadFromColumn()
    {
        _name = Column!.Name;
        _dataType = DataTypeToLabel(Column.DataType);
        _summarizeBy = SummarizeByMapper.ToLabel(Column.SummarizeBy);
        _formatString = Column.FormatString;

        // Whole-number and date columns without a format string get an explicit default.
        if (string.IsNullOrEmpty(_formatString) && Column.DataType == DataType.Int64)
        {
            _formatString = "0";
            Column.FormatString = "0";
        }
        if (string.IsNullOrEmpty(_formatString) && Column.DataType == DataType.DateTime)
        {
            _formatString = "yyyy-MM-dd";
            Column.FormatString = "yyyy-MM-dd";
        }
        _displayFolder = Column.DisplayFolder;
        _dataCategory = Column.DataCategory;
        _sortByColumn = Column.SortByColumn?.Name;
        _description = Column.Description ?? "";
        // Any encoding hint other than Hash or Value is shown as "Default".
        _encodingHint = Column.EncodingHint switch
        {
            EncodingHintType.Hash => "Hash",
            EncodingHintType.Value => "Value",
            _ => "Default"
        };
        _isHidden = Column.IsHidden;
        _isNullable = Column.IsNullable;
        _isUnique = Column.IsUnique;
        _isKey = Column.IsKey;
        _keepUniqueRows = Column.KeepUniqueRows;
        _synonyms = AldaNo.Core.Helpers.SynonymHelper.GetSynonyms(Column);

        // Expression state is reset only for calculated columns. For other columns it keeps
        // whatever earlier values it had, but the expression editor is not rendered for them.
        if (Column is CalculatedColumn calcCol)
        {
            _expression = calcCol.Expression ?? "";
            _savedExpression = _expression;
            _expressionDirty = false;
        }
    }

    private string GetTitle()
    {
        return Column is CalculatedColumn ? "Calculated Column" : "Column";
    }

    /// <summary>
    /// For example, column "Amount" in table "Sales" gives "Amount:Sales". Without a table the
    /// result is just "Amount".
    /// </summary>
    private string GetColumnId()
    {
        if (Table != null)
            return $"{Column!.Name}:{Table.Name}";
        return Column!.Name;
    }

    /// <summary>
    /// DataType values without a label fall back to the enum name. That string is not in
    /// DataTypeOptions.
    /// </summary>
    private static string DataTypeToLabel(DataType dt) => dt switch
    {
        DataType.Int64 => "Whole Number",
        DataType.Double => "Decimal Number",
        DataType.Decimal => "Currency",
        DataType.String => "Text",
        DataType.Boolean => "Boolean",
        DataType.DateTime => "Date",
        _ => dt.ToString()
    };

    /// <summary>
    /// For example, after switching to "Date" only "Default" is offered. OnDataTypeChanged uses the
    /// same list to reset a summarization that is no longer valid.
    /// </summary>
    private System.Collections.Generic.IEnumerable<string> GetSummarizeByOptions()
    {
        return _dataType switch
        {
            "Text" or "Boolean" or "Date" => new[] { "Default" },
            _ => new[] { "Average", "Count", "Default", "DistinctCount", "Do not summarize", "Max", "Min", "Sum" }
        };
    }

    /// <summary>
    /// Runs on blur. It does nothing when the trimmed name is blank or unchanged; a blank name is
    /// kept in the field but never applied.
    /// </summary>
    private async Task UpdateName()
    {
        if (!string.IsNullOrWhiteSpace(_name) && _name != Column!.Name)
        {
            // The old name is needed for path updates, DAX rewriting, date-table and ontology
            // sync, and for reverting on a duplicate. Column.Name holds the new name once the
            // assignment below runs.
            var oldName = Column!.Name; // capture before mutation
            var attempted = _name;

            // Reject names that collide with another object of the table.
            var liveModel = SessionService.ActiveModel?.TomModel?.Model;
            if (liveModel != null && Table != null)
            {
                // A validation error reverts the field to the current name and stops, so nothing
                // else in the rename runs.
                var idError = TableObjectNameValidator.Validate(liveModel, Table, _name,
                    TableObjectNameValidator.ObjectKind.Column, existing: Column);
                if (idError != null)
                {
                    Notifications.Add(idError, Severity.Warning);
                    _name = Column!.Name;
                    return;
                }
            }

            // Offer to rewrite DAX references to the renamed column.
            var renameModel = SessionService.ActiveModel?.TomModel?.Model;
            bool shouldPropagate = false;
            if (renameModel != null && Table != null)
            {
                // The dialog appears only when the scan finds at least one reference to rewrite.
                // Closing it without a choice (null) cancels the whole rename and restores the
                // field.
                var scan = DaxRenamePropagator.AnalyzeColumnRename(renameModel, Table.Name, oldName, _name);
                if (scan.TotalRewritten > 0)
                {
                    var choice = await RenameReferencesPrompt.ShowAsync(DialogService, oldName, _name, scan);
                    if (choice is null) { _name = Column!.Name; return; }
                    shouldPropagate = choice == RenameReferencesDialog.Choice.UpdateReferences;
                }
            }

            try
            {
                Column!.Name = _name;

                // Keep explorer path in sync so the selected item stays highlighted after rename
                var activeModel = SessionService.ActiveModel;
                // Updates the explorer path only when it points at this column under its old name.
                // Selections elsewhere are left alone.
                if (activeModel != null && Table != null
                    && activeModel.ActiveObjectPath == $"Tables/{Table.Name}/Columns/{oldName}")
                {
                    activeModel.ActiveObjectPath = $"Tables/{Table.Name}/Columns/{_name}";
                }

                // References are rewritten only after Column.Name has changed and only if the user
                // chose to update them. Choosing the other option renames the column but leaves
                // DAX text as it was.
                if (shouldPropagate && renameModel != null && Table != null)
                {
                    var result = DaxRenamePropagator.PropagateColumnRename(renameModel, Table.Name, oldName, _name);
                    DebugLogService.Log("ColumnEditor",
                        $"Rename '{Table.Name}'[{oldName}]→[{_name}] updated: {string.Join("; ", result.UpdatedObjects)}");
                    Notifications.Add(RenameReferencesPrompt.Summary(result), Severity.Success);
                }

                // Keep the marked date table's date key in sync with the rename.
                if (Table != null && DateTableAnnotation.HandleColumnRename(Table, oldName, _name))
                    DebugLogService.Log("ColumnEditor", $"Date-table date key updated: '{oldName}' → '{_name}' on '{Table.Name}'");

                // Keep ontology sidecar refs matching after the rename (fail-soft)

                if (Table != null)
                {
                    // An ontology sync failure is logged and swallowed, so the rename and the disk
                    // save still happen.
                    try
                    {
                        var tableOntologyRoot = AldaNo.UI.Services.OntologyRootResolver.Resolve(ProjectService, SessionService, UIState, GitService);
                        var updated = await OntologyRename.HandleColumnRenameAsync(
                            tableOntologyRoot, AldaNo.UI.Services.OntologyRootResolver.ActiveModelNames(SessionService), Table.Name, oldName, _name);
                        if (updated > 0)
                            Notifications.Add($"Updated {updated} ontology reference(s) to '{_name}'", Severity.Info);
                    }
                    catch (System.Exception ex)
                    {
                        DebugLogService.LogError("ColumnEditor", "Ontology rename sync failed", ex.ToString());
                    }
                }

                // Saves before NotifyObjectRenamed, so listeners see the new name once it has been
                // written to disk, or after a save failure has been reported.
                await SaveToDisk();
                SessionService.NotifyObjectRenamed();
            }
            catch (System.ArgumentException ex)
            {
                // TOM throws ArgumentException when a name is already in use — the column
                // Name is the key in the table's ColumnCollection. Revert and tell the user.
                DebugLogService.LogWarning("ColumnEditor", $"Duplicate column name '{attempted}': {ex.Message}");
                // The column name is reported as unchanged after the exception, so the field is
                // reset from it.
                _name = Column!.Name;
                Notifications.Add($"A column named '{attempted}' already exists in this table.", Severity.Warning);
            }
        }
    }

    /// <summary>
    /// Sets _dataType first, because GetSummarizeByOptions reads it. For example, switching from
    /// "Decimal Number" with "Sum" to "Text" leaves only "Default" as valid, so SummarizeBy is
    /// reset.
    /// </summary>
    private async Task OnDataTypeChanged(string value)
    {
        _dataType = value;
        Column!.DataType = value switch
        {
            "Whole Number" => DataType.Int64,
            "Decimal Number" => DataType.Double,
            "Currency" => DataType.Decimal,
            "Text" => DataType.String,
            "Boolean" or "TRUE/FALSE" => DataType.Boolean,
            "Date" => DataType.DateTime,
            _ => Column.DataType
        };
        // An empty format string gets the same defaults as in LoadFromColumn: "0" for whole
        // numbers and "yyyy-MM-dd" for dates. A format string the user already set is kept.
        if (value == "Whole Number" && string.IsNullOrEmpty(_formatString))
        {
            _formatString = "0";
            Column.FormatString = "0";
        }
        if (value == "Date" && string.IsNullOrEmpty(_formatString))
        {
            _formatString = "yyyy-MM-dd";
            Column.FormatString = "yyyy-MM-dd";
        }
        // Reset summarizeBy if current value is not valid for new data type
        if (!GetSummarizeByOptions().Contains(_summarizeBy))
        {
            _summarizeBy = "Default";
            Column.SummarizeBy = AggregateFunction.Default;
        }
        await MarkDirty();
    }

    private async Task OnSummarizeByChanged(string value)
    {
        _summarizeBy = value;
        Column!.SummarizeBy = SummarizeByMapper.FromLabel(value);
        await MarkDirty();
    }

    private async Task OnFormatStringChanged(string value)
    {
        // The field keeps the picker's value as given, while the column receives the translated
        // TOM format string. If the translation equals the current format, MarkDirty is not
        // called.
        _formatString = value;
        // Translate the picker's label to a TOM format string; nothing to do when unchanged.
        var translated = AldaNo.Core.Helpers.FormatStringHelper.ToTomFormatString(value);
        if (translated == Column!.FormatString) return;
        Column.FormatString = translated;
        await MarkDirty();
    }

    private async Task OnDisplayFolderChanged(string value)
    {
        _displayFolder = value;
        Column!.DisplayFolder = value;
        await MarkDirty();
    }

    private async Task OnDataCategoryChanged(string value)
    {
        // Selecting "Uncategorized" sends "", which is stored as null on both the field and the
        // column.
        _dataCategory = string.IsNullOrEmpty(value) ? null : value;
        Column!.DataCategory = _dataCategory;
        await MarkDirty();
    }

    private async Task OnSortByColumnChanged(string value)
    {
        // The picker supplies a name, which is resolved against the table's columns. If the table
        // is missing or the name isn't found, SortByColumn becomes null.
        _sortByColumn = string.IsNullOrEmpty(value) ? null : value;
        // A "None" selection clears the sort column.
        Column!.SortByColumn = _sortByColumn == null
            ? null
            : Table?.Columns.FirstOrDefault(c => c.Name == _sortByColumn);
        await MarkDirty();
    }

    /// <summary>
    /// Runs on blur and saves to disk only when the text differs from the column's description,
    /// with a null description counted as "". Blank or whitespace input clears the description to
    /// null.
    /// </summary>
    private async Task UpdateDescription()
    {
        if (_description != (Column!.Description ?? ""))
        {
            Column.Description = string.IsNullOrWhiteSpace(_description) ? null : _description;
            await SaveToDisk();
        }
    }

    /// <summary>
    /// Writes all five flags together, so toggling one switch also re-applies the other four from
    /// their fields.
    /// </summary>
    private async Task SaveFlags()
    {
        Column!.IsHidden = _isHidden;
        Column.IsNullable = _isNullable;
        Column.IsUnique = _isUnique;
        Column.IsKey = _isKey;
        Column.KeepUniqueRows = _keepUniqueRows;
        await MarkDirty();
    }

    private async Task OnEncodingHintChanged(string value)
    {
        _encodingHint = value;
        Column!.EncodingHint = value switch
        {
            "Hash" => EncodingHintType.Hash,
            "Value" => EncodingHintType.Value,
            _ => EncodingHintType.Default
        };
        await MarkDirty();
    }

    /// <summary>
    /// Keeps the list from the synonyms editor and writes it to the column through SynonymHelper.
    /// </summary>
    private async Task OnSynonymsChanged(List<string> synonyms)
    {
        _synonyms = synonyms;
        AldaNo.Core.Helpers.SynonymHelper.SetSynonyms(Column!, synonyms);
        await MarkDirty();
    }

    /// <summary>
    /// Hides the panel through the persisted settings flag, then notifies the session so the host
    /// layout re-renders.
    /// </summary>
    private void Close()
    {
        SettingsService.Settings.PropertiesPanelVisible = false;
        SessionService.NotifySessionChanged();
    }

    private void OnExpressionChanged(string value)
    {
        _expression = value;
        // Compares after normalizing, so adding surrounding whitespace or a leading '=' to the
        // saved text does not mark it dirty.
        _expressionDirty = NormalizeDaxExpression(_expression) != _savedExpression;
    }

    /// <summary>
    /// Stores the normalized text in the field, the baseline and the column, so the editor shows
    /// the normalized text after saving.
    /// </summary>
    private async Task SaveExpression()
    {
        if (Column is not CalculatedColumn calcCol) return;
        var normalized = NormalizeDaxExpression(_expression);
        _expression = normalized;
        _savedExpression = normalized;
        _expressionDirty = false;
        calcCol.Expression = normalized;
        await SaveToDisk();
    }

    /// <summary>
    /// Restores only the text in the editor. The column's expression was not changed by typing, so
    /// nothing needs saving.
    /// </summary>
    private void RevertExpression()
    {
        _expression = _savedExpression;
        _expressionDirty = false;
    }

    private async Task OpenDaxModal()
    {
        var parameters = new DialogParameters<DaxEditorDialog>
        {
            { x => x.Title, $"{Column!.Name} — Expression" },
            { x => x.Value, _expression }
        };

        var options = new DialogOptions
        {
            MaxWidth = MaxWidth.ExtraLarge,
            FullWidth = true
        };

        var dialog = await DialogService.ShowAsync<DaxEditorDialog>("DAX Editor", parameters, options);
        var result = await dialog.Result;

        // Saves only when the dialog returns text whose normalized form differs from the column's
        // stored expression. An unchanged result leaves any unsaved inline edit as it is.
        if (result is not null && !result.Canceled && result.Data is string newExpression)
        {
            var normalized = NormalizeDaxExpression(newExpression);
            if (Column is CalculatedColumn calcCol && normalized != (calcCol.Expression ?? ""))
            {
                DebugLogService.LogInfo("ColumnEditor", $"OpenDaxModal: expression changed — saving. normalized='{normalized}'");
                _expression = normalized;
                _savedExpression = normalized;
                _expressionDirty = false;
                calcCol.Expression = normalized;
                await SaveToDisk();
            }
        }
    }

    /// <summary>
    /// Always marks the model dirty first. The dirty flag is cleared only after SaveAsync succeeds;
    /// a failure or a model with no file path leaves it set.
    /// </summary>
    private async Task SaveToDisk()
    {
        await MarkDirty();
        var model = SessionService.ActiveModel;
        if (model is not null && !string.IsNullOrEmpty(model.FilePath))
        {
            try
            {
                DebugLogService.LogInfo("ColumnEditor", $"SaveToDisk: saving to '{model.FilePath}'");
                await ModelService.SaveAsync(model);
                SessionService.MarkDirty(model.Id, isDirty: false);
                DebugLogService.LogInfo("ColumnEditor", "SaveToDisk: complete");
            }
            catch (System.Exception ex)
            {
                DebugLogService.LogError("ColumnEditor", $"SaveToDisk failed: {ex.Message}", ex.ToString());
                Notifications.Add($"Save failed: {ex.Message}", Severity.Error);
            }
        }
        else
        {
            DebugLogService.LogWarning("ColumnEditor", "SaveToDisk: no FilePath on model — skipping disk save");
        }
    }

    /// <summary>
    /// Trims the text and removes one leading '='. For example, "  = SUM(x) " becomes "SUM(x)", and
    /// "==1" becomes "=1".
    /// </summary>
    private static string NormalizeDaxExpression(string expr)
    {
        var trimmed = expr.Trim();
        if (trimmed.Length > 0 && trimmed[0] == '=')
            return trimmed[1..].TrimStart();
        return trimmed;
    }

    /// <summary>
    /// Marks the active model dirty if there is one, raises OnChanged for the parent, then notifies
    /// session listeners in that order.
    /// </summary>
    private async Task MarkDirty()
    {
        if (SessionService.ActiveModel is not null)
            SessionService.MarkDirty(SessionService.ActiveModel.Id);
        await OnChanged.InvokeAsync();
        SessionService.NotifySessionChanged();
    }

    // ========================================================================
    // TMDL View
    // ========================================================================

    private async Task OpenTmdlDialog()
    {
        var options = new DialogOptions
        {
            CloseButton = true,
            MaxWidth = MaxWidth.ExtraLarge,
            FullWidth = true
        };
        var parameters = new DialogParameters<TmdlViewerDialog>
        {
            { x => x.Title, "TMDL — " + Column!.Name },
            { x => x.Value, _tmdlContent }
        };
        var dialog = await DialogService.ShowAsync<TmdlViewerDialog>("TMDL Editor", parameters, options);
        var result = await dialog.Result;
        // The null-conditional comparison treats a missing result like a cancel. A confirmed
        // result replaces the text and applies it at once.
        if (result?.Canceled == false && result.Data is string saved)
        {
            _tmdlContent = saved;
            await ApplyTmdl();
        }
    }

    private string GetTmdlContent()
    {
        return ModelService.SerializeObjectToTmdl(Column!);
    }

    /// <summary>
    /// Re-serializes only when switching into TMDL from another mode. Leaving TMDL keeps its
    /// unsaved text, but entering again rebuilds the text from the column.
    /// </summary>
    private void OnViewModeChanged(string mode)
    {
        if (mode == "TMDL" && _viewMode != "TMDL")
        {
            _tmdlContent = GetTmdlContent();
            _tmdlOriginal = _tmdlContent;
            _tmdlDirty = false;
            _tmdlError = null;
        }
        _viewMode = mode;
    }

    private void OnTmdlChanged(string value)
    {
        _tmdlContent = value;
        _tmdlDirty = _tmdlContent != _tmdlOriginal;
        _tmdlError = null;
    }

    /// <summary>
    /// On failure, the edited text and dirty flag are kept so the user can correct them. On success
    /// the baseline is reset, form fields are reloaded from the updated column, and the model is
    /// saved.
    /// </summary>
    private async Task ApplyTmdl()
    {
        var result = ModelService.ApplyTmdlToObject(Column!, _tmdlContent);
        if (!result.Success)
        {
            _tmdlError = result.Error;
            Notifications.Add("TMDL error: " + result.Error, Severity.Error);
            return;
        }

        _tmdlError = null;
        _tmdlOriginal = _tmdlContent;
        _tmdlDirty = false;

        // Reload form fields from the updated object
        LoadFromColumn();

        await SaveToDisk();
    }

    /// <summary>
    /// Rebuilds the text from the column's current state, so it includes any form edits made since
    /// the TMDL view was last opened.
    /// </summary>
    private void DiscardTmdl()
    {
        _tmdlContent = GetTmdlContent();
        _tmdlOriginal = _tmdlContent;
        _tmdlDirty = false;
        _tmdlError = null;
    }
}
