namespace AldaNo.Core.Models;

/// <summary>
/// The kind of model a TMDL folder holds, detected when it is opened.
/// </summary>
public enum CompatibilityModeFormat
{
    Analysis,
    Composite,
    PbixProject
}
