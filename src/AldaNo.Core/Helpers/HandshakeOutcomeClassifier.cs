using System.Text.Json;

namespace AldaNo.Core.Helpers;

/// <summary>
/// How the handshake endpoint answered a version check. Three of the outcomes are
/// ordinary; <see cref="VersionRevoked"/> is the one the workbook has to act on.
/// </summary>
public enum HandshakeOutcome
{
    /// <summary>2xx — the version is accepted.</summary>
    Success,

    /// <summary>
    /// 401 with a <c>code</c> of 1002: the version is no longer accepted.
    /// </summary>
    VersionRevoked,

    /// <summary>403, distinct from a version answer.</summary>
    Blocked,

    /// <summary>Anything else — network failure, 5xx, an unreadable body. Treated as "no answer".</summary>
    Transient
}

/// <summary>
/// Sorts an HTTP response into a <see cref="HandshakeOutcome"/>. Kept pure so
/// that the two responses that matter — and their look-alikes — can be tested without a server.
/// </summary>
public static class HandshakeOutcomeClassifier
{
    /// <summary>
    /// Sorts a status code and response body into an outcome; only a 401 whose body carries
    /// code 1002 counts as a revoked version.
    /// </summary>
    public static HandshakeOutcome Classify(int statusCode, string? body)
    {
        // Checked first, so a 2xx is a success whatever its body says.
        if (statusCode is >= 200 and < 300)
            return HandshakeOutcome.Success;

        // A 401 without code 1002, or with an unreadable body, falls through to Transient rather
        // than Blocked.
        if (statusCode == 401 && TryParseCode(body) == 1002)
            return HandshakeOutcome.VersionRevoked;

        if (statusCode == 403)
            return HandshakeOutcome.Blocked;

        return HandshakeOutcome.Transient;
    }

    /// <summary>
    /// Returns null for an empty body, non-JSON text, a root that is not an object, or a code that
    /// is not a 32-bit integer.
    /// </summary>
    private static int? TryParseCode(string? body)
    {
        if (string.IsNullOrEmpty(body)) return null;

        try
        {
            using var document = JsonDocument.Parse(body);
            // TryGetProperty throws when the root is an array or a scalar, which the catch below
            // turns into null.
            if (document.RootElement.TryGetProperty("code", out var code) && code.TryGetInt32(out var value))
                return value;
        }
        catch
        {
            // Not every 401 has a JSON body. An unreadable one is simply not code 1002.
        }

        return null;
    }
}
