namespace AldaNo.Core.Helpers;

/// <summary>
/// What applying an environment's connections to a model did.
/// </summary>
/// <param name="Swapped">Data sources re-pointed at the environment's connection.</param>
/// <param name="Unmatched">Data sources the environment has no connection for; a name ending in
/// " (OneLake)" still needs a lakehouse.</param>
public sealed record EnvironmentConnectionApplyResult(
    IReadOnlyList<string> Swapped,
    IReadOnlyList<string> Unmatched);
