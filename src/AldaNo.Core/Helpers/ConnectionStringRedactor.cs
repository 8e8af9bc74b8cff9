using System.Text.RegularExpressions;

namespace AldaNo.Core.Helpers;

/// <summary>
/// Scrubs credential-bearing ADO.NET key/value pairs from a connection string. Used by any
/// debug-log line that touches a connection string — those lines are often pasted back for
/// troubleshooting, so a leaked <c>Password</c>/<c>Client Secret</c>/etc. would otherwise ride
/// along in plain text.
/// </summary>
public static partial class ConnectionStringRedactor
{
    /// <summary>
    /// \b keeps keys from matching inside longer words. The value runs to the next ';', so
    /// "Server=s;Password=abc;" becomes "Server=s;Password=[REDACTED];".
    /// </summary>
    [GeneratedRegex(
        @"\b(password|pwd|user\s*id|uid|secret|client\s*secret|application\s*secret|accountkey|account\s*key|sharedaccesskey|shared\s*access\s*signature|sas|token|accesstoken|access\s*token|apikey|api\s*key)\s*=\s*[^;]*",
        RegexOptions.IgnoreCase)]
    private static partial Regex SecretPairs();

    /// <summary>
    /// Returns <paramref name="connectionString"/> with every credential-bearing pair's value
    /// replaced by <c>[REDACTED]</c>, preserving the key name, '=' sign, and everything outside
    /// the matched pairs.
    /// </summary>
    public static string Redact(string? connectionString)
    {
        // Null and empty input both return "".
        if (string.IsNullOrEmpty(connectionString)) return "";
        return SecretPairs().Replace(connectionString, m =>
        {
            // No key alternative contains '=', so the first '=' is the one after the key, and the
            // spacing around it is kept.
            int eq = m.Value.IndexOf('=');
            return m.Value[..(eq + 1)] + "[REDACTED]";
        });
    }
}
