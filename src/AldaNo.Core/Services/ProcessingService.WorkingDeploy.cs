/*
 * Each member sends its work either to the Fabric REST helpers or to XMLA through RunXmlaAsync,
 * choosing per call with IsFabricUrl on config.ServerUrl. EnsureDeployedAsync deploys a re-pointed
 * working copy of the open model and records the deployed name and content hash on the
 * OpenModelState. ProcessAllTablesAsync depends on that: it deploys first, then processes every
 * table under the recorded name. The query members build DAX text with TableRef, ColumnRef and
 * FilteredTable and run it through ExecuteDaxAsync, then shape the rows into preview, count,
 * value-list and profile results.
 */
using System.Diagnostics;
using Microsoft.AnalysisServices.Tabular;
using Microsoft.Extensions.Logging;
using AldaNo.Core.Connectors;
using AldaNo.Core.Helpers;
using AldaNo.Core.Models;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.Core.Services;

/// <summary>
/// The contract's members that route between Fabric workspaces (REST) and other servers (XMLA).
/// </summary>
public partial class ProcessingService : IProcessingService
{
    /// <summary>
    /// EnsureDeployedAsync uses this derived name only while the model has no deployed name
    /// recorded yet.
    /// </summary>
    public string GetDeployedModelName(string localModelName, ProcessWorkspaceConfig config) =>
        DaxQueryTargetService.DeriveDeployedName(localModelName, config);

    /// <summary>
    /// Only forwards the call; note that DeployModelAsync takes progress before the
    /// process-after-deploy flag.
    /// </summary>
    public Task<DeploymentResult> PublishXmlaAsync(
        Database deployModel,
        PublishTargetConfig target,
        bool processAfterDeploy,
        IProgress<DeploymentProgress>? progress = null,
        CancellationToken ct = default) =>
        DeployModelAsync(deployModel, target, progress, processAfterDeploy, ct);

    public async Task<ProcessingTestResult> TestConnectionAsync(ProcessWorkspaceConfig config, CancellationToken ct = default)
    {
        if (IsFabricUrl(config.ServerUrl))
            return await TestFabricConnectionAsync(config, ct);
        try
        {
            // Connecting and then disconnecting is the whole test. An InvalidOperationException
            // out of RunXmlaAsync becomes a failed result carrying its message.
            await RunXmlaAsync(config, connectionString =>
            {
                using var server = new Server();
                server.Connect(connectionString);
                server.Disconnect();
                return true;
            }, ct);
            return new ProcessingTestResult(true);
        }
        catch (InvalidOperationException ex)
        {
            return new ProcessingTestResult(false, ex.Message);
        }
    }

    /// <summary>
    /// Deploys the open model, re-pointed through its active environment, under its deployed name
    /// unless that name already holds this very content, and records name and hash on the model.
    /// Failures are reported through progress.
    /// </summary>
    public async Task<bool> EnsureDeployedAsync(
        OpenModelState model,
        ProcessWorkspaceConfig config,
        IProgress<ProcessingProgress>? progress = null,
        CancellationToken ct = default)
    {
        // Without a loaded TOM model nothing reaches the server; the failure is reported at 0
        // percent.
        if (model.TomModel?.Model is null)
        {
            progress?.Report(new ProcessingProgress("Deploy failed", [], 0, "The model is not loaded."));
            return false;
        }

        // A copy re-pointed through the active environment is deployed; a lakehouse source the
        // environment has no workspace and item for stops the deploy.
        var working = WorkingCopyConnections.Prepare(model.TomModel, _environments.GetActiveEnvironment(model));
        // The blocking error is reported as a finished, failed step (100 percent), so the deploy
        // stops before any name or hash is computed.
        if (working.BlockingError != null)
        {
            progress?.Report(new ProcessingProgress("Deploy failed", [], 100, working.BlockingError));
            return false;
        }
        var deployModel = working.Database;
        // Once a deployed name is recorded it is reused, so later deploys overwrite the same
        // database. Only the first deploy derives a name from the display name.
        var deployedName = string.IsNullOrEmpty(model.DeployedModelName)
            ? GetDeployedModelName(model.DisplayName, config)
            : model.DeployedModelName;
        // The hash is taken from the re-pointed working copy, not from the open model. The skip
        // needs both the name and the hash to match what was recorded. For example, a second call
        // on an unchanged model returns true without contacting the server.
        var contentHash = ComputeModelHash(deployModel);
        if (model.DeployedModelName == deployedName && model.DeployedContentHash == contentHash)
            return true;

        progress?.Report(new ProcessingProgress($"Deploying '{deployedName}'...", [], 10));
        try
        {
            // OverwriteExisting is set, so an existing database under that name is replaced.
            // TryPublish reports failure as a non-null error string rather than by throwing.
            var error = await RunXmlaAsync(config, connectionString => TryPublish(
                deployModel, deployedName, connectionString, new PublishTargetConfig { OverwriteExisting = true }, contentHash), ct);
            if (error != null)
            {
                progress?.Report(new ProcessingProgress("Deploy failed", [], 100, error));
                return false;
            }
        }
        catch (InvalidOperationException ex)
        {
            progress?.Report(new ProcessingProgress("Deploy failed", [], 100, ex.Message));
            return false;
        }

        // Name and hash are recorded only after a successful publish. A failed deploy keeps the
        // old values, so the next call tries again.
        model.DeployedModelName = deployedName;
        model.DeployedContentHash = contentHash;
        progress?.Report(new ProcessingProgress($"Deployed '{deployedName}'", [], 100));
        return true;
    }

