using AldaNo.Core.Models;
using Microsoft.AnalysisServices.Tabular;

namespace AldaNo.Core.Helpers;

/// <summary>
/// Where the model files live in a project: each model gets its own subfolder named after it. A TMSL
/// model keeps <c>Model.bim</c> inside that folder; a TMDL model is the folder itself.
/// </summary>
public static class ModelLayout
{
    /// <summary>
    /// TMSL model definition filename, inside the model folder.
    /// </summary>
    public const string BimFileName = "Model.bim";

    /// <summary>
    /// The name is combined unchecked; it is expected to have passed ModelFileNameValidator, since
    /// a rooted name would replace the project folder.
    /// </summary>
    public static string ModelFolderFor(string projectFolder, string modelName) => Path.Combine(projectFolder, modelName);

    /// <summary>
    /// Every format other than Tmsl is treated as a TMDL folder.
    /// </summary>
    public static string PathFor(string projectFolder, string modelName, ModelFormat format) =>
        format == ModelFormat.Tmsl
            ? Path.Combine(projectFolder, modelName, BimFileName)
            : Path.Combine(projectFolder, modelName);

}
