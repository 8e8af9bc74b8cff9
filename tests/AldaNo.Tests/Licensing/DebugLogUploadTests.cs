/*
 * Checks that a debug-log upload, composed as the program composes it, first fetches a token from
 * the handshake endpoint and then sends that token as a bearer header. Both named HTTP clients are
 * routed to one in-process handler. It answers the handshake path with a token and any other path
 * with a reference code, recording the Authorization header it saw.
 */
using System.Net;
using System.Text;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Interfaces;
using AldaNo.Tests.Start;
using Bunit;
using Microsoft.Extensions.DependencyInjection;

namespace AldaNo.Tests.Licensing;

/// <summary>The debug-log upload on the program's composition, the licence server being a handler on this machine.</summary>
public sealed class DebugLogUploadTests : BunitContext
{
    private sealed class Server(Func<HttpRequestMessage, string> answer) : HttpMessageHandler
    {
        /// <summary>
        /// Every request gets status 200 with the JSON text that the answer function returns.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(answer(request), Encoding.UTF8, "application/json") });
    }

    [Fact]
    public async Task The_upload_carries_the_handshake_token()
    {
        StartTests.Compose(this);
        string? uploadToken = null;
        var server = new Server(request =>
        {
            // Only the exact handshake path gets the token, and any other request is treated as
            // the upload.
            if (request.RequestUri!.AbsolutePath == "/api/app/handshake") return """{"code":5000,"token":"app-token"}""";
            uploadToken = request.Headers.Authorization?.ToString();
            return """{"code":5000,"referenceCode":"R-1"}""";
        });
        // Both named clients share the same handler, so the handshake and the upload both reach
        // it, whatever endpoint each one calls.
        Services.AddHttpClient(LicensingService.HttpClientName).ConfigurePrimaryHttpMessageHandler(() => server);
        Services.AddHttpClient("DebugLogUpload").ConfigurePrimaryHttpMessageHandler(() => server);

        var result = await Services.GetRequiredService<IDebugLogUploadService>().UploadAsync("a log line");

        Assert.Equal("R-1", result.ReferenceCode);
        Assert.Equal("Bearer app-token", uploadToken);
    }
}
