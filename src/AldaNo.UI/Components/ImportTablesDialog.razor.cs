using BelveFen.TelemetryForge.Desktop;
using Microsoft.AnalysisServices.Tabular;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using AldaNo.Core.Connectors;
using AldaNo.Core.Helpers;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Interfaces;
using AldaNo.UI.Services;

namespace AldaNo.UI.Components;

public partial class ImportTablesDialog
{
    [CascadingParameter] private IMudDialogInstance? MudDialog { get; set; }

    #region Dependencies
    [Inject] private BelveFen.TelemetryForge.Desktop.IFeatureTracker FeatureTracker { get; set; } = default!;
    [Inject] private IDialogService DialogService { get; set; } = null!;
    [Inject] private ISettingsService SettingsService { get; set; } = null!;
    [Inject] private DebugLogService DebugLogService { get; set; } = null!;
    [Inject] private NotificationService Notifications { get; set; } = null!;
    [Inject] private ModelSessionService SessionService { get; set; } = null!;
    [Inject] private ConnectorRegistry ConnectorRegistry { get; set; } = null!;
    #endregion

    #region Parameters
    [Parameter] public string ConnectionId { get; set; } = "";
    [Parameter] public string ConnectionName { get; set; } = "";
    [Parameter] public string ConnectorType { get; set; } = "";
    [Parameter] public Dictionary<string, string> ConnectionProperties { get; set; } = new();
    /// <summary>SecretStore key for the connection's stored credential, if any.</summary>
    [Parameter] public string? CredentialKey { get; set; }
    #endregion

    #region State
    private List<TableSchema> _tables = new();
    private HashSet<string> _selectedTables = new();
    private bool _selectAll = false;
    private bool _isLoading = false;
    private bool _isImporting = false;
    private string? _error = null;
    private ModeType _createMode = ModeType.Import;
    /// <summary>True when the source has a supported Direct Lake target, so that mode is offered.</summary>
    private bool _canDirectLake = false;

    // Web-source import state. Web APIs have no schema, so a table is described by the path under
    // the base URL plus the segment holding the records — the same settings the data source has.
    private bool _isWeb = false;
    private string _webTableName = "";
    private string _webRelativePath = "";
    private string _webResponsePath = "";
    private WebJsonInspection? _webInspection;
    private (string Host, IReadOnlyList<KeyValuePair<string, string>> Query) _webParams;
    private bool _webAuthImportable = true;
    #endregion

    #region Lifecycle
    protected override async Task OnInitializedAsync()
    {
        _isWeb = ConnectorType == "RestApi";

        if (_isWeb)
        {
            // When this is false the Import button stays disabled, but Load columns still works.
            _webAuthImportable = WebSourceParameters.IsImportableAuth(
                ConnectionProperties.GetValueOrDefault("AuthType"));
            _createMode = ModeType.Import;   // M pulls the data; DAX can't call a web API
            return;
        }

        _canDirectLake = DirectLakeHelper.CanImportAsDirectLake(ConnectorType, ConnectionProperties);
        var preferred = DefaultImportModeAnnotation.Read(SessionService.ActiveModel?.TomModel?.Model);
        // A saved Direct Lake preference falls back to Import when this source can't offer Direct
        // Lake, because the select list has no Direct Lake item then.
        _createMode = preferred == ModeType.DirectLake && !_canDirectLake ? ModeType.Import : preferred;

        await LoadTables();
    }

