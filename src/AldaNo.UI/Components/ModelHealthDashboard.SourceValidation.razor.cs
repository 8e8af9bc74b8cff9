using Microsoft.AspNetCore.Components;
using MudBlazor;
using AldaNo.Core.Models;
using AldaNo.Core.Services;
using AldaNo.UI.Services;
using Microsoft.AnalysisServices.Tabular;

namespace AldaNo.UI.Components;

public partial class ModelHealthDashboard : ComponentBase, IDisposable
{
    // ── Environment routing ─────────────────────────────────────────

    /// <summary>
    /// Validates model table partitions against the source database objects.
    /// When no model is loaded or no suitable environment is found, the check
    /// is skipped and null is returned. Failures other than cancellation are
    /// logged and also yield null.
    /// </summary>
    private async System.Threading.Tasks.Task<PublishValidationResult?> ValidateModelAgainstSourceObjectsAsync(OpenModelState model, CancellationToken ct)
    {
        var tmModel = model.TomModel?.Model;
        if (tmModel == null) return null;

        // With the working model as source, use the active environment;
        // otherwise use the first database environment.
        EnvironmentProfile? active;
        if (_source == WorkingModelSource)
        {
            active = EnvironmentService.GetActiveEnvironment(model);
        }
        else
        {
            var envSet = EnvironmentService.GetEnvironments(model);
            active = envSet?.Profiles.FirstOrDefault(p => p.Mode == AldaNo.Core.Models.EnvironmentMode.Database);
        }
        // No matching environment means there is nothing to validate against, so the check is
        // skipped.
        if (active == null) return null;

        try
        {
            // The id is copied out so the connector callback resolves against this environment
            // even if the routing choice changes before the validator invokes it.
            var envId = active.Id;
            // When no connector config resolves for the environment, an empty config is handed
            // over instead of null.
            var result = await PublishSchemaValidator.ValidateAsync(
                tmModel,
                conn => EnvironmentService.ResolveConnectorConfigOrNull(model, envId, conn) ?? new AldaNo.Core.Connectors.ConnectorConfig(),
                ConnectorRegistry.Get,
                ct);

            // Warnings are only counted and logged here; the full result, warnings included, is
            // still returned to the caller.
            var sourceWarnings = result.Issues.Count(i => i.Severity == SchemaIssueSeverity.Warning);
            if (sourceWarnings > 0)
                DebugLogService.Log("ModelHealth", $"Source schema validation against '{active.Name}': {sourceWarnings} source issue(s) could not be validated (logged, not shown).");

            return result;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than logged so the caller sees an aborted check as
            // cancelled, not as a skipped one; the general catch below would otherwise swallow it
            // and return null.
            throw;
        }
        catch (Exception ex)
        {
            DebugLogService.LogError("ModelHealth", $"Source schema validation failed: {ex.Message}", ex.ToString());
            return null;
        }
    }
}
