using System;
using System.Linq;
using Microsoft.AnalysisServices;
using Microsoft.AnalysisServices.Core;
using Tabular = Microsoft.AnalysisServices.Tabular;
using AldaNo.Core.Models;

namespace AldaNo.Core.Helpers;

/// <summary>
/// A deep copy of the open model, re-pointed through the selected environment, for a process.
/// </summary>
/// <remarks>
/// A copy rather than the open model, so applying an environment leaves the open model untouched.
/// </remarks>
/// <param name="BlockingError">Non-null when the selected environment cannot apply to this source — the process must then stop.</param>
public sealed record WorkingCopy(
    Tabular.Database Database,
    string? EnvironmentName,
    EnvironmentConnectionApplyResult? Applied,
    string? BlockingError);

/// <summary>
/// Only static helpers here; the copy itself is the WorkingCopy record.
/// </summary>
public static class WorkingCopyConnections
{
    /// <summary>The suffix on an unmatched source that still needs a lakehouse.</summary>
    private const string OneLakeSuffix = " (OneLake)";

    /// <summary>
    /// Builds the working copy and applies <paramref name="activeEnvironment"/> to it.
    /// </summary>
    /// <remarks>
    /// A null <paramref name="activeEnvironment"/> returns the plain copy, and a lakehouse gap comes
    /// back in <see cref="WorkingCopy.BlockingError"/> for the caller to stop the process on.
    /// </remarks>
    public static WorkingCopy Prepare(Tabular.Database source, EnvironmentProfile? activeEnvironment)
    {
        // Compatibility level is copied deliberately: PowerQuery partitions are only valid on a
        // 1600+ model.
        Tabular.Database working = new()
        {
            Name = source.Name,
            ID = source.ID,
            CompatibilityLevel = source.CompatibilityLevel,
            Model = new Tabular.Model(),
        };
        // The copy goes into an empty model, so later edits to the working model never reach
        // source.Model.
        source.Model.CopyTo(working.Model);

        // With no environment nothing is re-pointed, and EnvironmentName, Applied and
        // BlockingError all stay null.
        if (activeEnvironment == null)
            return new WorkingCopy(working, null, null, null);

        EnvironmentConnectionApplyResult applied =
            EnvironmentConnectionApplier.Apply(working.Model, activeEnvironment.DataSources);

        // Picks out the unmatched sources that still need a lakehouse.
        var lakehouseGaps = applied.Unmatched
            .Where(u => u.EndsWith(OneLakeSuffix, StringComparison.Ordinal))
            .Select(u => u[..^OneLakeSuffix.Length]).ToList();

        // Any unmatched source without the suffix is left in Applied and does not block; only
        // lakehouse gaps stop the process.
        string? blocking = lakehouseGaps.Count == 0 ? null
            : $"The active environment '{activeEnvironment.Name}' has no lakehouse set for " +
              $"'{string.Join("', '", lakehouseGaps)}'. Choose one under Environments → Data Source " +
              "Connections, then process again.";

        // The copy is returned even when blocked, and the caller decides whether to stop on
        // BlockingError.
        return new WorkingCopy(working, activeEnvironment.Name, applied, blocking);
    }
}
