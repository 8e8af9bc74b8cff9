/*
 * Gathers problems about the active model from three sources into one list and shows them grouped
 * by object type: schema validation results, measure evaluation errors from the health service,
 * and the error-level findings of the last best-practice report. RefreshProblems rebuilds the
 * combined list and the severity counts, then calls ApplyFilters, which rebuilds the filtered and
 * grouped lists that BuildRenderTree reads. Service events, the Refresh button and OnInitialized
 * all drive RefreshProblems, and the validation results are cached so that BPA and health events
 * can recombine without validating again. Clicking an item only raises OnProblemSelected; the
 * parent decides what to do with the issue.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using AldaNo.Core.Models;
using AldaNo.Core.Services;

namespace AldaNo.UI.Components.Problems;

/// <summary>
/// Problems panel showing validation issues, BPA warnings, and errors.
/// </summary>
public class ProblemsPanel : Microsoft.AspNetCore.Components.ComponentBase, IDisposable
{
    /// <summary>
    /// SessionService supplies the active model and the SessionChanged event. The health and BPA
    /// services raise the other two events the panel listens to, and ValidationService is only
    /// called on demand from RefreshProblems.
    /// </summary>
    [Inject] private ModelSessionService SessionService { get; set; } = null!;
    [Inject] private BestPracticeAnalyzerService BpaService { get; set; } = null!;
    [Inject] private MeasureHealthService HealthService { get; set; } = null!;
    [Inject] private DaxValidationService ValidationService { get; set; } = null!;

    /// <summary>
    /// Receives the clicked issue unchanged. The panel does no navigation of its own.
    /// </summary>
    [Parameter] public EventCallback<ModelValidationIssue> OnProblemSelected { get; set; }

    /// <summary>
    /// Combined list from the last refresh, before any filtering. The count chips are computed from
    /// this list, so they ignore the severity checkboxes and the filter text.
    /// </summary>
    private IReadOnlyList<ModelValidationIssue> _issues = Array.Empty<ModelValidationIssue>();
    /// <summary>
    /// The subset that passes the severity flags and the text filter. Whether it is empty decides
    /// if the "No problems detected" placeholder is shown, even when _issues is not empty.
    /// </summary>
    private List<ModelValidationIssue> _filteredIssues = [];
    /// <summary>
    /// Holds a deferred GroupBy over _filteredIssues, so it is enumerated again at each render.
    /// Groups come out in the order in which their first issue appears in the filtered list.
    /// </summary>
    private IEnumerable<IGrouping<string, ModelValidationIssue>> _groupedIssues = Array.Empty<IGrouping<string, ModelValidationIssue>>();
    /// <summary>
    /// Object types whose groups are open. RefreshProblems replaces the set with every type
    /// present, so any refresh reopens groups the user had collapsed.
    /// </summary>
    private HashSet<string> _expandedGroups = [];
    private int _errorCount;
    private int _warningCount;
    private int _infoCount;

    private bool _showFilters;
    private bool _showErrors = true;
    private bool _showWarnings = true;
    private bool _showInfo = true;
    private string _filterText = "";

    /// <summary>
    /// The markup is built by hand with fixed sequence numbers so the renderer can match frames
    /// between renders. Frames inside the loops reuse the same numbers on each iteration. A new
    /// frame needs its own unused number.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "problems-panel");

        // Toolbar
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "problems-toolbar");

        builder.OpenComponent<MudButtonGroup>(4);
        builder.AddComponentParameter(5, "Variant", Variant.Text);
        builder.AddComponentParameter(6, "Size", Size.Small);
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(toolbar =>
        {
            toolbar.OpenComponent<MudButton>(8);
            toolbar.AddComponentParameter(9, "StartIcon", Icons.Material.Filled.Refresh);
            // Calls RefreshProblems with its default argument, so schema validation runs again
            // rather than reusing the cache. An EventCallback created with this component as
            // receiver re-renders it after the handler returns.
            toolbar.AddComponentParameter(10, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RefreshProblems()));
            toolbar.AddAttribute(11, "ChildContent", (RenderFragment)(content => content.AddContent(12, "Refresh")));
            toolbar.CloseComponent();

            toolbar.OpenComponent<MudButton>(13);
            toolbar.AddComponentParameter(14, "StartIcon", Icons.Material.Filled.FilterList);
            // ToggleFilters only flips a flag; the re-render triggered by the EventCallback shows
            // or hides the filter row.
            toolbar.AddComponentParameter(15, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleFilters));
            toolbar.AddAttribute(16, "ChildContent", (RenderFragment)(content => content.AddContent(17, "Filter")));
            toolbar.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudSpacer>(18);
        builder.CloseComponent();

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "problem-counts");

        // The three chips show totals over the unfiltered list. For example, with 3 errors and the
        // Errors box unchecked, this chip still shows 3.
        builder.OpenComponent<MudChip<string>>(21);
        builder.AddComponentParameter(22, "Size", (Size?)Size.Small);
        builder.AddComponentParameter(23, "Color", (Color?)Color.Error);
        builder.AddComponentParameter(24, "Class", "count-chip");
        builder.AddAttribute(25, "ChildContent", (RenderFragment)(chip =>
        {
            chip.OpenComponent<MudIcon>(26);
            chip.AddComponentParameter(27, "Icon", Icons.Material.Filled.Error);
            chip.AddComponentParameter(28, "Size", Size.Small);
            chip.AddComponentParameter(29, "Class", "mr-1");
            chip.CloseComponent();
            chip.AddContent(30, _errorCount);
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudChip<string>>(31);
        builder.AddComponentParameter(32, "Size", (Size?)Size.Small);
        builder.AddComponentParameter(33, "Color", (Color?)Color.Warning);
        builder.AddComponentParameter(34, "Class", "count-chip");
        builder.AddAttribute(35, "ChildContent", (RenderFragment)(chip =>
        {
            chip.OpenComponent<MudIcon>(36);
            chip.AddComponentParameter(37, "Icon", Icons.Material.Filled.Warning);
            chip.AddComponentParameter(38, "Size", Size.Small);
            chip.AddComponentParameter(39, "Class", "mr-1");
            chip.CloseComponent();
            chip.AddContent(40, _warningCount);
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudChip<string>>(41);
        builder.AddComponentParameter(42, "Size", (Size?)Size.Small);
        builder.AddComponentParameter(43, "Color", (Color?)Color.Info);
        builder.AddComponentParameter(44, "Class", "count-chip");
        builder.AddAttribute(45, "ChildContent", (RenderFragment)(chip =>
        {
            chip.OpenComponent<MudIcon>(46);
            chip.AddComponentParameter(47, "Icon", Icons.Material.Filled.Info);
            chip.AddComponentParameter(48, "Size", Size.Small);
            chip.AddComponentParameter(49, "Class", "mr-1");
            chip.CloseComponent();
            chip.AddContent(50, _infoCount);
        }));
        builder.CloseComponent();

        builder.CloseElement(); // problem-counts
        builder.CloseElement(); // problems-toolbar

        // Filters
        if (_showFilters)
        {
            builder.OpenElement(51, "div");
            builder.AddAttribute(52, "class", "problems-filters");

            builder.OpenComponent<MudCheckBox<bool>>(53);
            builder.AddComponentParameter(54, "Label", "Errors");
            builder.AddComponentParameter(55, "Color", Color.Error);
            builder.AddComponentParameter(56, "Dense", true);
            builder.AddComponentParameter(57, "Value", _showErrors);
            // Each checkbox handler stores the new flag and then recomputes the filtered and
            // grouped lists before the re-render.
            builder.AddComponentParameter(58, "ValueChanged", EventCallback.Factory.Create<bool>(this, (bool value) =>
            {
                _showErrors = value;
                ApplyFilters();
            }));
            builder.CloseComponent();

            builder.OpenComponent<MudCheckBox<bool>>(59);
            builder.AddComponentParameter(60, "Label", "Warnings");
            builder.AddComponentParameter(61, "Color", Color.Warning);
            builder.AddComponentParameter(62, "Dense", true);
            builder.AddComponentParameter(63, "Value", _showWarnings);
            builder.AddComponentParameter(64, "ValueChanged", EventCallback.Factory.Create<bool>(this, (bool value) =>
            {
                _showWarnings = value;
                ApplyFilters();
            }));
            builder.CloseComponent();

            builder.OpenComponent<MudCheckBox<bool>>(65);
            builder.AddComponentParameter(66, "Label", "Info");
            builder.AddComponentParameter(67, "Color", Color.Info);
            builder.AddComponentParameter(68, "Dense", true);
            builder.AddComponentParameter(69, "Value", _showInfo);
            builder.AddComponentParameter(70, "ValueChanged", EventCallback.Factory.Create<bool>(this, (bool value) =>
            {
                _showInfo = value;
                ApplyFilters();
            }));
            builder.CloseComponent();

            builder.OpenComponent<MudTextField<string>>(71);
            builder.AddComponentParameter(72, "Placeholder", "Filter problems...");
            builder.AddComponentParameter(73, "Variant", Variant.Outlined);
            builder.AddComponentParameter(74, "Margin", Margin.Dense);
            builder.AddComponentParameter(75, "Adornment", Adornment.Start);
            builder.AddComponentParameter(76, "AdornmentIcon", Icons.Material.Filled.Search);
            builder.AddComponentParameter(77, "Immediate", true);
            // With Immediate set, TextChanged fires while the user types, so OnFilterChanged
            // filters again on each change. The ValueChanged handler below only stores the text
            // and does not filter.
            builder.AddComponentParameter(78, "TextChanged", EventCallback.Factory.Create<string>(this, OnFilterChanged));
            builder.AddComponentParameter(79, "Class", "filter-input");
            builder.AddComponentParameter(80, "Value", _filterText);
            builder.AddComponentParameter(81, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => _filterText = value));
            builder.CloseComponent();

            builder.CloseElement();
        }

        // Problem list
        builder.OpenElement(82, "div");
        builder.AddAttribute(83, "class", "problems-list");

        // This tests the filtered list. When the filters hide every issue, the placeholder appears
        // while the chips still show non-zero counts.
        if (!_filteredIssues.Any())
        {
            builder.OpenElement(84, "div");
            builder.AddAttribute(85, "class", "no-problems");

            builder.OpenComponent<MudIcon>(86);
            builder.AddComponentParameter(87, "Icon", Icons.Material.Filled.CheckCircle);
            builder.AddComponentParameter(88, "Size", Size.Large);
            builder.AddComponentParameter(89, "Color", Color.Success);
            builder.CloseComponent();

            builder.OpenComponent<MudText>(90);
            builder.AddComponentParameter(91, "Typo", Typo.body1);
            builder.AddComponentParameter(92, "Class", "mt-2");
            builder.AddAttribute(93, "ChildContent", (RenderFragment)(text => text.AddContent(94, "No problems detected")));
            builder.CloseComponent();

            builder.CloseElement();
        }
        else
        {
            foreach (var group in _groupedIssues)
            {
                builder.OpenElement(95, "div");
                builder.AddAttribute(96, "class", "problem-group");

                builder.OpenElement(97, "div");
                builder.AddAttribute(98, "class", "group-header");
                // The lambda captures the foreach variable, which is fresh on each iteration, so
                // each header toggles its own group key.
                builder.AddAttribute(99, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleGroup(group.Key)));

                builder.OpenComponent<MudIcon>(100);
                // The chevron reflects the same set that decides below whether the group's items
                // are rendered.
                builder.AddComponentParameter(101, "Icon", _expandedGroups.Contains(group.Key)
                    ? Icons.Material.Filled.ExpandMore
                    : Icons.Material.Filled.ChevronRight);
                builder.AddComponentParameter(102, "Size", Size.Small);
                builder.AddComponentParameter(103, "Class", "mr-1");
                builder.CloseComponent();

                builder.OpenComponent<MudIcon>(104);
                builder.AddComponentParameter(105, "Icon", GetGroupIcon(group.Key));
                builder.AddComponentParameter(106, "Size", Size.Small);
                builder.AddComponentParameter(107, "Class", "mr-2");
                builder.CloseComponent();

                builder.OpenElement(108, "span");
                builder.AddContent(109, group.Key);
                builder.CloseElement();

                builder.OpenComponent<MudChip<string>>(110);
                builder.AddComponentParameter(111, "Size", (Size?)Size.Small);
                builder.AddComponentParameter(112, "Class", "ml-2");
                // Counts only the issues in this group that passed the filters.
                builder.AddAttribute(113, "ChildContent", (RenderFragment)(chip => chip.AddContent(114, group.Count())));
                builder.CloseComponent();

                builder.CloseElement(); // group-header

                if (_expandedGroups.Contains(group.Key))
                {
                    foreach (var issue in group)
                    {
                        builder.OpenElement(115, "div");
                        // The severity class selects the coloured left border and message colour
                        // defined in PanelStyles.
                        builder.AddAttribute(116, "class", "problem-item " + GetSeverityClass(issue.Severity));
                        // Captures this iteration's issue, so each row passes its own issue to
                        // NavigateToProblem.
                        builder.AddAttribute(117, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NavigateToProblem(issue)));

                        builder.OpenComponent<MudIcon>(118);
                        builder.AddComponentParameter(119, "Icon", GetSeverityIcon(issue.Severity));
                        builder.AddComponentParameter(120, "Size", Size.Small);
                        builder.AddComponentParameter(121, "Color", GetSeverityColor(issue.Severity));
                        builder.AddComponentParameter(122, "Class", "mr-2");
                        builder.CloseComponent();

                        builder.OpenElement(123, "div");
                        builder.AddAttribute(124, "class", "problem-content");

                        builder.OpenElement(125, "span");
                        builder.AddAttribute(126, "class", "problem-message");
                        builder.AddContent(127, issue.Message);
                        builder.CloseElement();

                        // The location is shown only when a line is present. Measure evaluation
                        // and BPA issues are built with null line and column, so they never show
                        // one.
                        if (issue.Line.HasValue)
                        {
                            builder.OpenElement(128, "span");
                            builder.AddAttribute(129, "class", "problem-location");
                            builder.AddContent(130, "[");
                            builder.AddContent(131, issue.Line);
                            builder.AddContent(132, ":");
                            builder.AddContent(133, issue.Column);
                            builder.AddContent(134, "]");
                            builder.CloseElement();
                        }

                        builder.OpenElement(135, "span");
                        builder.AddAttribute(136, "class", "problem-path");
                        builder.AddContent(137, issue.ObjectPath);
                        builder.CloseElement();

                        builder.OpenElement(138, "span");
                        builder.AddAttribute(139, "class", "problem-code");
                        builder.AddContent(140, issue.Code);
                        builder.CloseElement();

                        builder.CloseElement(); // problem-content
                        builder.CloseElement(); // problem-item
                    }
                }

                builder.CloseElement(); // problem-group
            }
        }

        builder.CloseElement(); // problems-list
        builder.CloseElement(); // problems-panel

        // The style block is emitted as a markup frame at every render, after the panel's closing
        // tag. Its class names must match those set in BuildRenderTree and returned by
        // GetSeverityClass.
        builder.AddMarkupContent(141, PanelStyles);
    }

    /// <summary>
    /// Only error and warning have a rule for the message colour, so info messages keep the default
    /// text colour and differ only in icon and border.
    /// </summary>
    private const string PanelStyles = """
        <style>
            .problems-panel {
                display: flex;
                flex-direction: column;
                height: 100%;
                background-color: var(--mud-palette-surface);
            }

            .problems-toolbar {
                display: flex;
                align-items: center;
                padding: 4px 8px;
                border-bottom: 1px solid var(--mud-palette-lines-default);
            }

            .problem-counts {
                display: flex;
                gap: 8px;
            }

            .count-chip {
                font-size: 12px;
            }

            .problems-filters {
                display: flex;
                align-items: center;
                gap: 16px;
                padding: 8px 12px;
                border-bottom: 1px solid var(--mud-palette-lines-default);
                background-color: var(--mud-palette-background);
            }

            .filter-input {
                max-width: 200px;
            }

            .problems-list {
                flex: 1;
                overflow-y: auto;
                padding: 4px 0;
            }

            .no-problems {
                display: flex;
                flex-direction: column;
                align-items: center;
                justify-content: center;
                height: 100%;
                color: var(--mud-palette-text-secondary);
            }

            .problem-group {
                margin-bottom: 4px;
            }

            .group-header {
                display: flex;
                align-items: center;
                padding: 6px 12px;
                font-weight: 500;
                cursor: pointer;
                background-color: var(--mud-palette-background);
            }

            .group-header:hover {
                background-color: var(--mud-palette-action-default-hover);
            }

            .problem-item {
                display: flex;
                align-items: flex-start;
                padding: 6px 12px 6px 32px;
                cursor: pointer;
                border-left: 2px solid transparent;
            }

            .problem-item:hover {
                background-color: var(--mud-palette-action-default-hover);
            }

            .problem-item.severity-error {
                border-left-color: var(--mud-palette-error);
            }

            .problem-item.severity-warning {
                border-left-color: var(--mud-palette-warning);
            }

            .problem-item.severity-info {
                border-left-color: var(--mud-palette-info);
            }

            .problem-content {
                display: flex;
                flex-wrap: wrap;
                align-items: center;
                gap: 8px;
                flex: 1;
                min-width: 0;
            }

            .problem-message {
                flex: 1;
                min-width: 200px;
            }

            .problem-location {
                font-size: 11px;
                color: var(--mud-palette-text-secondary);
                font-family: monospace;
            }

            .problem-path {
                font-size: 11px;
                color: var(--mud-palette-text-secondary);
            }

            .problem-code {
                font-size: 10px;
                color: var(--mud-palette-text-secondary);
                padding: 1px 4px;
                background-color: var(--mud-palette-background);
                border-radius: 2px;
            }

            .severity-error .problem-message {
                color: var(--mud-palette-error);
            }

            .severity-warning .problem-message {
                color: var(--mud-palette-warning);
            }
        </style>
        """;

    /// <summary>
    /// Subscribes before the first refresh, and that refresh runs synchronously, so the first
    /// render already has counts and groups.
    /// </summary>
    protected override void OnInitialized()
    {
        SessionService.SessionChanged += OnSessionChanged;
        HealthService.HealthChanged += OnHealthChanged;
        BpaService.ReportUpdated += OnBpaReport;

        RefreshProblems();
    }

    // Cached BPA report so health-only refreshes don't force re-running BPA.
    private BpaReport? _lastBpaReport;
    /// <summary>
    /// Validation results reused by refreshes that pass reuseStaticValidation. A null value means
    /// validation must run on the next refresh whatever the caller asks.
    /// </summary>
    private IReadOnlyList<ModelValidationIssue> _staticIssuesCache = null!;

    /// <summary>
    /// Keeps the report so that later health-only refreshes can include its findings. It recombines
    /// using cached validation, and dispatches StateHasChanged through InvokeAsync because the
    /// event may arrive on a thread outside the renderer's context.
    /// </summary>
    private void OnBpaReport(BpaReport report)
    {
        _lastBpaReport = report;
        RefreshProblems(reuseStaticValidation: true);
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Clearing the cache matters even though this refresh validates anyway. If there is no active
    /// model, RefreshProblems returns early without touching the cache, and the null makes the next
    /// reusing refresh validate the new schema. The stored BPA report is kept.
    /// </summary>
    private void OnSessionChanged()
    {
        _staticIssuesCache = null!; // force re-validate on schema change
        RefreshProblems();
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Both the model check and the refresh run inside InvokeAsync. An event for a model other than
    /// the active one is ignored; for example, with model A active, a change for model B changes
    /// nothing.
    /// </summary>
    private void OnHealthChanged(Guid modelId)
    {
        InvokeAsync(() =>
        {
            if (SessionService.ActiveModel?.Id != modelId) return;
            // Measure eval health changed — recombine without re-running BPA or re-validation.
            RefreshProblems(reuseStaticValidation: true);
            StateHasChanged();
        });
    }

    /// <summary>
    /// The order matters: validation (fresh or cached) runs first, then health and BPA issues are
    /// appended, then counts and expanded groups are reset, and finally ApplyFilters runs, since it
    /// reads _issues.
    /// </summary>
    private void RefreshProblems(bool reuseStaticValidation = false)
    {
        // With no active model or no TomModel, every list and count is cleared. The validation
        // cache and the expanded set are left as they were.
        if (SessionService.ActiveModel?.TomModel == null)
        {
            _issues = Array.Empty<ModelValidationIssue>();
            _filteredIssues = [];
            _groupedIssues = Array.Empty<IGrouping<string, ModelValidationIssue>>();
            _errorCount = 0;
            _warningCount = 0;
            _infoCount = 0;
            return;
        }

        // Validation also runs when reuse is requested but nothing is cached yet, for example when
        // a BPA report arrives before any successful validation.
        if (!reuseStaticValidation || _staticIssuesCache == null)
        {
            // Run model schema validation
            var validationResult = ValidationService.ValidateModel(SessionService.ActiveModel.TomModel);
            _staticIssuesCache = validationResult.Issues;
        }

        // Add measure evaluation errors from in-memory cache
        var healthIssues = HealthService.GetIssues(SessionService.ActiveModel.Id);
        // Each health issue becomes an Error with code MEASURE-EVAL and object type "Measure", so
        // it joins the Measure group. For example, table Sales and measure Total give the path
        // Tables/Sales/Measures/Total.
        var sessionIssues = healthIssues.Select(i => new ModelValidationIssue(
            ValidationSeverity.Error, "MEASURE-EVAL", i.Error,
            $"Tables/{i.TableName}/Measures/{i.MeasureName}", "Measure", null, null)).ToList();

        // Only Error-severity findings are kept, and the rule id becomes the issue code. With no
        // report yet, this contributes nothing.
        var bpaIssues = (_lastBpaReport?.Findings ?? Array.Empty<BpaFinding>())
            .Where(f => f.Severity == BpaSeverity.Error)
            .Select(f => new ModelValidationIssue(
                ValidationSeverity.Error, f.RuleId, f.Detail, f.ObjectPath, f.ObjectType, null, null));
        // Static issues come first, then measure evaluation, then BPA. This order fixes the order
        // of groups and of items within each group.
        _issues = _staticIssuesCache.Concat(sessionIssues).Concat(bpaIssues).ToList();

        // Each severity is counted in a separate pass, so a severity outside these three would be
        // counted in no chip.
        _errorCount = _issues.Count(i => i.Severity == ValidationSeverity.Error);
        _warningCount = _issues.Count(i => i.Severity == ValidationSeverity.Warning);
        _infoCount = _issues.Count(i => i.Severity == ValidationSeverity.Info);

        // Expand all groups by default
        _expandedGroups = _issues.Select(i => i.ObjectType).Distinct().ToHashSet();

        ApplyFilters();
    }

    /// <summary>
    /// Rebuilds both the filtered list and the grouping from _issues. Callers must set the flags or
    /// text before calling it.
    /// </summary>
    private void ApplyFilters()
    {
        _filteredIssues = _issues
            .Where(i =>
            {
                if (i.Severity == ValidationSeverity.Error && !_showErrors) return false;
                if (i.Severity == ValidationSeverity.Warning && !_showWarnings) return false;
                if (i.Severity == ValidationSeverity.Info && !_showInfo) return false;
                // Whitespace-only text disables the text filter. Otherwise an issue passes if its
                // message or object path contains the text, ignoring case; the code is not
                // searched. For example, "sales" matches the path Tables/Sales/Measures/Total.
                if (!string.IsNullOrWhiteSpace(_filterText) &&
                    !i.Message.Contains(_filterText, StringComparison.OrdinalIgnoreCase) &&
                    !i.ObjectPath.Contains(_filterText, StringComparison.OrdinalIgnoreCase))
                    return false;
                return true;
            })
            .ToList();

        // Grouped by ObjectType, the same key used for _expandedGroups and GetGroupIcon.
        _groupedIssues = _filteredIssues.GroupBy(i => i.ObjectType);
    }

    private void ToggleFilters()
    {
        _showFilters = !_showFilters;
    }

    private void OnFilterChanged(string value)
    {
        _filterText = value;
        ApplyFilters();
    }

    /// <summary>
    /// The change lasts only until the next RefreshProblems, which opens all groups again.
    /// </summary>
    private void ToggleGroup(string groupType)
    {
        if (_expandedGroups.Contains(groupType))
            _expandedGroups.Remove(groupType);
        else
            _expandedGroups.Add(groupType);
    }

    /// <summary>
    /// Hands the issue to the parent through the callback; the panel's own state does not change.
    /// </summary>
    private async Task NavigateToProblem(ModelValidationIssue issue)
    {
        await OnProblemSelected.InvokeAsync(issue);
    }

    /// <summary>
    /// Matches ObjectType strings exactly and with case. Any other type, including those produced
    /// by BPA findings, gets the folder icon.
    /// </summary>
    private static string GetGroupIcon(string groupType)
    {
        return groupType switch
        {
            "Table" => Icons.Material.Filled.TableChart,
            "Measure" => Icons.Material.Filled.Functions,
            "Column" => Icons.Material.Filled.ViewColumn,
            "Relationship" => Icons.Material.Filled.Link,
            "Hierarchy" => Icons.Material.Filled.AccountTree,
            "Role" => Icons.Material.Filled.Security,
            _ => Icons.Material.Filled.Folder
        };
    }

    /// <summary>
    /// The default arm covers Info and any other value, matching GetSeverityColor and
    /// GetSeverityClass.
    /// </summary>
    private static string GetSeverityIcon(ValidationSeverity severity)
    {
        return severity switch
        {
            ValidationSeverity.Error => Icons.Material.Filled.Error,
            ValidationSeverity.Warning => Icons.Material.Filled.Warning,
            _ => Icons.Material.Filled.Info
        };
    }

    private static Color GetSeverityColor(ValidationSeverity severity)
    {
        return severity switch
        {
            ValidationSeverity.Error => Color.Error,
            ValidationSeverity.Warning => Color.Warning,
            _ => Color.Info
        };
    }

    private static string GetSeverityClass(ValidationSeverity severity)
    {
        return severity switch
        {
            ValidationSeverity.Error => "severity-error",
            ValidationSeverity.Warning => "severity-warning",
            _ => "severity-info"
        };
    }

    /// <summary>
    /// Removes the three handlers added in OnInitialized, so the services stop calling into this
    /// component after it is disposed.
    /// </summary>
    public void Dispose()
    {
        SessionService.SessionChanged -= OnSessionChanged;
        HealthService.HealthChanged -= OnHealthChanged;
        BpaService.ReportUpdated -= OnBpaReport;
    }
}
