namespace AldaNo.Core.Models;

/// <summary>
/// What a DAX query target points at. Local is the callers' other name for LocalDesktop.
/// </summary>
public enum DaxTargetKind
{
    WorkingModel,
    Environment,
    LocalDesktop,

    Local = LocalDesktop
}