    private async Task LoadTables()
    {
        _isLoading = true;
        _error = null;
        // Rendering before the await shows the spinner while the connector works.
        StateHasChanged();

        try
        {
            var connector = ConnectorRegistry.Get(ConnectorType);
            if (connector == null)
            {
                _error = $"Connector '{ConnectorType}' not found";
                return;
            }

            var config = EffectiveConfig();

            if (_isWeb && connector is RestApiConnector webConnector)
            {
                // A web API has nothing to discover — the columns come from pulling the endpoint
                // and reading a row. What's importable is therefore exactly one table: the one the
                // path and records path produce, carrying the columns inspection found.
                _webInspection = await webConnector.InspectAsync(config);
                // First() throws when the connector returns no table, and the catch below turns
                // that into the shown error. The with-expression replaces only Columns on the
                // template.
                var template = (await webConnector.GetTablesAsync(config)).First() with
                {
                    Columns = _webInspection.Columns
                };
                _tables = [template];
                // Preselecting the only table enables the Import button without a click and keeps
                // Select All consistent with the selection.
                _selectedTables = [template.Name];
                _selectAll = true;
                return;
            }

            var tables = await connector.GetTablesAsync(config);
            // Ordered by schema and then by name. The default string comparer places a null schema
            // first.
            _tables = tables.OrderBy(t => t.SchemaName).ThenBy(t => t.Name).ToList();
        }
        catch (Exception ex)
        {
            DebugLogService.LogError("ImportTables", $"Failed to load tables: {ex.Message}", ex.ToString());
            _error = $"Failed to load tables: {ex.Message}";
        }
        finally
        {
            _isLoading = false;
            StateHasChanged();
        }
    }

    private void OnSelectAllChanged(bool selected)
    {
        _selectAll = selected;
        if (selected)
        {
            // Selection is keyed by table name alone. Tables with the same name in different
            // schemas therefore share one entry, and ImportSelected takes the first match in
            // _tables.
            _selectedTables = _tables.Select(t => t.Name).ToHashSet();
        }
        else
        {
            _selectedTables.Clear();
        }
    }

    private void OnTableSelectionChanged(string tableName, bool selected)
    {
        if (selected)
        {
            _selectedTables.Add(tableName);
        }
        else
        {
            _selectedTables.Remove(tableName);
        }

        // With an empty list and nothing selected, 0 == 0 keeps Select All checked.
        _selectAll = _selectedTables.Count == _tables.Count;
    }

    private async Task ImportSelected()
    {
        if (SessionService.ActiveModel?.TomModel?.Model == null)
        {
            Notifications.Add("No model is open", Severity.Warning);
            return;
        }

        _isImporting = true;
        // Rendering here shows Importing... and disables the button during the awaits below.
        StateHasChanged();

        try
        {
            var model = SessionService.ActiveModel.TomModel.Model;
            var config = EffectiveConfig();
            var importedCount = 0;

            // Record the FQDN as a table parameter and build every added URL from it. Done once
            // per import rather than per table so a multi-table pick can't promote different
            // relative paths — which are per-table — to the shared FQDN.
            if (_isWeb)
            {
                _webParams = WebSourceParameters.Ensure(model, ConnectionId, ConnectionProperties);
            }

            // Add the shared connection data source as its own dependency (idempotent) so each
            // Import partition can reference it via Source.Name instead of embedding Sql.Database /
            // HTTP.Request. Only DB-backed connectors need this; others keep the inline expression.
            var connectorType = ConnectorType;
            // These two names must match the cases in GenerateMExpression that reference the data
            // source by name. Every other connector keeps its source inline in the partition's M.
            var needsDataSource = connectorType == "SqlServer" || connectorType == "FabricWarehouse";
            if (needsDataSource && !string.IsNullOrEmpty(ConnectionName) &&
                !model.DataSources.Any(d => d.Name == ConnectionName))
            {
                model.DataSources.Add(ModelDataSourceFactory.Create(
                    ConnectionName, ConnectorType, ConnectionProperties));
            }

            // A Direct Lake table reads its source by name from a shared #"<connection>" expression,
            // so that expression has to exist before a table that references it is added.
            NamedExpression? directLakeExpression = null;
            if (_createMode == ModeType.DirectLake)
            {
                var db = SessionService.ActiveModel.TomModel;

                // Direct Lake is a 1700-level capability; the model can't use it at 1600.
                if (db.CompatibilityLevel < 1700)
                {
                    var upgrade = await DialogService.ShowMessageBoxAsync(
                        "Compatibility Level Upgrade Required",
                        $"Direct Lake mode requires compatibility level 1700. This model is currently at {db.CompatibilityLevel}. " +
                        $"Level 1700 is supported by Power BI Premium, Azure Analysis Services, and SQL Server 2025. " +
                        $"Older versions of SQL Server Analysis Services do not support this level. " +
                        $"This change cannot be reversed once published. Continue?",
                        "Upgrade", null, "Cancel");
                    // This return comes after the shared data source and web parameters may
                    // already have been added to the model. No table is added, and the finally
                    // block still clears _isImporting.
                    if (upgrade != true) return;

                    db.CompatibilityLevel = 1700;
                }

                // The #"..." form is an M quoted identifier, so connection names containing spaces
                // or symbols stay valid.
                directLakeExpression = DirectLakeBinding.EnsureSharedExpression(
                    model, $"#\"{ConnectionName}\"");
            }

            foreach (var tableName in _selectedTables)
            {
                var schema = _tables.FirstOrDefault(t => t.Name == tableName);
                // Retry reloads _tables without clearing _selectedTables, so a selected name may
                // no longer be listed. Such names are skipped instead of failing the import.
                if (schema == null) continue;

                // Check if table already exists
                if (model.Tables.Find(tableName) != null)
                {
                    Notifications.Add($"Table '{tableName}' already exists, skipping", Severity.Warning);
                    continue;
                }

                var table = CreateTable(schema, config, directLakeExpression);
                // Add without latching UseStructuredDataSources: this model now has shared-expression
                // table partitions, and re-asserting structured mode here desynchronizes the
                // server's reader ("Expressions in the model must have a single expression source").
                model.Tables.Add(table);
                importedCount++;
            }

            SessionService.MarkDirty(SessionService.ActiveModel.Id, isDirty: true);
            SessionService.NotifySessionChanged();

            // Lists every selected name found in the model after the loop, which includes tables
            // skipped above as already present. importedCount, passed back as the dialog result,
            // counts only the tables this call added.
            var importedNames = string.Join(", ", _selectedTables.Where(t => model.Tables.Find(t) != null));
            var targetName = SessionService.ActiveModel.DisplayName;
            Notifications.Add($"Imported {importedNames} to {targetName}", Severity.Success);
            FeatureTracker.TrackFeature("import-tables");
            // MudDialog is null when the component isn't hosted in a dialog, so the close is
            // skipped then.
            MudDialog?.Close(DialogResult.Ok(importedCount));
        }
        catch (Exception ex)
        {
            DebugLogService.LogError("ImportTables", $"Import failed: {ex.Message}", ex.ToString());
            Notifications.Add($"Import failed: {ex.Message}", Severity.Error);
        }
        finally
        {
            _isImporting = false;
            StateHasChanged();
        }
    }

