/*
 * Lists the three distinct merge strategies plus one alias.
 */
namespace AldaNo.Core.Services.Interfaces;

public enum MergeStrategy
{
    FastForward,
    Merge,
    Rebase,
    /// <summary>
    /// This alias has FastForward's value 0, so the two compare equal.
    /// </summary>
    FastForwardOnly = FastForward
}
