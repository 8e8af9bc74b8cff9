using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AnalysisServices.Tabular;
using JsonSerializer = System.Text.Json.JsonSerializer;
using AldaNo.Core.Connectors;
using AldaNo.Core.Helpers;
using AldaNo.Core.Models;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.Core.Services;

/// <summary>
/// Keeps a model's environment profiles as one JSON TOM model annotation
/// (<c>SME_Environments</c>), so they travel with the model file. Every change is written back to
/// the annotation at once; saving the model persists it.
/// </summary>
public class EnvironmentService : IEnvironmentService
{
    /// <summary>The fixed id of the environment created for a model that had none, so a model
    /// re-created the same way gets the same profile.</summary>
    public static readonly Guid AutoCreatedEnvironmentId = new("5e7a1d0c-0000-4000-8000-00000000e0d1");

    private const string AnnotationName = "SME_Environments";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = false,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly ICredentialService _credentials;
    private readonly DebugLogService? _debugLog;

    public EnvironmentService(ICredentialService credentials, DebugLogService? debugLog = null)
    {
        _credentials = credentials;
        _debugLog = debugLog;
    }

    public EnvironmentProfileSet GetEnvironments(OpenModelState model)
    {
        var raw = model?.TomModel?.Model?.Annotations.Find(AnnotationName)?.Value;
        if (string.IsNullOrEmpty(raw)) return new EnvironmentProfileSet();
        // A malformed annotation reads as empty; the next change overwrites it.
        try
        {
            return JsonSerializer.Deserialize<EnvironmentProfileSet>(raw, JsonOptions) ?? new EnvironmentProfileSet();
        }
        catch (JsonException ex)
        {
            _debugLog?.LogError("Environments", $"Failed to read {AnnotationName} annotation: {ex.Message}", ex.ToString());
            return new EnvironmentProfileSet();
        }
    }

    private void Save(OpenModelState model, EnvironmentProfileSet set)
    {
        var tom = model.TomModel?.Model;
        if (tom == null)
        {
            _debugLog?.LogError("Environments", "Cannot save environments: model has no TOM model.");
            return;
        }
        var json = JsonSerializer.Serialize(set, JsonOptions);
        var existing = tom.Annotations.Find(AnnotationName);
        if (existing == null) tom.Annotations.Add(new Annotation { Name = AnnotationName, Value = json });
        else existing.Value = json;
    }

    /// <summary>The profile marked active, else the first one; a model with none gets a fresh,
    /// unsaved Development profile.</summary>
    public EnvironmentProfile GetActiveEnvironment(OpenModelState model)
    {
        var set = GetEnvironments(model);
        return set.Profiles.FirstOrDefault(p => p.Id == set.ActiveProfileId)
               ?? set.Profiles.FirstOrDefault()
               ?? new EnvironmentProfile();
    }

    public void SetActiveEnvironment(OpenModelState model, Guid profileId)
    {
        var set = GetEnvironments(model);
        if (set.Profiles.All(p => p.Id != profileId))
            throw new ArgumentException($"No environment with id {profileId}.", nameof(profileId));
        set.ActiveProfileId = profileId;
        model.ActiveEnvironmentId = profileId;
        Save(model, set);
    }

    /// <summary>
    /// An existing profile with <paramref name="idOverride"/> is returned as it is, so adding the
    /// auto-created environment twice keeps one. The first profile of a model becomes active.
    /// </summary>
    public EnvironmentProfile AddEnvironment(OpenModelState model, string name, Guid? idOverride = null)
    {
        var set = GetEnvironments(model);
        if (idOverride is { } id && set.Profiles.FirstOrDefault(p => p.Id == id) is { } existing)
            return existing;

        var profile = new EnvironmentProfile { Id = idOverride ?? Guid.NewGuid(), Name = name, IsDefault = set.Profiles.Count == 0 };
        // Every known connection is registered in the new profile too, with empty properties.
        foreach (var connectionId in AllIds(set))
        {
            var type = set.Profiles.Select(p => p.DataSources.GetValueOrDefault(connectionId)?.ConnectorType).FirstOrDefault(t => !string.IsNullOrEmpty(t)) ?? "";
            profile.DataSources[connectionId] = new DataSourceConnection { ConnectorType = type };
        }
        set.Profiles.Add(profile);
        set.ActiveProfileId ??= profile.Id;
        Save(model, set);
        _debugLog?.Log("Environments", $"Added environment '{name}' ({profile.Id})");
        return profile;
    }

