using AldaNo.Core.Models;

namespace AldaNo.Core.Services.Interfaces
{
    /// <summary>
    /// Contract for talking to the remote workspace: connect, deploy, process, query and clean up
    /// models. Every member takes the workspace config rather than holding connection state itself.
    /// </summary>
    public interface IProcessingService
    {
        // ── Connection ───────────────────────────────────────────────────

        Task<ProcessingTestResult> TestConnectionAsync(
            ProcessWorkspaceConfig config,
            CancellationToken ct = default);

        /// <summary>
        /// Returns whether sign-in succeeded; callers can check this before issuing remote calls
        /// instead of catching failures.
        /// </summary>
        Task<bool> EnsureAuthenticatedAsync(
            ProcessWorkspaceConfig config,
            CancellationToken ct = default);

        /// <summary>
        /// Lets callers decide whether a sign-in prompt would be needed before they trigger one.
        /// </summary>
        Task<bool> CanAuthenticateSilentlyAsync(
            ProcessWorkspaceConfig config,
            CancellationToken ct = default);

        /// <summary>
        /// Checks the deployed model by its deployed name, which comes from GetDeployedModelName
        /// and not from the local model name.
        /// </summary>
        Task<ModelPingResult> PingModelAsync(string deployedModelName,
            ProcessWorkspaceConfig config,
            CancellationToken ct = default);

        // Clears the cached MSAL token,
        // forcing a fresh login on next call.
        void ClearCachedToken();

        // ── Naming ───────────────────────────────────────────────────────

        // Derives the deployed model name from the local model name.
        string GetDeployedModelName(string localModelName,
        ProcessWorkspaceConfig config);

        // ── Deploy ───────────────────────────────────────────────────────

        // Deploys the model metadata to the XMLA endpoint.

        Task<DeploymentResult> PublishXmlaAsync(
            Microsoft.AnalysisServices.Tabular.Database deployModel,
            PublishTargetConfig target,
            bool processAfterDeploy,
            IProgress<DeploymentProgress>? progress = null,
            CancellationToken ct = default);

        /// <summary>
        /// Returns a bool so callers can stop before processing or querying when the model is not
        /// on the server.
        /// </summary>
        Task<bool> EnsureDeployedAsync(
            OpenModelState model,
            ProcessWorkspaceConfig config,
            IProgress<ProcessingProgress>? progress = null,
            CancellationToken ct = default);

        // ── Process ──────────────────────────────────────────────────────

        // Processes the specified tables.
        Task ProcessTablesAsync(
            string deployedModelName,
            IEnumerable<string> tableNames,
            ProcessWorkspaceConfig config,
            ProcessingMode mode = ProcessingMode.Full,
            IProgress<ProcessingProgress>? progress = null,
            CancellationToken ct = default);

        // Processes all tables of the model.
        Task ProcessAllTablesAsync(
            OpenModelState model,
            ProcessWorkspaceConfig config,
            ProcessingMode mode = ProcessingMode.Full,
            IProgress<ProcessingProgress>? progress = null,
            CancellationToken ct = default);

        // ── Data preview ─────────────────────────────────────────────────

        // Executes a remote DAX query against the deployed model and returns
        // a page of rows.
        Task<Connectors.DataPreviewResult> QueryTableAsync(
            string deployedModelName,
            string tableName,
            int rowLimit,
            int offset,
            string filterExpression,
            ProcessWorkspaceConfig config,
            string effectiveUserName = null,
            string orderByColumn = null,
            bool orderAscending = true,
            CancellationToken ct = default);

        /// <summary>
        /// Takes the same filter and effective user as QueryTableAsync, so a count can match the
        /// rows being paged.
        /// </summary>
        Task<int> CountTableRowsAsync(
            string deployedModelName,
            string tableName,
            string filterExpression,
            ProcessWorkspaceConfig config,
            string effectiveUserName = null,
            CancellationToken ct = default);

        // Returns values for a column, honouring the given effective user.
        Task<ColumnValuesResult> GetColumnValuesAsync(
            string deployedModelName,
            string tableName,
            string columnName,
            bool includeCount,
            string search,
            int limit,
            ProcessWorkspaceConfig config,
            string effectiveUserName = null,
            CancellationToken ct = default);

        // ── Query Playground ─────────────────────────────────────────────

        // Executes a DAX expression against the deployed model and returns the
        // result set.
        Task<DaxQueryResult> ExecuteDaxAsync(
            string deployedModelName,
            string daxExpression,
            ProcessWorkspaceConfig config,
            string effectiveUserName = null,
            CancellationToken ct = default);

        // ── Model comparison ─────────────────────────────────────────────

        // Returns the remote model structure of the deployed database
        // for comparison against the local model.
        Task<Microsoft.AnalysisServices.Tabular.Database> GetRemoteModelStructureAsync(
            string deployedModelName,
            ProcessWorkspaceConfig config,
            CancellationToken ct = default);

        // ── Row counts ───────────────────────────────────────────────────

        // Returns row counts for the specified tables.
        Task<IReadOnlyDictionary<string, long?>> GetTableRowCountsAsync(
            string deployedModelName,
            IReadOnlyList<string> tableNames,
            ProcessWorkspaceConfig config,
            CancellationToken ct = default);

        /// <summary>
        /// Profiles a single column of the deployed model; names are deployed names, not local
        /// ones.
        /// </summary>
        Task<Connectors.ColumnProfile> ProfileColumnAsync(
            string deployedModelName,
            string tableName,
            string columnName,
            ProcessWorkspaceConfig config,
            CancellationToken ct = default);

        // ── Cleanup ──────────────────────────────────────────────────────

        // Deletes the deployed database from the workspace.
        Task CleanupAsync(
            string deployedModelName,
            ProcessWorkspaceConfig config,
            CancellationToken ct = default);


        /// <summary>
        /// Lists the models already deployed to the workspace, for example to pick one for cleanup.
        /// </summary>
        Task<IEnumerable<DeployedPreviewModel>> GetDeployedModelsAsync(
            ProcessWorkspaceConfig config,
            CancellationToken ct = default);
    }
}
