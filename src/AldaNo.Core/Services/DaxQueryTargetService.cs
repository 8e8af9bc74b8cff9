using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AnalysisServices.Tabular;
using AldaNo.Core.Helpers;
using AldaNo.Core.Models;
using AldaNo.Core.Services.Interfaces;
using ProcessWorkspaceType = AldaNo.Core.Models.WorkspaceType;

namespace AldaNo.Core.Services;

/// <summary>
/// Lists the places DAX can be evaluated against — the model's working copy plus
/// every environment with a publish target — so the DAX Query dialog can offer
/// them in a picker.
/// </summary>
public class DaxQueryTargetService
{
    private readonly IEnvironmentService _environments;
    private readonly DebugLogService _debugLog;

    public DaxQueryTargetService(IEnvironmentService environments, DebugLogService debugLog)
    {
        _environments = environments;
        _debugLog = debugLog;
    }

    /// <summary>
    /// Picks the target to pre-select in the dialog. Honours an explicit preference
    /// when it matches, otherwise the first queryable target, otherwise the first
    /// target overall (so the picker always has something to show).
    /// </summary>
    public static DaxQueryTarget? PickPreferred(IReadOnlyList<DaxQueryTarget>? targets, string? preferLabel, DaxTargetKind? preferKind)
    {
        if (targets == null || targets.Count == 0)
            return null;

        if (preferLabel != null || preferKind != null)
        {
            // Kind and label must both match when both are given; a null criterion matches
            // anything. Only the first match wins, so duplicate labels resolve by list order.
            var wanted = targets.FirstOrDefault(t =>
                (preferKind == null || t.Kind == preferKind) &&
                (preferLabel == null || string.Equals(t.Label, preferLabel, StringComparison.OrdinalIgnoreCase)));
            if (wanted != null)
                return wanted;
        }

        // With nothing queryable, the first target is returned anyway, so a non-empty list never
        // yields null.
        return targets.FirstOrDefault(t => t.IsQueryable) ?? targets[0];
    }

    /// <summary>Reads the model file from disk and returns its query targets.</summary>
    public IReadOnlyList<DaxQueryTarget> GetTargets(string modelOpenPath, bool isTmdl, string? modelDisplayName)
    {
        try
        {
            return GetTargets(ModelDeserializer.Deserialize(modelOpenPath, isTmdl), modelDisplayName);
        }
        catch (Exception ex)
        {
            // Failures here are logged and turned into an empty list, so callers get no exception
            // and PickPreferred then returns null.
            _debugLog.LogError("DaxQueryTarget", $"Failed to read targets for '{modelOpenPath}': {ex.Message}", ex.ToString());
            return Array.Empty<DaxQueryTarget>();
        }
    }

    /// <summary>
    /// Returns the working-model target followed by one target per environment, read
    /// from an already-deserialized model.
    /// </summary>
    public IReadOnlyList<DaxQueryTarget> GetTargets(Microsoft.AnalysisServices.Tabular.Database db, string? modelDisplayName)
    {
        try
        {
            var working = ProcessWorkspaceAnnotation.Read(db.Model);
            var environments = _environments.GetEnvironments(new OpenModelState { TomModel = db });

            // The working-model target is always first, even when it is not queryable, so index 0
            // is stable for the picker.
            var targets = new List<DaxQueryTarget> { BuildWorkingModelTarget(working, modelDisplayName) };

            // A null environment result still yields the working-model target alone.
            if (environments != null)
            {
                foreach (var env in environments.Profiles)
                    targets.Add(BuildEnvironmentTarget(env));
            }

            return targets;
        }
        catch (Exception ex)
        {
            _debugLog.LogError("DaxQueryTarget", $"Failed to build targets for '{modelDisplayName}': {ex.Message}", ex.ToString());
            return Array.Empty<DaxQueryTarget>();
        }
    }

    private static DaxQueryTarget BuildWorkingModelTarget(ProcessWorkspaceConfig? working, string? modelDisplayName)
    {
        if (working == null)
        {
            return new DaxQueryTarget
            {
                Label = "Working Model",
                Kind = DaxTargetKind.WorkingModel,
                IsQueryable = false,
                UnavailableReason = "No working workspace is configured for this model.",
            };
        }

        // This mutates the config read from the model annotation, so the auth type seen by the
        // caller is the query one.
        ApplyQueryAuth(working);

        return new DaxQueryTarget
        {
            Label = "Working Model",
            Kind = DaxTargetKind.WorkingModel,
            Config = working,
            DeployedModelName = DeriveDeployedName(modelDisplayName, working),
            IsQueryable = true,
        };
    }

    private static DaxQueryTarget BuildEnvironmentTarget(EnvironmentProfile env)
    {
        var target = env.PublishTarget;
        if (target == null)
        {
            return new DaxQueryTarget
            {
                Label = env.Name,
                Kind = DaxTargetKind.Environment,
                IconColor = env.IconColor,
                IsQueryable = false,
                UnavailableReason = "This environment has no publish target configured.",
            };
        }

        var deployedName = target.TargetDatabaseName;
        // Whitespace-only names count as missing; without a database name there is nothing to
        // connect to.
        if (string.IsNullOrWhiteSpace(deployedName))
        {
            return new DaxQueryTarget
            {
                Label = env.Name,
                Kind = DaxTargetKind.Environment,
                IconColor = env.IconColor,
                IsQueryable = false,
                UnavailableReason = "This environment's publish target has no database name configured.",
            };
        }

        var config = target.ToProcessWorkspaceConfig();
        // The config comes from ToProcessWorkspaceConfig, and ApplyQueryAuth sets AuthType on that
        // returned object, not on the target's own settings.
        ApplyQueryAuth(config);

        return new DaxQueryTarget
        {
            Label = env.Name,
            Kind = DaxTargetKind.Environment,
            IconColor = env.IconColor,
            Config = config,
            DeployedModelName = deployedName,
            IsQueryable = true,
        };
    }

    /// <summary>
    /// Sets the auth type to use for XMLA query connections, chosen by the workspace type.
    /// </summary>
    public static void ApplyQueryAuth(ProcessWorkspaceConfig config)
        => config.AuthType = config.WorkspaceType == ProcessWorkspaceType.Fabric
            ? ProcessWorkspaceAuthType.Browser
            : ProcessWorkspaceAuthType.Token;

    /// <summary>
    /// The deployed database name is the sanitized model name plus the target's suffix.
    /// </summary>
    internal static string DeriveDeployedName(string? modelDisplayName, ProcessWorkspaceConfig config)
        => new string((modelDisplayName ?? "").Where(c => char.IsLetterOrDigit(c) || c == '_').ToArray())
           + config.DeployedModelSuffix;
}
