using Microsoft.AnalysisServices.Tabular;
using AldaNo.Core.Models;

namespace AldaNo.Core.Helpers;

/// <summary>
/// The name a model answers to on a published target.
/// </summary>
public static class PublishDatabaseName
{
    /// <summary>
    /// A database's own display name — <c>Model.Name</c> when the model carries one, else
    /// <see cref="Database.Name"/>.
    /// </summary>
    public static string? Default(Database? database) =>
        database?.Model?.Name ?? database?.Name;

    /// <summary>
    /// Where <paramref name="database"/> lands on the target — the typed override, trimmed, or
    /// <see cref="Default"/> when none is set; empty when neither yields a name.
    /// </summary>
    public static string Resolve(PublishTargetConfig target, Database database)
    {
        // A whitespace-only override counts as none.
        if (string.IsNullOrWhiteSpace(target.TargetDatabaseName))
        {
            // Empty, never null, when neither model nor database has a name.
            return Default(database) ?? "";
        }
        return target.TargetDatabaseName.Trim();
    }
}