    private Table CreateTable(TableSchema schema, ConnectorConfig config, NamedExpression? directLakeExpression)
    {
        // Keep the table name as-is so it matches the source, including any required double-quoting
        var table = new Table
        {
            Name = schema.Name,
            Description = $"Imported from {ConnectionName}"
        };

        // Add columns
        foreach (var col in schema.Columns)
        {
            var dataType = MapDataType(col.DataType);
            var column = new DataColumn
            {
                Name = col.Name,
                DataType = dataType,
                SourceColumn = col.Name,
                IsNullable = col.IsNullable,
                FormatString = FormatStringHelper.DefaultFormatString(dataType, SettingsService.Settings.DefaultDateFormatString)
            };
            // Only numeric columns get the configured SummarizeBy default; other types keep the
            // TOM default.
            if (SummarizeByMapper.IsNumeric(dataType))
            {
                column.SummarizeBy = SummarizeByMapper.FromLabel(SettingsService.Settings.DefaultColumnSummarizeBy);
            }
            table.Columns.Add(column);
        }

        // Add partition with M expression (no value, stored in table for refresh)
        Partition partition;
        if (_createMode == ModeType.DirectLake && directLakeExpression != null)
        {
            // A Direct Lake partition reads a Delta table straight from OneLake. The expression
            // holding the lakehouse/warehouse ID is shared by every such table in the model.
            partition = new Partition
            {
                Name = "Partition",
                Mode = ModeType.DirectLake,
                Source = new EntityPartitionSource
                {
                    EntityName = schema.Name,
                    // Blank = the expression's default schema (every Lakehouse, and the newer
                    // schema-enabled Warehouses), where this serializes as `"Sales"`.
                    SchemaName = string.IsNullOrWhiteSpace(schema.SchemaName) ? null : schema.SchemaName,
                    ExpressionSource = directLakeExpression
                }
            };
        }
        else
        {
            partition = new Partition
            {
                Name = "Partition",
                Source = CreatePartitionSource(schema, config)
            };

            // Import is the partition's default mode; only DirectQuery needs to be set explicitly
            if (_createMode == ModeType.DirectQuery)
            {
                partition.Mode = ModeType.DirectQuery;
            }
        }

        // Store connector info as annotations on the partition
        partition.Annotations.Add(new Annotation { Name = "SME_ConnectorType", Value = config.ConnectorType });
        foreach (var prop in config.Properties)
        {
            // Secret properties are never written as annotations. The credential is looked up
            // through SME_CredentialKey instead.
            if (ConnectionSecretVault.IsSecretProperty(prop.Key))
                continue;

            partition.Annotations.Add(new Annotation { Name = $"SME_Prop_{prop.Key}", Value = prop.Value });
        }

        // Store credential key for sidecar credential lookup
        if (!string.IsNullOrEmpty(CredentialKey))
        {
            partition.Annotations.Add(new Annotation { Name = "SME_CredentialKey", Value = CredentialKey });
        }

        table.Partitions.Add(partition);

        return table;
    }

