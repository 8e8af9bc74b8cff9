namespace AldaNo.Core.Models;

/// <summary>
/// The view shown for the active model. Tmsl is the callers' other name for Bim (the model as
/// TMSL JSON).
/// </summary>
public enum ExplorerViewMode
{
    Files,
    Diagram,
    Data,
    TmdlView,
    Tmdl,
    Bim,
    Health,

    Tmsl = Bim
}
