namespace AldaNo.Core.Helpers;

/// <summary>
/// Trailing semicolons are all removed, so " Server=x;; " becomes "Server=x".
/// </summary>
public static class ConnectionStringHelper
{
    /// <summary>
    /// Removes surrounding whitespace and trailing semicolons so users can paste
    /// either "key=value" or "key=value;" interchangeably.
    /// </summary>
    public static string TrimConnectionValue(string value) =>
        value.Trim().TrimEnd(';').Trim();
}
