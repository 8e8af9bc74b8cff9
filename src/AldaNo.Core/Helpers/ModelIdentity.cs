using Microsoft.AnalysisServices.Tabular;

namespace AldaNo.Core.Helpers;

/// <summary>
/// The display name of an opened model: the model's own name unless it is a generic one
/// ("Model", "Semantic Model"), else the database name, which the open has already filled.
/// </summary>
public static class ModelIdentity
{
    public static string Resolve(Database database) =>
        (ModelPathDisplay.IsGenericModelName(database.Model?.Name) ? null : database.Model?.Name) ?? database.Name;
}