    /// <summary>
    /// Fabric workspaces refresh through the Power BI REST API, any other server over XMLA.
    /// </summary>
    public Task ProcessTablesAsync(
        string deployedModelName,
        IEnumerable<string> tableNames,
        ProcessWorkspaceConfig config,
        ProcessingMode mode = ProcessingMode.Full,
        IProgress<ProcessingProgress>? progress = null,
        CancellationToken ct = default) =>
        IsFabricUrl(config.ServerUrl)
            ? ProcessFabricTablesAsync(deployedModelName, tableNames.ToList(), config, mode, progress, ct)
            : ProcessModelAsync(config, tableNames.ToList(), deployedModelName, mode, progress, ct);

    public async Task ProcessAllTablesAsync(
        OpenModelState model,
        ProcessWorkspaceConfig config,
        ProcessingMode mode = ProcessingMode.Full,
        IProgress<ProcessingProgress>? progress = null,
        CancellationToken ct = default)
    {
        // The reason for the failure has already gone out through progress; the throw keeps
        // processing from running against a model that was never deployed.
        if (!await EnsureDeployedAsync(model, config, progress, ct))
            throw new InvalidOperationException($"'{model.DisplayName}' could not be deployed to {config.ServerUrl}.");
        // Both null-forgiving operators rest on EnsureDeployedAsync returning true. That happens
        // only after the TOM check passed and with a recorded name equal to deployedName.
        await ProcessTablesAsync(model.DeployedModelName!, model.TomModel!.Model.Tables.Select(t => t.Name), config, mode, progress, ct);
    }

    public Task<DaxQueryResult> ExecuteDaxAsync(
        string deployedModelName,
        string daxExpression,
        ProcessWorkspaceConfig config,
        string? effectiveUserName = null,
        CancellationToken ct = default) =>
        IsFabricUrl(config.ServerUrl)
            ? ExecuteDaxFabricAsync(deployedModelName, daxExpression, config, effectiveUserName, ct)
            : ExecuteDaxXmlaAsync(deployedModelName, daxExpression, config, effectiveUserName, ct);

