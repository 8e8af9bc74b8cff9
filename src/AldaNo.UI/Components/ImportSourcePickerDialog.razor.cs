/*
 * Builds a MudBlazor dialog by hand in BuildRenderTree, and the view depends on _selected. With no
 * source chosen, the dialog lists the active environment's eligible data sources and offers New
 * Connection. Once a source is chosen, it shows that source, any listing error and a select of its
 * tables. OnInitialized fills _connections through LoadConnections. Clicking a tile, or finishing
 * NewConnectionAsync, calls SelectAsync, which asks the connector for tables and preselects one
 * through MatchingTable. Back returns to the list, Submit closes the dialog with a Choice record
 * and Cancel closes it as canceled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using AldaNo.Core.Connectors;
using AldaNo.Core.Helpers;
using AldaNo.Core.Models;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Interfaces;
using AldaNo.UI.Services;
using DialogOptions = MudBlazor.DialogOptions;

namespace AldaNo.UI.Components;

/// <summary>
/// Chooses where an Import table's data comes from when a Direct Lake on OneLake table is switched back
/// to Import: pick a data source of the active environment, or create a connection first, then pick the
/// source table. Listing the tables also shows whether the connection works; a failure is shown on the
/// dialog rather than closing it.
///
/// Closes with (connection name, connection, schema, table).
/// </summary>
public class ImportSourcePickerDialog : ComponentBase
{
    private const string StorageIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M2 20h20v-4H2v4zm2-3h2v2H4v-2zM2 4v4h20V4H2zm4 3H4V5h2v2zm-4 7h20v-4H2v4zm2-3h2v2H4v-2z\"/>";
    private const string ChevronIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M10 6L8.59 7.41 13.17 12l-4.58 4.59L10 18l6-6z\"/>";
    private const string AddIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 13h-6v6h-2v-6H5v-2h6V5h2v6h6v2z\"/>";

    /// <summary>
    /// Supplied by the MudBlazor dialog host, so this component must be shown through
    /// IDialogService for Submit and Cancel to work.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
    [Parameter, EditorRequired] public string TableName { get; set; } = "";

    /// <summary>The entity the table reads, used to preselect the matching source table.</summary>
    [Parameter, EditorRequired] public string EntityName { get; set; } = "";
    /// <summary>
    /// When this is null, MatchingTable and Submit both treat the schema as dbo.
    /// </summary>
    [Parameter] public string? EntitySchema { get; set; }

    [Inject] private DebugLogService DebugLogService { get; set; } = null!;
    [Inject] private NotificationService Notifications { get; set; } = null!;
    [Inject] private IDialogService DialogService { get; set; } = null!;
    [Inject] private ICredentialService CredentialService { get; set; } = null!;
    [Inject] private ConnectorRegistry ConnectorRegistry { get; set; } = null!;
    [Inject] private IEnvironmentService EnvironmentService { get; set; } = null!;
    [Inject] private ModelSessionService SessionService { get; set; } = null!;

    /// <summary>
    /// Each entry pairs the key from the environment's DataSources dictionary with its connection,
    /// sorted by that key case-insensitively.
    /// </summary>
    private List<(string Name, DataSourceConnection Connection)> _connections = new();
    /// <summary>
    /// Null shows the list of sources; a value shows the table picker for that source and is half
    /// of what enables Switch to Import.
    /// </summary>
    private (string Name, DataSourceConnection Connection)? _selected;
    /// <summary>
    /// Replaced by each SelectAsync call; _table is always one of these instances or null.
    /// </summary>
    private List<TableSchema> _tables = new();
    private TableSchema? _table;

    /// <summary>
    /// True while the connector lists tables; it disables both Change and the table select until
    /// the listing ends.
    /// </summary>
    private bool _loadingTables;
    /// <summary>
    /// Holds the message from the last failed listing; SelectAsync and Back both clear it.
    /// </summary>
    private string? _error;

    /// <summary>
    /// Sequence numbers are fixed per call site, as Blazor's diffing expects. Inside the foreach
    /// loops, the same numbers repeat for every item.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddComponentParameter(1, "Class", "consistent-dialog");
        builder.AddAttribute(2, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenComponent<MudText>(3);
            title.AddComponentParameter(4, "Typo", Typo.h6);
            title.AddAttribute(5, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(6, "Choose a Data Source for '");
                text.AddContent(7, TableName);
                text.AddContent(8, "'");
            }));
            title.CloseComponent();
        }));
        builder.AddAttribute(9, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenElement(10, "div");
            content.AddAttribute(11, "class", "import-source-picker");

            // The pattern binds the selected tuple when _selected has a value, so the else branch
            // can use selected without further null checks.
            if (_selected is not { } selected)
            {
                content.OpenComponent<MudText>(13);
                content.AddComponentParameter(14, "Typo", Typo.body2);
                content.AddComponentParameter(15, "Color", Color.Secondary);
                content.AddAttribute(16, "ChildContent", (RenderFragment)(text =>
                    text.AddContent(17, "Direct Lake on OneLake has no query to turn back into Import. Choose where the Import data comes from.")));
                content.CloseComponent();

                content.OpenElement(18, "div");
                content.AddAttribute(19, "class", "sm-choice-list");
                foreach (var (name, connection) in _connections)
                {
                    content.OpenElement(21, "div");
                    content.AddAttribute(22, "class", "sm-tile sm-tile-click sm-choice");
                    // The foreach deconstruction gives fresh variables each pass, so every tile's
                    // callback selects its own source.
                    content.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectAsync(name, connection)));

                    content.OpenComponent<MudIcon>(25);
                    content.AddComponentParameter(26, "Icon", StorageIcon);
                    content.AddComponentParameter(27, "Size", Size.Small);
                    content.AddComponentParameter(28, "Class", "sm-tile-icon");
                    content.CloseComponent();

                    content.OpenElement(30, "div");
                    content.AddAttribute(31, "class", "sm-tile-details");
                    content.OpenElement(33, "div");
                    content.AddAttribute(34, "class", "sm-tile-name");
                    content.AddContent(36, name);
                    content.CloseElement();
                    content.OpenElement(38, "div");
                    content.AddAttribute(39, "class", "sm-muted");
                    // Falls back to the raw ConnectorType string when the registry has no
                    // connector of that type.
                    content.AddContent(41, ConnectorRegistry.Get(connection.ConnectorType)?.DisplayName ?? connection.ConnectorType);
                    content.CloseElement();
                    content.CloseElement();

                    content.OpenComponent<MudIcon>(43);
                    content.AddComponentParameter(44, "Icon", ChevronIcon);
                    content.AddComponentParameter(45, "Size", Size.Small);
                    content.AddComponentParameter(46, "Class", "sm-tile-chevron");
                    content.CloseComponent();

                    content.CloseElement();
                }

                // This message renders inside the empty choice list, while the New Connection
                // button still appears below it.
                if (_connections.Count == 0)
                    content.AddMarkupContent(47, "<div class=\"sm-muted\">No data sources in Environments can be used for Import tables yet.</div>");
                content.CloseElement();

                content.OpenComponent<MudButton>(48);
                content.AddComponentParameter(49, "Variant", Variant.Outlined);
                content.AddComponentParameter(50, "StartIcon", AddIcon);
                content.AddComponentParameter(51, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, NewConnectionAsync));
                content.AddComponentParameter(52, "Class", "align-self-start");
                content.AddAttribute(53, "ChildContent", (RenderFragment)(text => text.AddContent(54, "New Connection")));
                content.CloseComponent();
            }
            else
            {
                content.OpenElement(55, "div");
                content.AddAttribute(56, "class", "sm-tile");

                content.OpenComponent<MudIcon>(58);
                content.AddComponentParameter(59, "Icon", StorageIcon);
                content.AddComponentParameter(60, "Size", Size.Small);
                content.AddComponentParameter(61, "Class", "sm-tile-icon");
                content.CloseComponent();

                content.OpenElement(63, "div");
                content.AddAttribute(64, "class", "sm-tile-details");
                content.OpenElement(66, "div");
                content.AddAttribute(67, "class", "sm-tile-name");
                content.AddContent(69, selected.Name);
                content.CloseElement();
                content.OpenElement(71, "div");
                content.AddAttribute(72, "class", "sm-muted");
                content.AddContent(74, ConnectorRegistry.Get(selected.Connection.ConnectorType)?.DisplayName ?? selected.Connection.ConnectorType);
                content.CloseElement();
                content.CloseElement();

                content.OpenComponent<MudButton>(76);
                content.AddComponentParameter(77, "Size", Size.Small);
                content.AddComponentParameter(78, "Variant", Variant.Outlined);
                content.AddComponentParameter(79, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Back));
                // Blocks going back while a listing is still running.
                content.AddComponentParameter(80, "Disabled", _loadingTables);
                content.AddAttribute(81, "ChildContent", (RenderFragment)(text => text.AddContent(82, "Change")));
                content.CloseComponent();

                content.CloseElement();

                // Shown above the select, which still renders with no items after a failure, so
                // the user can pick Change or try another source.
                if (_error != null)
                {
                    content.OpenComponent<MudAlert>(83);
                    content.AddComponentParameter(84, "Severity", Severity.Error);
                    content.AddComponentParameter(85, "Dense", true);
                    content.AddAttribute(86, "ChildContent", (RenderFragment)(text => text.AddContent(87, _error)));
                    content.CloseComponent();
                }

                content.OpenComponent<MudSelect<TableSchema>>(88);
                content.AddComponentParameter(89, "Label", "Source table");
                content.AddComponentParameter(90, "Value", _table);
                // An EventCallback bound to this component triggers a rerender, which updates the
                // Disabled state of Switch to Import.
                content.AddComponentParameter(91, "ValueChanged", EventCallback.Factory.Create<TableSchema>(this, (TableSchema t) => { _table = t; }));
                content.AddComponentParameter(92, "Variant", Variant.Filled);
                content.AddComponentParameter(93, "Margin", Margin.Dense);
                content.AddComponentParameter(94, "Disabled", _loadingTables);
                // Uses the same schema.name format as the items, so the closed select shows the
                // same text as the chosen entry.
                content.AddComponentParameter(95, "ToStringFunc", new Func<TableSchema?, string>(t => t == null ? "" : Display(t)));
                content.AddComponentParameter(96, "HelperText", _loadingTables ? "Loading tables..." : null);
                content.AddAttribute(97, "ChildContent", (RenderFragment)(items =>
                {
                    // Items carry the TableSchema instances from _tables, which includes the one
                    // MatchingTable preselected.
                    foreach (var table in _tables)
                    {
                        items.OpenComponent<MudSelectItem<TableSchema>>(98);
                        items.AddComponentParameter(99, "Value", table);
                        items.AddAttribute(100, "ChildContent", (RenderFragment)(text => text.AddContent(101, Display(table))));
                        items.CloseComponent();
                    }
                }));
                content.CloseComponent();
            }

            content.CloseElement();
        }));
        builder.AddAttribute(102, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(103);
            actions.AddComponentParameter(104, "Variant", Variant.Outlined);
            actions.AddComponentParameter(105, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            actions.AddAttribute(106, "ChildContent", (RenderFragment)(text => text.AddContent(107, "Cancel")));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(109);
            actions.AddComponentParameter(110, "Color", Color.Primary);
            actions.AddComponentParameter(111, "Variant", Variant.Filled);
            actions.AddComponentParameter(112, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Submit));
            // Requires both a source and a table; Submit checks the same condition again.
            actions.AddComponentParameter(113, "Disabled", !_selected.HasValue || _table == null);
            actions.AddAttribute(114, "ChildContent", (RenderFragment)(text => text.AddContent(115, "Switch to Import")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Sources are read once per dialog instance; NewConnectionAsync reloads them after adding one.
    /// </summary>
    protected override void OnInitialized()
    {
        LoadConnections();
    }

    private void LoadConnections()
    {
        // With no active model or no active environment, _connections becomes empty and the
        // no-sources message shows.
        var model = SessionService.ActiveModel;
        var active = model == null ? null : EnvironmentService.GetActiveEnvironment(model);

        // Only the connectors whose M navigates by schema and table, so every source listed can be rebuilt
        // into the expression this is going to write.
        _connections = (active?.DataSources ?? new Dictionary<string, DataSourceConnection>())
            .Where(kv => ImportPartitionMBuilder.NavigatesBySchemaAndTable(kv.Value.ConnectorType))
            .Select(kv => (kv.Key, kv.Value))
            .OrderBy(c => c.Item1, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Shows a table as schema.name, or just its name when it has no schema.</summary>
    private static string Display(TableSchema table) =>
        string.IsNullOrEmpty(table.SchemaName) ? table.Name : $"{table.SchemaName}.{table.Name}";

    /// <summary>
    /// Resets all table-related state before listing, so a previous source's tables, choice or
    /// error never carry over.
    /// </summary>
    private async Task SelectAsync(string name, DataSourceConnection connection)
    {
        _selected = (name, connection);
        _tables.Clear();
        _table = null;
        _error = null;
        _loadingTables = true;
        // Renders the tile and loading state before the connector call. This matters when
        // NewConnectionAsync calls this method, because that handler gets no automatic render
        // between its own awaits.
        StateHasChanged();

        try
        {
            // An unknown connector type is turned into an exception, so it is shown on the dialog
            // like any other listing failure.
            var connector = ConnectorRegistry.Get(connection.ConnectorType)
                ?? throw new InvalidOperationException($"Unknown connector type '{connection.ConnectorType}'.");

            // The connector receives the properties after Hydrate has processed them with the
            // connection's CredentialKey, not the stored properties as they are.
            var properties = ConnectionSecretVault.Hydrate(connection.Properties, connection.CredentialKey, CredentialService);
            var tables = await connector.GetTablesAsync(new ConnectorConfig(connection.ConnectorType, properties));

            // Orders tables by schema, then name, both case-insensitively. StringComparer sorts a
            // null schema before any other schema.
            _tables = tables.OrderBy(t => t.SchemaName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToList();
            // Null when no table has the entity's name, which leaves the select empty and Switch
            // to Import disabled.
            _table = MatchingTable();
        }
        catch (Exception ex)
        {
            // The debug log gets the full exception text, while the dialog shows only its message.
            DebugLogService.LogError("ImportSourcePicker", $"Couldn't list tables in '{name}': {ex.Message}", ex.ToString());
            _error = $"Couldn't list the tables in '{name}': {ex.Message}";
        }
        finally
        {
            // Runs on both success and failure, so the Change button and the select are always
            // enabled again afterwards.
            _loadingTables = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Preselects the source table with the entity's name, preferring the one in the entity's schema
    /// (dbo when it has none). Schema and name are matched case-insensitively.
    /// </summary>
    private TableSchema? MatchingTable()
    {
        // Example: EntityName Sales with no EntitySchema, and tables dbo.sales and stg.Sales. The
        // first search matches dbo.sales. With EntitySchema stg, it matches stg.Sales instead. If
        // neither search finds a match, the second search takes the first table by name in sorted
        // order, whatever its schema.
        return _tables.FirstOrDefault(t =>
                string.Equals(t.Name, EntityName, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(t.SchemaName, EntitySchema ?? "dbo", StringComparison.OrdinalIgnoreCase))
            ?? _tables.FirstOrDefault(t => string.Equals(t.Name, EntityName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Runs the connector wizard, asks for a name for the new source, adds it to the active environment
    /// and selects it. Sources that can't be navigated by schema and table are refused.
    /// </summary>
    private async Task NewConnectionAsync()
    {
        // Without an active model there is no environment to add to, so the method returns without
        // telling the user.
        var model = SessionService.ActiveModel;
        if (model == null) return;

        try
        {
            var wizard = await DialogService.ShowAsync<ConnectorWizard>("Add Data Source", new DialogOptions
            {
                MaxWidth = MaxWidth.Small,
                FullWidth = true
            });
            var wizardResult = await wizard.Result;
            // Ends quietly when the wizard is canceled or returns something other than a
            // ConnectorConfig, and nothing has been added yet.
            if (wizardResult == null || wizardResult.Canceled || wizardResult.Data is not ConnectorConfig config)
                return;

            // Applies the same filter as LoadConnections; otherwise the new source would be saved
            // but never appear in the list.
            if (!ImportPartitionMBuilder.NavigatesBySchemaAndTable(config.ConnectorType))
            {
                var displayName = ConnectorRegistry.Get(config.ConnectorType)?.DisplayName ?? config.ConnectorType;
                Notifications.Add($"{displayName} can't be used for this table. Choose a SQL-based source, such as SQL Server or a Fabric Warehouse or Lakehouse.", Severity.Warning);
                return;
            }

            // The suggested name is the first of Database, Server or SqlEndpoint that is present,
            // and the connector type when none are.
            var suggested = config.GetProperty("Database")
                           ?? config.GetProperty("Server")
                           ?? config.GetProperty("SqlEndpoint")
                           ?? config.ConnectorType;

            var name = await DialogService.ShowAsync<ConnectionNameDialog>("Connection Name",
                new DialogParameters<ConnectionNameDialog> { { x => x.SuggestedName, suggested } },
                new DialogOptions { MaxWidth = MaxWidth.ExtraSmall, FullWidth = true });
            var nameResult = await name.Result;
            if (nameResult == null || nameResult.Canceled || nameResult.Data is not string entered)
                return;

            // A blank entry falls back to the suggestion, and a typed entry is trimmed. UniqueName
            // then makes sure the name doesn't clash with an existing source.
            var unique = UniqueName(string.IsNullOrWhiteSpace(entered) ? suggested : entered.Trim());
            EnvironmentService.AddDataSource(model, unique, config.ConnectorType, config.Properties);
            // Flags the model as changed, since the environment now holds a new data source.
            SessionService.MarkDirty(model.Id, true);

            // Reloads the list so the new source is present, and so it goes through the same
            // filter and ordering.
            LoadConnections();

            // FirstOrDefault on a tuple list yields a default tuple with a null Connection when
            // nothing matches; the null check below handles that case.
            var created = _connections.FirstOrDefault(c => c.Item1 == unique);
            // Goes straight to the table picker and lists the new source's tables. SelectAsync
            // catches its own errors.
            if (created.Connection != null) await SelectAsync(created.Item1, created.Item2);
        }
        catch (Exception ex)
        {
            // Covers failures in the wizard, the name dialog or AddDataSource, and reports them as
            // a notification instead of on the dialog.
            DebugLogService.LogError("ImportSourcePicker", $"Adding a connection failed: {ex.Message}", ex.ToString());
            Notifications.Add($"Couldn't add the connection: {ex.Message}", Severity.Error);
        }
    }

    /// <summary>Appends " (2)", " (3)", ... until the name is not yet used by a data source of the model.</summary>
    private string UniqueName(string desired)
    {
        // Compares names case-insensitively; without an active model the set is empty, so the
        // desired name is returned unchanged.
        var all = new HashSet<string>(
            SessionService.ActiveModel is { } model ? EnvironmentService.GetAllDataSourceIds(model) : Array.Empty<string>(),
            StringComparer.OrdinalIgnoreCase);

        if (!all.Contains(desired)) return desired;

        // Example: with Sales and Sales (2) already taken, desired Sales skips 2 and returns Sales
        // (3).
        var i = 2;
        while (all.Contains($"{desired} ({i})")) i++;
        return $"{desired} ({i})";
    }

    /// <summary>
    /// Leaves _tables as they are, because the list view doesn't show them and the next SelectAsync
    /// clears them.
    /// </summary>
    private void Back()
    {
        _selected = null;
        _table = null;
        _error = null;
    }

    private void Submit()
    {
        // Mirrors the Disabled condition of Switch to Import, in case this is called without both
        // choices made.
        if (_selected is not { } selected || _table == null) return;

        // A table with no schema is reported as dbo, the same default MatchingTable assumes.
        MudDialog.Close(DialogResult.Ok(new Choice(selected.Name, selected.Connection, _table.SchemaName ?? "dbo", _table.Name)));
    }

    /// <summary>
    /// Closes with a canceled result, so the caller gets no Choice.
    /// </summary>
    private void Cancel() => MudDialog.Cancel();

    /// <summary>
    /// This is the dialog's result data, returned only through DialogResult.Ok in Submit.
    /// </summary>
    public sealed record Choice(string ConnectionName, DataSourceConnection Connection, string Schema, string Table);
}