    private PartitionSource CreatePartitionSource(TableSchema schema, ConnectorConfig config)
    {
        var mExpression = GenerateMExpression(schema, config);

        // Create an MPartitionSource which allows embedding custom M expressions
        return new MPartitionSource
        {
            Expression = mExpression
        };
    }

    private string GenerateMExpression(TableSchema schema, ConnectorConfig config)
    {
        var tableName = schema.Name;
        // Only a null schema becomes dbo; an empty string is passed on as is.
        var sourceSchema = schema.SchemaName ?? "dbo";

        // SQL and Fabric reference the shared connection data source by name instead of inlining
        // Sql.Database(server, database). The data source is injected as a model dependency
        // by ImportSelected when creating the import partition.
        switch (config.ConnectorType)
        {
            case "SqlServer":
            case "FabricWarehouse":
                return ImportPartitionMBuilder.NamedSource(ConnectionName, sourceSchema, tableName);

            case "RestApi":
                // _webParams is filled by ImportSelected before any table is created, and this
                // case depends on that order.
                var (wHost, wQuery) = _webParams;
                return ImportPartitionMBuilder.WebJson(
                    wHost, config.GetProperty("RelativePath"), wQuery,
                    config.GetProperty("ResponsePath"),
                    _webInspection?.IsSingleObject ?? false,
                    schema.Columns.Select(c => (c.Name, c.DataType)).ToList());

            case "OData":
                var feedUrl = config.GetProperty("BaseUrl") ?? "https://api.example.com/odata";
                return ImportPartitionMBuilder.ODataFeed(feedUrl, tableName);

            default:
                throw new NotSupportedException(
                    $"Importing tables from the {config.ConnectorType} connector isn't supported yet.");
        }
    }

    /// <summary>
    /// The connection's config as it should be used for this import. For a web source that's the
    /// dialog's own path, records path and table name — typed per table, so none of them can be
    /// word-parameters. Everything else about the connection is the connection's.
    /// </summary>
    private ConnectorConfig EffectiveConfig()
    {
        // Copied so the per-import overrides never change the ConnectionProperties dictionary the
        // caller passed in.
        var properties = new Dictionary<string, string>(ConnectionProperties);
        if (_isWeb)
        {
            // A blank field keeps the connection's own value; a filled one is trimmed and
            // overrides it.
            if (!string.IsNullOrWhiteSpace(_webRelativePath)) properties["RelativePath"] = _webRelativePath.Trim();
            if (!string.IsNullOrWhiteSpace(_webResponsePath)) properties["ResponsePath"] = _webResponsePath.Trim();
            if (!string.IsNullOrWhiteSpace(_webTableName)) properties["TableName"] = _webTableName.Trim();
        }
        return new ConnectorConfig(ConnectorType, properties);
    }

    private static DataType MapDataType(string sourceType) =>
        ConnectorTypeMapper.MapDataType(sourceType);

    private void Cancel()
    {
        MudDialog?.Cancel();
    }
    #endregion
}