    /// <summary>
    /// Found means reachable: the Fabric model by its ids or name, the XMLA database by name.
    /// </summary>
    public async Task<ModelPingResult> PingModelAsync(string deployedModelName, ProcessWorkspaceConfig config, CancellationToken ct = default)
    {
        // The elapsed time covers the whole lookup, so a failed ping also reports how long it
        // took.
        var stopwatch = Stopwatch.StartNew();
        try
        {
            // On Fabric the model counts as found when its workspace and model ids resolve to
            // something other than the default pair.
            var found = IsFabricUrl(config.ServerUrl)
                ? await ResolveWorkspaceAndModelIdsAsync(config, deployedModelName, ct) != default
                : await RunXmlaAsync(config, connectionString => FindDatabase(connectionString, deployedModelName) != null, ct);
            return new ModelPingResult(found, stopwatch.ElapsedMilliseconds,
                found ? null : $"Model '{deployedModelName}' was not found on {config.ServerUrl}.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is excluded here, so it still propagates to the caller instead of
            // turning into a failed ping.
            return new ModelPingResult(false, stopwatch.ElapsedMilliseconds, ex.Message);
        }
    }

    /// <summary>
    /// The deployed database's metadata, or null when the server has no database of that name.
    /// </summary>
    public async Task<Database> GetRemoteModelStructureAsync(string deployedModelName, ProcessWorkspaceConfig config, CancellationToken ct = default) =>
        IsFabricUrl(config.ServerUrl)
            ? (await GetDeployedModelAsync(config, deployedModelName, ct))!
            : (await RunXmlaAsync(config, connectionString => FindDatabase(connectionString, deployedModelName), ct))!;

    /// <summary>
    /// Deletes the deployed model: the Fabric item, or the XMLA database when the server has it.
    /// </summary>
    public async Task CleanupAsync(string deployedModelName, ProcessWorkspaceConfig config, CancellationToken ct = default)
    {
        if (IsFabricUrl(config.ServerUrl))
        {
            // Fabric deletes by id, so both ids are resolved first. A non-success status from the
            // DELETE throws.
            var (workspaceId, modelId) = await ResolveWorkspaceAndModelIdsAsync(config, deployedModelName, ct);
            (await SendFabricRequestAsync(HttpMethod.Delete, $"/workspaces/{workspaceId}/semanticModels/{modelId}", ct)).EnsureSuccessStatusCode();
        }
        else
        {
            await RunXmlaAsync(config, connectionString =>
            {
                using var server = new Server();
                server.Connect(connectionString);
                // A database that is not on the server is simply not dropped; this raises no
                // error.
                server.Databases.FindByName(deployedModelName)?.Drop();
                server.Disconnect();
                return true;
            }, ct);
        }
        // Logged in both branches, including when the XMLA server had no such database.
        _logger.LogInformation("Removed deployed model {DeployedName} from {ServerUrl}", deployedModelName, config.ServerUrl);
    }

    /// <summary>
    /// Counts all tables in one query; a table without rows counts null.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, long?>> GetTableRowCountsAsync(
        string deployedModelName, IReadOnlyList<string> tableNames, ProcessWorkspaceConfig config, CancellationToken ct = default)
    {
        // Distinct keeps duplicate names from making ToDictionary throw. Every table starts at
        // null, so a table missing from the result stays null.
        var counts = tableNames.Distinct().ToDictionary(t => t, _ => (long?)null);
        if (counts.Count == 0)
            return counts;

        // A single table constructor produces one row per table: its name as a string and its
        // COUNTROWS. For ["Sales", "O'Brien"] this gives EVALUATE { ("Sales", COUNTROWS('Sales')),
        // ("O'Brien", COUNTROWS('O''Brien')) }. Double quotes are doubled inside the literal and
        // apostrophes inside the table reference.
        var query = "EVALUATE { " + string.Join(", ", counts.Keys.Select(t => $"(\"{t.Replace("\"", "\"\"")}\", COUNTROWS({TableRef(t)}))")) + " }";
        var result = await ExecuteDaxAsync(deployedModelName, query, config, null, ct);
        if (!result.IsSuccess)
            throw new InvalidOperationException(result.ErrorMessage);
        // Rows are matched back by the name in their first column, and names the dictionary does
        // not hold are ignored. A null count is kept as null.
        foreach (var row in (result.Rows ?? []).Select(r => r.ToList()))
            if (row[0]?.ToString() is { } table && counts.ContainsKey(table))
                counts[table] = row[1] is null ? null : Convert.ToInt64(row[1]);
        return counts;
    }

    public async Task<DataPreviewResult> QueryTableAsync(
        string deployedModelName,
        string tableName,
        int rowLimit,
        int offset,
        string filterExpression,
        ProcessWorkspaceConfig config,
        string? effectiveUserName = null,
        string? orderByColumn = null,
        bool orderAscending = true,
        CancellationToken ct = default)
    {
        // When a column is given, the ordering is appended as the extra order-by arguments of
        // TOPNSKIP.
        var orderBy = string.IsNullOrEmpty(orderByColumn)
            ? ""
            : $", {ColumnRef(tableName, orderByColumn)}, {(orderAscending ? "ASC" : "DESC")}";
        // TOPNSKIP skips offset rows and returns up to rowLimit, which gives paging. For example,
        // rowLimit 50 with offset 100 returns rows 101 to 150.
        var result = await ExecuteDaxAsync(deployedModelName,
            $"EVALUATE TOPNSKIP({rowLimit}, {offset}, {FilteredTable(tableName, filterExpression)}{orderBy})",
            config, effectiveUserName, ct);
        return result.IsSuccess
            ? new DataPreviewResult(result.Columns ?? [], result.Rows ?? [])
            : DataPreviewResult.Error(result.ErrorMessage ?? "The query failed.");
    }

    public async Task<int> CountTableRowsAsync(
        string deployedModelName,
        string tableName,
        string filterExpression,
        ProcessWorkspaceConfig config,
        string? effectiveUserName = null,
        CancellationToken ct = default)
    {
        var result = await ExecuteDaxAsync(deployedModelName,
            $"EVALUATE ROW(\"N\", COUNTROWS({FilteredTable(tableName, filterExpression)}))", config, effectiveUserName, ct);
        if (!result.IsSuccess)
            throw new InvalidOperationException(result.ErrorMessage);
        // A null scalar is read as 0 rows.
        return Convert.ToInt32(result.ScalarValue ?? 0);
    }

    /// <summary>
    /// Up to <paramref name="limit"/> values in order, those containing <paramref name="search"/>
    /// when one is given; Truncated says more exist.
    /// </summary>
    public async Task<ColumnValuesResult> GetColumnValuesAsync(
        string deployedModelName,
        string tableName,
        string columnName,
        bool includeCount,
        string search,
        int limit,
        ProcessWorkspaceConfig config,
        string? effectiveUserName = null,
        CancellationToken ct = default)
    {
        var column = ColumnRef(tableName, columnName);
        // A search term is placed in a DAX string literal with its double quotes doubled.
        // CONTAINSSTRING then keeps only the values that contain it.
        var values = string.IsNullOrEmpty(search)
            ? $"VALUES({column})"
            : $"FILTER(VALUES({column}), CONTAINSSTRING({column}, \"{search.Replace("\"", "\"\"")}\"))";
        // CALCULATE turns each value row into a filter, so COUNTROWS counts the table rows that
        // hold that value.
        if (includeCount)
            values = $"ADDCOLUMNS({values}, \"Count\", CALCULATE(COUNTROWS({TableRef(tableName)})))";
        // One row more than the limit is requested only to detect that more exist. ORDER BY fixes
        // the output order, which TOPN alone does not.
        var result = await ExecuteDaxAsync(deployedModelName,
            $"EVALUATE TOPN({limit + 1}, {values}, {column}, ASC) ORDER BY {column}", config, effectiveUserName, ct);
        if (!result.IsSuccess)
            return ColumnValuesResult.Error(result.ErrorMessage ?? "The query failed.");

        var rows = (result.Rows ?? []).Select(r => r.ToList()).ToList();
        // For example, with limit 100 and 101 rows returned, 100 are kept and Truncated is true. A
        // count is read only when requested and present in the row.
        return new ColumnValuesResult(
            rows.Take(limit).Select(r => new ColumnValueItem(r[0], includeCount && r.Count > 1 && r[1] != null ? Convert.ToInt64(r[1]) : null)).ToList(),
            rows.Count > limit);
    }

    public async Task<ColumnProfile> ProfileColumnAsync(
        string deployedModelName, string tableName, string columnName, ProcessWorkspaceConfig config, CancellationToken ct = default)
    {
        var column = ColumnRef(tableName, columnName);
        var result = await ExecuteDaxAsync(deployedModelName,
            $"EVALUATE ROW(\"Distinct\", DISTINCTCOUNT({column}), \"Blank\", COUNTBLANK({column}), \"Min\", MIN({column}), \"Max\", MAX({column}))",
            config, null, ct);
        if (!result.IsSuccess)
            throw new InvalidOperationException(result.ErrorMessage);
        // ROW yields a single row whose columns follow the query: distinct, blank, min and max.
        // Null counts become 0.
        var row = result.Rows!.First().ToList();
        return new ColumnProfile(columnName, Convert.ToInt32(row[0] ?? 0), Convert.ToInt32(row[1] ?? 0), row[2], row[3]);
    }

    /// <summary>
    /// Looks a database up by name on the server; the object stays readable after the connection
    /// closes.
    /// </summary>
    private static Database? FindDatabase(string connectionString, string databaseName)
    {
        using var server = new Server();
        server.Connect(connectionString);
        var database = server.Databases.FindByName(databaseName);
        server.Disconnect();
        return database;
    }

    /// <summary>
    /// Apostrophes are doubled inside the quoted name. For example, O'Brien becomes 'O''Brien'.
    /// </summary>
    private static string TableRef(string table) => $"'{table.Replace("'", "''")}'";

    /// <summary>
    /// Closing brackets in the column name are doubled. For example, ColumnRef("O'Brien", "a]b")
    /// gives 'O''Brien'[a]]b]].
    /// </summary>
    private static string ColumnRef(string table, string column) => $"{TableRef(table)}[{column.Replace("]", "]]")}]";

    /// <summary>
    /// A blank filter yields the whole table. Otherwise the expression is inserted as given, as the
    /// FILTER condition.
    /// </summary>
    private static string FilteredTable(string table, string? filterExpression) =>
        string.IsNullOrWhiteSpace(filterExpression) ? TableRef(table) : $"FILTER({TableRef(table)}, {filterExpression})";
}
