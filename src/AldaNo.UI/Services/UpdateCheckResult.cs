/*
 * Holds one update check's outcome, with an optional latest version and error text.
 */
namespace AldaNo.UI.Services;

public sealed record UpdateCheckResult(
    UpdateCheckOutcome Outcome,
    string? LatestVersion,
    string? Error);
