namespace AldaNo.Core.Models;

/// <summary>
/// Serialization format for a model on disk or in a transfer.
/// </summary>
public enum ModelFormat
{
    /// <summary>
    /// Bim is the first member, so a defaulted ModelFormat reads as Bim.
    /// </summary>
    Bim,
    Tmdl,
    /// <summary>A Power BI project's semantic model: a TMDL folder under <c>definition/</c>.</summary>
    PbixProject,

    // Other names the callers use for the same formats.
    BimSingleFile = Bim,
    Tmsl = Bim,
    PowerBiPbix = Bim,
    TmdlFolder = Tmdl,
    Folder = Tmdl
}

/// <summary>
/// Version constants for AldaNo Project files (.smp).
/// </summary>
public static class ProjectFileSchema
{
    /// <summary>
    /// Project file schema version that this build writes.
    /// </summary>
    public const int CurrentVersion = 3;

    /// <summary>
    /// The user file name is the project file name plus ".user", so the two sit side by side in one
    /// folder.
    /// </summary>
    public const string ProjectFileName = "project.smp";
    public const string UserFileName = "project.smp.user";
}