    public void UpdateEnvironment(OpenModelState model, EnvironmentProfile profile)
    {
        var set = GetEnvironments(model);
        var index = set.Profiles.FindIndex(p => p.Id == profile.Id);
        if (index < 0)
            throw new ArgumentException($"No environment with id {profile.Id}.", nameof(profile));
        set.Profiles[index] = profile;
        Save(model, set);
    }

    /// <summary>Deleting the active profile makes the first remaining one active.</summary>
    public void DeleteEnvironment(OpenModelState model, Guid profileId)
    {
        var set = GetEnvironments(model);
        if (set.Profiles.RemoveAll(p => p.Id == profileId) == 0) return;
        if (set.ActiveProfileId == profileId)
            set.ActiveProfileId = set.Profiles.FirstOrDefault()?.Id;
        Save(model, set);
    }

    public bool MoveEnvironmentUp(OpenModelState model, Guid profileId) => Move(model, profileId, -1);

    public bool MoveEnvironmentDown(OpenModelState model, Guid profileId) => Move(model, profileId, +1);

    private bool Move(OpenModelState model, Guid profileId, int step)
    {
        var set = GetEnvironments(model);
        var index = set.Profiles.FindIndex(p => p.Id == profileId);
        var target = index + step;
        if (index < 0 || target < 0 || target >= set.Profiles.Count) return false;
        (set.Profiles[index], set.Profiles[target]) = (set.Profiles[target], set.Profiles[index]);
        Save(model, set);
        return true;
    }

    /// <summary>The copy is a deep copy (through JSON) with a new id, placed after its source.</summary>
    public EnvironmentProfile DuplicateEnvironment(OpenModelState model, Guid sourceId, string newName)
    {
        var set = GetEnvironments(model);
        var index = set.Profiles.FindIndex(p => p.Id == sourceId);
        if (index < 0)
            throw new ArgumentException($"No environment with id {sourceId}.", nameof(sourceId));
        var copy = JsonSerializer.Deserialize<EnvironmentProfile>(JsonSerializer.Serialize(set.Profiles[index], JsonOptions), JsonOptions)!;
        copy.Id = Guid.NewGuid();
        copy.Name = newName;
        copy.IsDefault = false;
        set.Profiles.Insert(index + 1, copy);
        Save(model, set);
        return copy;
    }

    public ConnectorConfig? GetEffectiveConnection(OpenModelState model, string connectionId) =>
        ToConfig(GetActiveEnvironment(model), connectionId);

    public ConnectorConfig? GetConnectionForEnvironment(OpenModelState model, Guid environmentId, string connectionId)
    {
        var profile = GetEnvironments(model).Profiles.FirstOrDefault(p => p.Id == environmentId)
                      ?? throw new ArgumentException($"No environment with id {environmentId}.", nameof(environmentId));
        return ToConfig(profile, connectionId);
    }

    public ConnectorConfig? ResolveConnectorConfigOrNull(OpenModelState model, Guid environmentId, string connectionId)
    {
        try { return GetConnectionForEnvironment(model, environmentId, connectionId); }
        catch (ArgumentException) { return null; }
    }

    /// <summary>
    /// The profile's connection with its vaulted secrets filled in, ready for a connector. Throws
    /// <see cref="ArgumentException"/> when the profile has no such connection.
    /// </summary>
    private ConnectorConfig ToConfig(EnvironmentProfile profile, string connectionId)
    {
        if (!profile.DataSources.TryGetValue(connectionId, out var connection))
            throw new ArgumentException($"Environment '{profile.Name}' has no connection '{connectionId}'.", nameof(connectionId));
        return new ConnectorConfig(connection.ConnectorType,
            ConnectionSecretVault.Hydrate(connection.Properties, connection.CredentialKey, _credentials));
    }

    public ResolvedEnvironment? TryResolve(OpenModelState model, string environmentName)
    {
        var target = GetEnvironments(model).Profiles.FirstOrDefault(p => p.Name == environmentName)?.PublishTarget;
        if (target == null || string.IsNullOrWhiteSpace(target.ServerUrl) || string.IsNullOrWhiteSpace(target.TargetDatabaseName))
            return null;
        return new ResolvedEnvironment(environmentName, target.ServerUrl, target.TargetDatabaseName, target.ToProcessWorkspaceConfig());
    }

