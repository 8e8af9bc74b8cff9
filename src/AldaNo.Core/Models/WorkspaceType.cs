namespace AldaNo.Core.Models;

/// <summary>
/// Shared workspace type enum used across the app.
/// </summary>
public enum WorkspaceType
{
    /// <summary>
    /// SSAS is the first member and so the default for an unset workspace type.
    /// </summary>
    SSAS,
    AzureAnalysisServices,
    Fabric,

    // Other names the callers use for the same targets.
    AzureAS = AzureAnalysisServices,
    PowerBI = Fabric,
    PowerBIService = Fabric,
    FabricWorkspace = Fabric,
    Cloud = Fabric,
    Template = Fabric
}
