/*
 * Brings a deployed model in from an XMLA server or a Fabric workspace. The List calls supply the
 * database names, workspaces and models to choose from. The Import methods save the model under
 * savePath in the given format and return it open, while the Fetch methods return only the
 * in-memory Database.
 */
using Microsoft.AnalysisServices.Tabular;
using AldaNo.Core.Models;

namespace AldaNo.Core.Services.Interfaces;

public interface IImportService
{
    /// <summary>Lists the database names on the server.</summary>
    Task<IEnumerable<string>> ListXmlaDatabasesAsync(string serverUrl, CancellationToken ct = default);
    /// <summary>
    /// Only the XMLA import takes an optional displayName; the Fabric import takes a modelName
    /// instead.
    /// </summary>
    Task<OpenModelState> ImportFromXmlaAsync(string serverUrl, string databaseName, string savePath, ModelFormat format, IProgress<string>? progress = null, string? displayName = null, CancellationToken ct = default);
    Task<IEnumerable<FabricWorkspace>> ListFabricWorkspacesAsync(CancellationToken ct = default);
    Task<IEnumerable<FabricImportModel>> ListFabricModelsAsync(Guid workspaceId, CancellationToken ct = default);
    Task<OpenModelState> ImportFromFabricAsync(Guid workspaceId, Guid modelId, string modelName, string savePath, ModelFormat format, IProgress<string>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Pulls a deployed model off XMLA without touching disk.
    /// </summary>
    Task<Database> FetchFromXmlaAsync(string serverUrl, string databaseName, IProgress<string>? progress = null, CancellationToken ct = default);

    /// <summary>Pulls a Fabric model without touching disk.</summary>
    Task<Database> FetchFromFabricAsync(Guid workspaceId, Guid modelId, string modelName, IProgress<string>? progress = null, CancellationToken ct = default);

}