    public void AddDataSource(OpenModelState model, string connectionId, string connectorType, Dictionary<string, string> defaultProperties)
    {
        var set = GetEnvironments(model);
        foreach (var profile in set.Profiles)
        {
            profile.DataSources[connectionId] = new DataSourceConnection
            {
                ConnectorType = connectorType,
                Properties = new Dictionary<string, string>(defaultProperties),
            };
            // Secrets go to the credential store under the connection's key, never into the model.
            ConnectionSecretVault.Scrub(profile.DataSources[connectionId], _credentials);
        }
        Save(model, set);
    }

    public void UpdateDataSource(OpenModelState model, Guid environmentId, string connectionId, DataSourceConnection dataSource)
    {
        var set = GetEnvironments(model);
        var profile = set.Profiles.FirstOrDefault(p => p.Id == environmentId)
                      ?? throw new ArgumentException($"No environment with id {environmentId}.", nameof(environmentId));
        profile.DataSources[connectionId] = dataSource;
        Save(model, set);
    }

    public void RemoveDataSource(OpenModelState model, string connectionId)
    {
        var set = GetEnvironments(model);
        foreach (var profile in set.Profiles)
            profile.DataSources.Remove(connectionId);
        // A web connection's parameters go with it, as they follow it on a rename.
        if (model.TomModel?.Model is { } tom)
            foreach (var parameter in WebSourceParameters.OwnedBy(tom, connectionId).ToList())
                tom.Expressions.Remove(parameter);
        Save(model, set);
    }

    public void RenameConnection(OpenModelState model, string oldName, string newName)
    {
        var set = GetEnvironments(model);
        foreach (var profile in set.Profiles)
        {
            if (profile.DataSources.Remove(oldName, out var connection))
                profile.DataSources[newName] = connection;
        }
        // A web connection's parameters keep their names and follow it by their annotation.
        if (model.TomModel?.Model is { } tom)
            WebSourceParameters.RenameConnection(tom, oldName, newName);
        Save(model, set);
    }

    /// <summary>
    /// Registers each OneLake expression of the model that no environment knows yet, pointing at
    /// the workspace and item the expression reads now.
    /// </summary>
    public IReadOnlyList<string> AddMissingOneLakeConnections(OpenModelState model)
    {
        var tom = model.TomModel?.Model;
        if (tom == null) return [];
        var known = GetAllDataSourceIds(model).ToHashSet();
        var added = new List<string>();
        foreach (var expression in tom.Expressions)
        {
            if (known.Contains(expression.Name) || !OneLakeSource.TryParse(expression.Expression, out var address)) continue;
            AddDataSource(model, expression.Name, OneLakeSource.ConnectorType, new Dictionary<string, string>
            {
                [OneLakeSource.WorkspaceIdProperty] = address!.Workspace,
                [OneLakeSource.ItemIdProperty] = address.Item,
            });
            added.Add(expression.Name);
        }
        return added;
    }

    public IEnumerable<string> GetAllDataSourceIds(OpenModelState model) => AllIds(GetEnvironments(model));

    private static IEnumerable<string> AllIds(EnvironmentProfileSet set) =>
        set.Profiles.SelectMany(p => p.DataSources.Keys).Distinct().ToList();

    public PublishTargetConfig GetEffectivePublishTarget(OpenModelState model) =>
        GetActiveEnvironment(model).PublishTarget ?? model.PublishTarget ?? new PublishTargetConfig();

    /// <summary>
    /// Moves a publish target kept on the model itself (the layout before environments) into the
    /// active environment, creating a Development environment when the model has none.
    /// </summary>
    public void MigrateLegacySettings(OpenModelState model)
    {
        if (model.PublishTarget == null) return;
        var set = GetEnvironments(model);
        var active = set.Profiles.FirstOrDefault(p => p.Id == set.ActiveProfileId) ?? set.Profiles.FirstOrDefault()
                     ?? AddEnvironment(model, "Development", AutoCreatedEnvironmentId);
        if (active.PublishTarget == null)
        {
            active.PublishTarget = model.PublishTarget;
            UpdateEnvironment(model, active);
        }
        model.PublishTarget = null;
    }
}
