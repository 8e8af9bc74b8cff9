using AldaNo.Core.Connectors;
using AldaNo.Core.Models;

namespace AldaNo.Core.Services.Interfaces;

/// <summary>
/// Manages environment profiles on an open model: CRUD, activation, and the
/// per-environment connection overlay.
/// </summary>
public interface IEnvironmentService
{
    /// <summary>
    /// Returns every environment profile stored on the open model.
    /// </summary>
    EnvironmentProfileSet GetEnvironments(OpenModelState model);

    /// <summary>
    /// Always returns a profile, so callers never have to handle a missing active environment.
    /// </summary>
    EnvironmentProfile GetActiveEnvironment(OpenModelState model);

    /// <summary>
    /// profileId must name a profile that already exists in the set.
    /// </summary>
    void SetActiveEnvironment(OpenModelState model, Guid profileId);
    /// <summary>
    /// When idOverride is null, the new profile is given a fresh id.
    /// </summary>
    EnvironmentProfile AddEnvironment(OpenModelState model, string name, Guid? idOverride = null);
    /// <summary>
    /// profile is matched to the stored one by its id.
    /// </summary>
    void UpdateEnvironment(OpenModelState model, EnvironmentProfile profile);
    /// <summary>
    /// Connection overrides are stored per environment, so they go with the profile.
    /// </summary>
    void DeleteEnvironment(OpenModelState model, Guid profileId);
    /// <summary>
    /// Returns false when the profile is already at the top.
    /// </summary>
    bool MoveEnvironmentUp(OpenModelState model, Guid profileId);
    /// <summary>
    /// Returns false when the profile is already at the bottom.
    /// </summary>
    bool MoveEnvironmentDown(OpenModelState model, Guid profileId);
    /// <summary>
    /// The copy gets its own id, so later edits to one profile do not affect the other.
    /// </summary>
    EnvironmentProfile DuplicateEnvironment(OpenModelState model, Guid sourceId, string newName);

    /// <summary>The connection as seen by the active environment.</summary>
    ConnectorConfig? GetEffectiveConnection(OpenModelState model, string connectionId);
    /// <summary>
    /// Like GetEffectiveConnection but for a named environment rather than the active one.
    /// </summary>
    ConnectorConfig? GetConnectionForEnvironment(OpenModelState model, Guid environmentId, string connectionId);
    /// <summary>
    /// Like GetConnectionForEnvironment, but null instead of an exception when the environment or
    /// the connection is not there.
    /// </summary>
    ConnectorConfig? ResolveConnectorConfigOrNull(OpenModelState model, Guid environmentId, string connectionId);

    /// <summary>
    /// The named environment's publish target as a connectable endpoint; null when no environment
    /// has that name or its target names no server or database.
    /// </summary>
    ResolvedEnvironment? TryResolve(OpenModelState model, string environmentName);

    /// <summary>
    /// Registers the connection in every environment, starting from defaultProperties.
    /// </summary>
    void AddDataSource(OpenModelState model, string connectionId, string connectorType, Dictionary<string, string> defaultProperties);
    /// <summary>
    /// Changes only the given environment's view of the connection.
    /// </summary>
    void UpdateDataSource(OpenModelState model, Guid environmentId, string connectionId, DataSourceConnection dataSource);
    /// <summary>
    /// Removes the connection from every environment.
    /// </summary>
    void RemoveDataSource(OpenModelState model, string connectionId);

    /// <summary>Renames a connection across every environment.</summary>
    void RenameConnection(OpenModelState model, string oldName, string newName);

    /// <summary>Adds the model's OneLake connections that are not yet registered
    /// and returns their names.</summary>
    IReadOnlyList<string> AddMissingOneLakeConnections(OpenModelState model);

    /// <summary>
    /// Connection ids across all environments.
    /// </summary>
    IEnumerable<string> GetAllDataSourceIds(OpenModelState model);

    /// <summary>
    /// Publish target resolved for the active environment.
    /// </summary>
    PublishTargetConfig GetEffectivePublishTarget(OpenModelState model);

    /// <summary>
    /// Moves settings from the older layout into environment profiles.
    /// </summary>
    void MigrateLegacySettings(OpenModelState model);
}
