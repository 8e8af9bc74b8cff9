namespace AldaNo.UI.Services;

/// <summary>Outcome of a self-uninstall attempt.</summary>
public sealed record UninstallResult(bool Removed, string Instructions);
