using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensibility;
using Photino.NET;
using AldaNo.Core.Helpers;
using AldaNo.Core.Services;

namespace AldaNo.App.Services;

/// <summary>
/// Shows the Microsoft sign-in page in a Photino window of its own, a child of the app's window, and
/// takes the redirect on a loopback port. The redirect may come as a GET (query) or as a form POST
/// (response_mode=form_post on the XMLA path); <see cref="LoopbackRedirect"/> turns either into the
/// URI MSAL reads.
/// </summary>
public sealed class PhotinoAuthWebUi : ICustomWebUi
{
    private const string DoneHtml =
        "<!DOCTYPE html><html><body style=\"font-family:sans-serif\"><p>Sign-in finished. You can close this window.</p></body></html>";

    private readonly PhotinoWindow _window;
    private readonly DebugLogService _debugLog;

    public PhotinoAuthWebUi(PhotinoWindow window, DebugLogService debugLog)
    {
        _window = window;
        _debugLog = debugLog;

        // A free loopback port, chosen once, so the redirect URI stays the same for every sign-in.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        RedirectUri = $"http://localhost:{port}";
    }

    /// <summary>The loopback address the sign-in page redirects to.</summary>
    public string RedirectUri { get; }

    public async Task<Uri> AcquireAuthorizationCodeAsync(Uri authorizationUri, Uri redirectUri, CancellationToken cancellationToken)
    {
        var listener = new TcpListener(IPAddress.Loopback, redirectUri.Port);
        listener.Start();
        var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        PhotinoWindow? signIn = null;
        try
        {
            // Created on the UI thread; a child window's WaitForClose returns once the window is shown.
            _window.Invoke(() =>
            {
                signIn = new PhotinoWindow(_window)
                    .SetTitle("Sign in")
                    .SetUseOsDefaultSize(false)
                    .SetSize(520, 700)
                    .Center()
                    .Load(authorizationUri);
                signIn.RegisterWindowClosingHandler((_, _) => { closed.TrySetResult(); return false; });
                signIn.WaitForClose();
            });
            _debugLog.Log("Auth", "Sign-in window opened", redirectUri.ToString());

            var accept = listener.AcceptTcpClientAsync(cancellationToken).AsTask();
            if (await Task.WhenAny(accept, closed.Task) != accept)
            {
                _debugLog.Log("Auth", "Sign-in window closed before the sign-in finished");
                throw new MsalClientException(MsalError.AuthenticationCanceledError, "The sign-in window was closed.");
            }

            using var client = await accept;
            using var stream = client.GetStream();
            var request = new StringBuilder();
            var buffer = new byte[8192];
            // Read until the headers and the whole form body have arrived.
            while (!LoopbackRedirect.IsComplete(request.ToString()))
            {
                int read = await stream.ReadAsync(buffer, cancellationToken);
                if (read == 0) break;
                request.Append(Encoding.UTF8.GetString(buffer, 0, read));
            }

            var body = Encoding.UTF8.GetBytes(DoneHtml);
            var head = Encoding.ASCII.GetBytes(
                $"HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n");
            await stream.WriteAsync(head, cancellationToken);
            await stream.WriteAsync(body, cancellationToken);

            _debugLog.Log("Auth", "Sign-in redirect received");
            return LoopbackRedirect.ToCallbackUri(request.ToString(), RedirectUri);
        }
        finally
        {
            listener.Stop();
            if (signIn is not null && !closed.Task.IsCompleted)
            {
                try { signIn.Close(); } catch { }
            }
        }
    }
}
