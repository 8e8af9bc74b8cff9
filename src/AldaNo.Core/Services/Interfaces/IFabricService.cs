/*
 * Declares a disposable service that returns read-only lists of semantic model records, either
 * unscoped or for one workspace id, with an optional account reference that defaults to null.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Identity.Client;

namespace AldaNo.Core.Services.Interfaces;

public interface IFabricService : IDisposable
{
    Task<IReadOnlyList<FabricSemanticModel>> LoadFabricSemanticModelsAsync(AuthAccountRef account = null);
    Task<IReadOnlyList<FabricSemanticModel>> GetSemanticModelsInWorkspaceAsync(Guid workspaceId, AuthAccountRef account = null);
}

/// <summary>
/// ConfiguredBy is typed as a timestamp, like ModifiedDateTime, and either may be null.
/// </summary>
public record FabricSemanticModel(
    Guid Id,
    string Name,
    string Description,
    Guid WorkspaceId,
    DateTimeOffset? ConfiguredBy,
    DateTimeOffset? ModifiedDateTime);
