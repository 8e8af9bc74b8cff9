using Microsoft.AnalysisServices.Tabular;
using Microsoft.Extensions.Logging;
using AldaNo.Core.Models;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.Core.Helpers;

/// <summary>
/// Keeps a model's environments (the profiles of the model annotation <c>SME_Environments</c>) in
/// step with the working workspace it carries (<c>SME_ProcessWorkspace</c>): the open reports
/// whether the workspace brings its Entra ids; the save gives every environment's publish target
/// that has none the workspace's ids, creating the Development environment for a model without one.
/// </summary>
public static class ModelEnvironmentUpgrader
{
    /// <summary>The layout of the environments kept in <c>SME_Environments</c>.</summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// What the open found for the workspace read from the file, before the model is handed on:
    /// a workspace carrying its tenant id counts as paired, one without as skipped. Nothing is
    /// created or moved here; the save does the writing.
    /// </summary>
    public static Task<EnvironmentUpgradeReport> UpgradeAsync(
        ProcessWorkspaceConfig? processWorkspace, IEnvironmentService environmentService, ILogger logger)
    {
        var paired = !string.IsNullOrWhiteSpace(processWorkspace?.TenantId);
        var report = new EnvironmentUpgradeReport(
            Created: 0,
            Skipped: processWorkspace != null && !paired ? 1 : 0,
            AlreadyPaired: paired ? 1 : 0,
            SchemaVersion: CurrentSchemaVersion,
            Migrated: false);
        logger.LogDebug("Environment upgrade on open: {Report}", report);
        return Task.FromResult(report);
    }

    /// <summary>
    /// Before a save: a model with no environment gets the Development one, and each publish
    /// target without a tenant id takes the tenant and client ids of the model's working workspace.
    /// </summary>
    public static Task BackfillAzureIdsForSaveAsync(
        Database database,
        string displayName,
        EnvironmentUpgradeReport? environments,
        IEnvironmentService environmentService,
        ILogger logger)
    {
        var state = new OpenModelState { DisplayName = displayName, TomModel = database };
        if (environmentService.GetEnvironments(state).Profiles.Count == 0)
            environmentService.AddEnvironment(state, "Development", EnvironmentService.AutoCreatedEnvironmentId);

        var workspace = ProcessWorkspaceAnnotation.Read(database.Model);
        var filled = 0;
        if (!string.IsNullOrWhiteSpace(workspace?.TenantId))
        {
            foreach (var profile in environmentService.GetEnvironments(state).Profiles)
            {
                if (profile.PublishTarget is not { } target || !string.IsNullOrWhiteSpace(target.TenantId)) continue;
                target.TenantId = workspace.TenantId;
                target.ClientId ??= workspace.ClientId;
                environmentService.UpdateEnvironment(state, profile);
                filled++;
            }
        }
        logger.LogInformation("Backfilled Entra ids on {Count} environment(s) of {Model}; on open: {Report}", filled, displayName, environments);
        return Task.CompletedTask;
    }
}
