/*
 * Declares a Fabric ontology item record and an exception that derives from FabricRestException,
 * so catch blocks for the base type also catch it.
 */
using System;

namespace AldaNo.Core.Services.Interfaces;

public record FabricOntologyItem(
    Guid Id,
    string DisplayName,
    string Description,
    Guid WorkspaceId);

public class FabricOntologyException : FabricRestException
{
    public FabricOntologyException(string message)
        : base(message)
    {
    }

    public FabricOntologyException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
