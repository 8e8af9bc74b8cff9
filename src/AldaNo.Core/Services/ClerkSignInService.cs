/*
 * Signs a desktop user in through a hosted Clerk page in the system browser and hands back the
 * session token, using a short-lived HTTP listener on a random loopback port. ShowSignInAsync
 * opens the sign-in page with a redirect to that listener. It then serves a callback page whose
 * script fetches the token and POSTs it back, and returns the token once the state nonce matches.
 * ReadHttpRequestAsync, FindHeaderEnd and SendHtmlResponse form a minimal
 * one-request-per-connection HTTP server that sign-in and sign-out share.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.Core.Services;

public class ClerkSignInService : IClerkAuthService
{
    /// <summary>
    /// Written into the callback page's script tag, where the browser-side library loaded from
    /// ClerkDomain reads it.
    /// </summary>
    private const string ClerkPublishableKey = "pk_test_YOUR_PUBLISHABLE_KEY";
    private const string ClerkDomain = "signin-instance.example";
    /// <summary>
    /// Upper bound on the whole sign-in wait; ShowSignInAsync links it with the caller's token, so
    /// whichever fires first ends the loop.
    /// </summary>
    private static readonly TimeSpan SignInTimeout = TimeSpan.FromMinutes(2);

    private readonly DebugLogService _debugLog;

    public ClerkSignInService(DebugLogService debugLog)
    {
        _debugLog = debugLog;
    }

    /// <summary>
    /// Returns the session token, or null on timeout, cancellation, an empty token or any
    /// exception; failures are logged, never thrown. Requests with the wrong state get a 400 and
    /// the loop keeps waiting, so a stray request doesn't end the sign-in.
    /// </summary>
    public async Task<string?> ShowSignInAsync(CancellationToken ct = default)
    {
        var port = FindFreePort();
        // 32 random bytes encode to 44 Base64 characters with one '=' pad; swapping '+' and '/'
        // and trimming the pad gives a 43-character URL-safe value.
        var state = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .Replace('+', '-').Replace('/', '_').TrimEnd('=');
        // The state nonce travels through the redirect so the callback and the
        // token POST can be checked against it.
        var callbackUrl = $"http://localhost:{port}/callback?state={state}";

        _debugLog.LogInfo("ClerkAuth", $"Starting Clerk sign-in on port {port}");

        // Started before the browser opens, so the redirect always finds a listener; bound to
        // loopback only.
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();

        try
        {
            // The whole callback URL, state included, is escaped as one value so its own '?' and
            // '=' stay inside redirect_url.
            var signInUrl = $"https://{ClerkDomain}/sign-in?redirect_url={Uri.EscapeDataString(callbackUrl)}";
            OpenBrowser(signInUrl);

            _debugLog.LogInfo("ClerkAuth", $"Opened Clerk hosted sign-in page in browser");

            using var timeoutCts = new CancellationTokenSource(SignInTimeout);
            // Cancellation during accept exits the loop normally; cancellation during a read
            // throws out to the catch below, which also returns null.
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
            var token = linkedCts.Token;

            while (!token.IsCancellationRequested)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(token); }
                catch (OperationCanceledException) { break; }

                using (client)
                using (var stream = client.GetStream())
                {
                    // Each connection carries one request; the response closes it and the loop
                    // accepts the next.
                    var (path, body) = await ReadHttpRequestAsync(stream, token);

                    if (path.StartsWith("/callback"))
                    {
                        // The redirect back from Clerk — must carry back our state
                        // nonce, or any localhost tab could capture the session token.
                        var incomingState = GetQueryParam(path, "state");
                        if (incomingState != state)
                        {
                            _debugLog.LogWarning("ClerkAuth", "Callback hit without a valid state nonce — ignored");
                            await SendHtmlResponse(stream, GetErrorHtml("Invalid sign-in request."), statusCode: 400);
                            continue;
                        }

                        _debugLog.LogInfo("ClerkAuth", "Clerk redirected to callback — extracting token");
                        // The page's script reads the token in the browser and POSTs it with the
                        // state to /complete on this same port.
                        await SendHtmlResponse(stream, GetCallbackHtml(port));
                    }
                    else if (path.StartsWith("/complete"))
                    {
                        // A missing or malformed body yields (null, null), which fails the state
                        // check below.
                        var (completeToken, completeState) = ParseCompleteBody(body);
                        if (completeState != state)
                        {
                            _debugLog.LogWarning("ClerkAuth", "Token POST without a valid state nonce — rejected");
                            await SendHtmlResponse(stream, GetErrorHtml("Invalid sign-in request."), statusCode: 400);
                            continue;
                        }

                        // Once the state matches, an empty token ends sign-in with null instead of
                        // waiting again.
                        if (!string.IsNullOrEmpty(completeToken))
                        {
                            _debugLog.LogInfo("ClerkAuth", "Clerk JWT captured successfully");
                            await SendHtmlResponse(stream, GetSuccessHtml());
                            return completeToken;
                        }

                        _debugLog.LogWarning("ClerkAuth", "Token missing from callback");
                        await SendHtmlResponse(stream, GetErrorHtml("Sign-in failed — no token received."));
                        return null;
                    }
                    else
                    {
                        // Any other path, including the "/" that ReadHttpRequestAsync returns for
                        // an unreadable request, gets a 404 and the loop continues.
                        await SendHtmlResponse(stream, GetErrorHtml("Unknown request."), statusCode: 404);
                    }
                }
            }

            _debugLog.LogWarning("ClerkAuth", "Sign-in timed out or was cancelled");
            return null;
        }
        catch (Exception ex)
        {
            _debugLog.LogError("ClerkAuth", "Sign-in failed", ex.ToString());
            return null;
        }
        finally
        {
            // Runs on every exit path, including the returns inside the loop, so the port is
            // released.
            listener.Stop();
        }
    }

    /// <summary>
    /// Binding to port 0 lets the OS choose an unused port; the number is read back and the socket
    /// closed so the caller can bind it.
    /// </summary>
    private static int FindFreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static void OpenBrowser(string url)
    {
        // With UseShellExecute the URL goes to the OS, which opens it in the default browser.
        Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
    }

    /// <summary>
    /// Returns null when the path has no query string or lacks the parameter; values come back
    /// URL-decoded, so "/callback?state=a%2Db" gives "a-b".
    /// </summary>
    private static string? GetQueryParam(string path, string name)
    {
        var question = path.IndexOf('?');
        return question < 0 ? null : System.Web.HttpUtility.ParseQueryString(path[(question + 1)..])[name];
    }

    /// <summary>
    /// GetString throws for non-string values and TryGetProperty throws when the root isn't an
    /// object; the catch maps these and parse errors to (null, null).
    /// </summary>
    private static (string? Token, string? State) ParseCompleteBody(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            return (doc.RootElement.TryGetProperty("token", out var token) ? token.GetString() : null,
                    doc.RootElement.TryGetProperty("state", out var state) ? state.GetString() : null);
        }
        catch
        {
            return (null, null);
        }
    }

    /// <summary>
    /// Returns the request-target and the UTF-8 body, or ("/", "") if the stream ends or more than
    /// 1,000,000 bytes arrive before the headers finish. GetBuffer exposes the backing array, which
    /// can be longer than the data, so every decode passes explicit offsets and lengths.
    /// </summary>
    private static async Task<(string Path, string Body)> ReadHttpRequestAsync(
        NetworkStream stream, CancellationToken ct)
    {
        var buffer = new byte[16 * 1024];
        using var received = new MemoryStream();

        // Read until end of headers, giving up once the request grows too large.
        while (true)
        {
            var read = await stream.ReadAsync(buffer, ct);
            if (read == 0) break;
            received.Write(buffer, 0, read);

            var headerEnd = FindHeaderEnd(received);
            if (headerEnd >= 0)
            {
                var headers = System.Text.Encoding.UTF8.GetString(
                    received.GetBuffer(), 0, headerEnd);
                // The path is the second token of the request line, so "POST /complete HTTP/1.1"
                // gives "/complete"; fewer than two tokens fall back to "/".
                var requestLine = headers.Split('\n')[0].Trim();
                var parts = requestLine.Split(' ');
                var path = parts.Length >= 2 ? parts[1] : "/";

                // Parse Content-Length
                int contentLength = 0;
                // A missing or unparseable header leaves contentLength at 0, meaning no body; if
                // the header repeats, the last one wins.
                foreach (var line in headers.Split('\n'))
                {
                    if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                        int.TryParse(line["Content-Length:".Length..].Trim(), out contentLength);
                }

                // Read remaining body if needed
                var bodyStart = headerEnd + 4; // \r\n\r\n
                // Reads until the declared body is buffered or the peer closes; bodyLen below
                // clamps to what actually arrived.
                while (received.Length - bodyStart < contentLength)
                {
                    var r = await stream.ReadAsync(buffer, ct);
                    if (r == 0) break;
                    received.Write(buffer, 0, r);
                }

                var bodyLen = (int)Math.Min(contentLength, received.Length - bodyStart);
                var body = bodyLen > 0
                    ? System.Text.Encoding.UTF8.GetString(received.GetBuffer(), bodyStart, bodyLen)
                    : "";

                return (path, body);
            }

            if (received.Length > 1_000_000)
                break; // Way too much for a request line + headers
        }

        return ("/", "");
    }

    /// <summary>
    /// Returns the offset of the first '\r' of the first CRLFCRLF, searching only up to Length; for
    /// "GET / HTTP/1.1\r\n\r\n" it returns 14, and the body starts at 18.
    /// </summary>
    private static int FindHeaderEnd(MemoryStream ms)
    {
        var data = ms.GetBuffer();
        for (int i = 3; i < ms.Length; i++)
        {
            if (data[i - 3] == '\r' && data[i - 2] == '\n' && data[i - 1] == '\r' && data[i] == '\n')
                return i - 3;
        }
        return -1;
    }

    /// <summary>
    /// Content-Length counts UTF-8 bytes, not characters, so the "—" in an error message adds 3,
    /// not 1.
    /// </summary>
    private static async Task SendHtmlResponse(NetworkStream stream, string html, int statusCode = 200)
    {
        var bodyBytes = System.Text.Encoding.UTF8.GetBytes(html);
        var headers = $"HTTP/1.1 {statusCode} OK\r\n" +
                       "Content-Type: text/html; charset=utf-8\r\n" +
                       $"Content-Length: {bodyBytes.Length}\r\n" +
                       "Connection: close\r\n\r\n";

        var headerBytes = System.Text.Encoding.ASCII.GetBytes(headers);
        await stream.WriteAsync(headerBytes);
        await stream.WriteAsync(bodyBytes);
    }

    /// <summary>
    /// Serves a local page, opened in the browser, whose script signs the browser session out. It
    /// waits up to 30 seconds for one connection, answers it without parsing the request, then
    /// stops; errors are logged, not thrown.
    /// </summary>
    public async Task SignOutAsync()
    {
        _debugLog.LogInfo("ClerkAuth", "Starting Clerk sign-out");

        var port = FindFreePort();
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();

        try
        {
            var signOutUrl = $"http://localhost:{port}/signout";
            OpenBrowser(signOutUrl);

            // Wait for the browser to request the sign-out page
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));

            while (!timeoutCts.Token.IsCancellationRequested)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(timeoutCts.Token); }
                catch (OperationCanceledException) { break; }

                using (client)
                using (var stream = client.GetStream())
                {
                    var buffer = new byte[4096];
                    // Reads once, up to 4096 bytes, and ignores the contents, so any path gets the
                    // sign-out page.
                    await stream.ReadAsync(buffer, timeoutCts.Token);
                    await SendHtmlResponse(stream, GetSignOutHtml());
                    _debugLog.LogInfo("ClerkAuth", "Sign-out page served");
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            _debugLog.LogError("ClerkAuth", "Sign-out failed", ex.ToString());
        }
        finally
        {
            listener.Stop();
        }
    }

    /// <summary>
    /// A $$ raw string, so single braces in the CSS and script stay literal and only {{...}}
    /// interpolates the key, domain and port. The script polls every 100 ms for window.Clerk, reads
    /// the state back from its own URL and replaces the page with the /complete response. Without a
    /// session it posts nothing, so the listener waits until the timeout.
    /// </summary>
    private static string GetCallbackHtml(int port) => $$"""
        <!DOCTYPE html>
        <html>
        <head>
            <title>Signing in...</title>
            <meta charset="utf-8" />
            <style>
                body {
                    background: #0F172A;
                    color: #F1F5F9;
                    font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, sans-serif;
                    display: flex;
                    align-items: center;
                    justify-content: center;
                    height: 100vh;
                    margin: 0;
                }
            </style>
        </head>
        <body>
            <p>Completing sign-in...</p>
            <script async data-clerk-publishable-key="{{ClerkPublishableKey}}"
                src="https://{{ClerkDomain}}/npm/@clerk/clerk-js@4.73.14/dist/clerk.browser.js"></script>
            <script>
                (async function() {
                    while (!window.Clerk) {
                        await new Promise(r => setTimeout(r, 100));
                    }
                    await window.Clerk.load();
                    if (window.Clerk.session) {
                        var token = await window.Clerk.session.getToken();
                        var state = new URLSearchParams(window.location.search).get('state');
                        var resp = await fetch('http://localhost:{{port}}/complete', {
                            method: 'POST',
                            headers: { 'Content-Type': 'application/json' },
                            body: JSON.stringify({ token: token, state: state })
                        });
                        document.documentElement.innerHTML = await resp.text();
                    } else {
                        document.body.innerHTML = '<p>Sign-in failed. Please close this tab and try again.</p>';
                    }
                })();
            </script>
        </body>
        </html>
        """;

    /// <summary>
    /// A plain raw string with no interpolation, so the key and domain are spelled out inline. The
    /// check mark stays hidden until the script finishes, and signOut runs only when a session
    /// exists.
    /// </summary>
    private static string GetSignOutHtml() => """
<!DOCTYPE html>
<html>
<head>
    <title>Signing out...</title>
    <meta charset="utf-8" />
    <style>
        body {
            background: #0F172A;
            color: #F1F5F9;
            font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, sans-serif;
            display: flex;
            flex-direction: column;
            align-items: center;
            justify-content: center;
            height: 100vh;
            margin: 0;
        }
        .check { color: #22C55E; font-size: 48px; margin-bottom: 16px; display: none; }
        .hint { font-size: 14px; color: #94A3B8; margin-top: 8px; }
    </style>
</head>
<body>
    <p id="status">Signing out...</p>
    <script async data-clerk-publishable-key="pk_test_YOUR_PUBLISHABLE_KEY"
        src="https://signin-instance.example/npm/@clerk/clerk-js@4.73.14/dist/clerk.browser.js"></script>
    <script>
        (async function() {
            while (!window.Clerk) {
                await new Promise(r => setTimeout(r, 100));
            }
            await window.Clerk.load();
            if (window.Clerk.session) {
                await window.Clerk.signOut();
            }
            document.getElementById('status').textContent = 'Signed out successfully.';
            document.querySelector('.check').style.display = 'block';
            document.querySelector('.hint').style.display = 'block';
        })();
    </script>
    <div class="check">&#10003;</div>
    <p class="hint">You can close this tab and return to AldaNo.</p>
</body>
</html>
""";

    /// <summary>
    /// Sent as the /complete response, which the callback script puts in place of its own document.
    /// </summary>
    private static string GetSuccessHtml() => """
<!DOCTYPE html>
<html>
<head>
    <title>Signed In</title>
    <meta charset="utf-8" />
    <style>
        body {
            background: #0F172A;
            color: #F1F5F9;
            font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, sans-serif;
            display: flex;
            flex-direction: column;
            align-items: center;
            justify-content: center;
            height: 100vh;
            margin: 0;
        }
        .check { color: #22C55E; font-size: 48px; margin-bottom: 16px; }
        p { font-size: 18px; }
        .hint { font-size: 14px; color: #94A3B8; margin-top: 8px; }
    </style>
</head>
<body>
    <div class="check">&#10003;</div>
    <p>Sign-in complete!</p>
    <p class="hint">You can close this tab and return to AldaNo.</p>
</body>
</html>
""";

    /// <summary>
    /// The message is HTML-encoded before insertion, and $$ keeps the CSS braces literal.
    /// </summary>
    private static string GetErrorHtml(string message) => $$"""
<!DOCTYPE html>
<html>
<head>
    <title>Sign-In Error</title>
    <meta charset="utf-8" />
    <style>
        body {
            background: #0F172A;
            color: #F1F5F9;
            font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, sans-serif;
            display: flex;
            flex-direction: column;
            align-items: center;
            justify-content: center;
            height: 100vh;
            margin: 0;
        }
        .error { color: #EF4444; font-size: 48px; margin-bottom: 16px; }
        p { font-size: 18px; }
    </style>
</head>
<body>
    <div class="error">&#10007;</div>
    <p>{{System.Web.HttpUtility.HtmlEncode(message)}}</p>
</body>
</html>
""";
}
