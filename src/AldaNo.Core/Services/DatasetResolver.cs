using AldaNo.Core.Models;

namespace AldaNo.Core.Services;

/// <summary>
/// Names the dataset an environment points at.
/// </summary>
public static class DatasetResolver
{
    /// <summary>The catalog (database or dataset name) on the environment's server.</summary>
    public static string ResolveCatalog(ResolvedEnvironment environment) => environment.DatabaseName;
}
