using System.Text.Json;
using Microsoft.AnalysisServices.Tabular;
using AldaNo.Core.Connectors;
using AldaNo.Core.Models;

namespace AldaNo.Core.Services.Interfaces;

/// <summary>
/// Discovery, deployment, security pull and connection binding for deployed semantic models.
/// </summary>
public interface IDeploymentService
{
    // Workspace discovery
    Task<IEnumerable<DeploymentWorkspace>> GetWorkspacesAsync(CancellationToken ct = default);
    /// <summary>
    /// Lists the models in one workspace, keyed by the workspace id.
    /// </summary>
    Task<IEnumerable<DeploymentModel>> GetModelsAsync(Guid workspaceId, CancellationToken ct = default);
    /// <summary>
    /// Both ids are needed because a model is addressed inside its workspace.
    /// </summary>
    Task<DeploymentModelDetails> GetModelDetailsAsync(Guid workspaceId, Guid modelId, CancellationToken ct = default);

    /// <summary>Current BIM of a deployed semantic model.</summary>
    Task<string?> GetStoredModelBimAsync(Guid workspaceId, Guid modelId, CancellationToken ct = default);


    // Deployment
    Task<DeploymentValidationResult> ValidateDeploymentAsync(DeploymentRequest request, CancellationToken ct = default);
    /// <summary>
    /// Deploys a request built by the caller; run ValidateDeploymentAsync first to surface errors
    /// before anything changes.
    /// </summary>
    Task<DeploymentResult> DeployAsync(DeploymentRequest request, IProgress<DeploymentProgress>? progress = null, CancellationToken ct = default);
    /// <summary>
    /// allowDataLossClear defaults to false, so the deploy refuses to clear data unless the caller
    /// opts in; environmentId picks the environment overlay and whose Build grants are posted after a successful deploy.
    /// </summary>
    Task<DeploymentResult> PublishAsync(Database localModel, PublishTargetConfig publishTarget, bool processAfterDeploy, IProgress<DeploymentProgress>? progress = null, CancellationToken ct = default, bool allowDataLossClear = false, Guid? environmentId = null);

    // Connection testing (uses same XMLA infrastructure as deployment)
    Task<ProcessingTestResult> TestConnectionAsync(PublishTargetConfig config, CancellationToken ct = default);

    // Deployment visibility
    event Action<DeploymentResult>? Deployed;
    /// <summary>
    /// History is stored per model, so both ids are required.
    /// </summary>
    Task<IEnumerable<DeploymentHistoryEntry>> GetDeploymentHistoryAsync(Guid workspaceId, Guid modelId, CancellationToken ct = default);

    /// <summary>
    /// Pulls the security grants of a deployed semantic model.
    /// </summary>
    Task<IReadOnlyList<PulledModelSecurityGrant>?> GetModelSecurityGrantsAsync(
        string serverUrl,
        string modelName,
        IProgress<string>? progress = null,
        CancellationToken ct = default);

    /// <summary>
    /// Pulls the role members of a deployed semantic model into
    /// <paramref name="targetModel"/>.
    /// </summary>
    Task<int> PullRoleMembersAsync(
        Model targetModel,
        string serverUrl,
        string modelName,
        IProgress<string>? progress = null,
        CancellationToken ct = default);


    /// <summary>
    /// Deploys the model to Fabric.
    /// </summary>
    Task<DeploymentResult> DeployToFabricAsync(
        Database model,
        string serverUrl,
        string modelName,
        bool overwriteExisting = true,
        bool autoBindConnections = true,
        IProgress<DeploymentProgress>? progress = null,
        CancellationToken ct = default,
        bool workingModelDeploy = false,
        bool allowDataLossClear = false,
        Guid? environmentId = null,
        string? tenantId = null);


    /// <summary>
    /// Binds the connections of a Fabric semantic model.
    /// </summary>
    Task<ConnectionBindingResult> AutoBindConnectionsAsync(Guid workspaceId, Guid semanticModelId, CancellationToken ct = default);

    /// <summary>Binds the connections of a semantic model on the given publish target.</summary>
    Task<ConnectionBindingResult> AutoBindConnectionsAsync(Guid semanticModelId, PublishTargetConfig config, CancellationToken ct = default);
}
