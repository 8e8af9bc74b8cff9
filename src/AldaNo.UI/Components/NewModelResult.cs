using AldaNo.Core.Models;

namespace AldaNo.UI.Components;

/// <summary>
/// Values the new-model dialog returns: the display name, the path the model is created at (a folder for
/// TMDL, a .bim file for BIM), its format and compatibility level.
/// </summary>
public class NewModelResult
{
    public string Name { get; set; } = "";
    public string SavePath { get; set; } = "";
    public ModelFormat Format { get; set; }
    public int CompatibilityLevel { get; set; }
}
