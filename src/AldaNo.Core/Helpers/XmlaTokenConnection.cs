/*
 * Opens a token-authenticated XMLA connection and, when it fails, reports what the token held.
 * Connect normalizes the address, fetches a first token, gives the server a callback that fetches
 * fresh ones on expiry, and connects. On failure it disposes the server, logs the error with
 * DescribeToken's claim summary, and throws a wrapped exception.
 */
using Tabular = Microsoft.AnalysisServices.Tabular;
using System;
using System.Linq;
using System.Text;
using System.Text.Json;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.Core.Helpers;

/// <summary>
/// Connecting to a token-authenticated XMLA server: how the server address is written and what
/// the token in hand actually holds.
/// </summary>
public static class XmlaTokenConnection
{
    /// <summary>
    /// A server address, trimmed, with any percent-escapes decoded.
    /// </summary>
    public static string NormalizeServerUrl(string serverUrl)
    {
        string value = serverUrl.Trim();
        return !value.Contains('%') ? value : Uri.UnescapeDataString(value);
    }

    /// <summary>
    /// Describes the claims a token holds, without validating its signature.
    /// </summary>
    public static string DescribeToken(string accessToken)
    {
        // Bad base64 or a non-JSON payload lands in the catch, so this never throws and can be
        // called while building an error message.
        try
        {
            string[] parts = accessToken.Split('.');
            if (parts.Length < 2) return "(token not a JWT)";
            // JWT segments are base64url; mapping '-' and '_' back to '+' and '/' lets
            // Convert.FromBase64String read them.
            string payload = parts[1].Replace('-', '+').Replace('_', '/');
            // Pads to a multiple of four: a 10-character payload gets (4 - 2) % 4 = 2 '=' signs,
            // and a 12-character one gets none.
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
            var root = doc.RootElement;
            string Claim(string name)
            {
                if (!root.TryGetProperty(name, out var e)) return "-";
                // Array claims, such as several roles, are joined with spaces.
                return e.ValueKind != JsonValueKind.Array
                    ? e.ToString()
                    : string.Join(" ", e.EnumerateArray().Select(v => v.ToString()));
            }
            // exp is in Unix seconds and is shown in the universal "u" format; a missing or
            // non-integer exp shows "-".
            string exp = root.TryGetProperty("exp", out var expEl) && expEl.TryGetInt64(out long expSec)
                ? DateTimeOffset.FromUnixTimeSeconds(expSec).ToString("u")
                : "-";
            return $"aud={Claim("aud")}, scp={Claim("scp")}, roles={Claim("roles")}, tid={Claim("tid")}, appid={Claim("appid")}, exp={exp}";
        }
        catch (Exception)
        {
            return "(token not readable)";
        }
    }

    /// <summary>
    /// Connects to a token-authenticated XMLA server, renewing the token through
    /// <paramref name="getToken"/> when it expires.
    /// </summary>
    public static Tabular.Server Connect(
        string serverUrl, Func<AuthResult> getToken, DebugLogService? log, string category)
    {
        serverUrl = NormalizeServerUrl(serverUrl);
        var token = getToken();
        var server = new Tabular.Server();
        try
        {
            server.AccessToken = new Microsoft.AnalysisServices.AccessToken(token.AccessToken, token.ExpiresOn, null);
            // Each expiry the library reports calls getToken again, so getToken must work when
            // called repeatedly.
            server.OnAccessTokenExpired = _ =>
            {
                var renewed = getToken();
                return new Microsoft.AnalysisServices.AccessToken(renewed.AccessToken, renewed.ExpiresOn, null);
            };
            server.Connect($"DataSource={serverUrl};");
            return server;
        }
        catch (Exception ex)
        {
            // The caller never receives the server on failure, so it is disposed here.
            server.Dispose();
            // Puts the token's claims beside the connection error.
            string detail = $"Couldn't connect to {serverUrl} over XMLA: {DeploymentService.DescribeException(ex)}. Token: {DescribeToken(token.AccessToken)}";
            log?.LogError(category, detail, ex.ToString());
            throw new InvalidOperationException(detail, ex);
        }
    }
}
