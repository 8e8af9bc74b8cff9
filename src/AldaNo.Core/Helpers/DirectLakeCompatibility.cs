/*
 * Gives the lowest compatibility level Direct Lake accepts, tests a model's level against it, and
 * builds the question asked before raising the level.
 */
namespace AldaNo.Core.Helpers;

/// <summary>
/// Direct Lake needs compatibility level 1604 or higher.
/// </summary>
public static class DirectLakeCompatibility
{
    public const int MinLevel = 1604;

    /// <summary>
    /// The comparison is strict, so a model at 1604 needs nothing, while one at 1600 needs an
    /// upgrade.
    /// </summary>
    public static bool NeedsUpgrade(int level) => level < MinLevel;

    /// <summary>
    /// The prompt text reads MinLevel, so changing the constant also updates the message.
    /// </summary>
    public static string UpgradePrompt(int level) =>
        $"Direct Lake needs compatibility level {MinLevel} or higher. This model is at {level}. " +
        $"Raise it to {MinLevel}? Fabric and Power BI support this level; SQL Server Analysis Services before 2025 doesn't. " +
        "Once the model is published at the new level, the server can't lower it again.";
}
