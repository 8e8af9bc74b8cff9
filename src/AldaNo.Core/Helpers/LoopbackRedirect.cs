using System;

namespace AldaNo.Core.Helpers;

public static class LoopbackRedirect
{
    public static bool IsComplete(string request)
    {
        // The blank line ends the headers; until it arrives the request cannot be judged complete.
        int headersEnd = request.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        if (headersEnd < 0) return false;
        int contentLength = ContentLength(request[..headersEnd]);
        // Content-Length counts bytes, so the body is measured in UTF-8 bytes rather than
        // characters, which differ for non-ASCII form values.
        return System.Text.Encoding.UTF8.GetByteCount(request[(headersEnd + 4)..]) >= contentLength;
    }

    /// <summary>
    /// Turns the browser's request into the URI the auth library expects: a POST delivers its form as
    /// a query string, and without one a server error comes back as a generic, unexplained failure.
    /// </summary>
    public static Uri ToCallbackUri(string request, string redirectUri)
    {
        string[] requestLine = request.Split('\n')[0].Trim().Split(' ');
        // A blank or malformed request line is treated as a GET of the root.
        string method = requestLine.Length > 0 ? requestLine[0] : "GET";
        string target = requestLine.Length > 1 ? requestLine[1] : "/";

        string baseUri = redirectUri.TrimEnd('/');
        if (!method.Equals("POST", StringComparison.OrdinalIgnoreCase))
        {
            return new Uri(baseUri + target);
        }

        int headersEnd = request.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        string body = headersEnd < 0 ? "" : request[(headersEnd + 4)..].Trim();
        // Any query on a POST target is dropped so the form body is the only query string.
        string query = target.Split('?')[0];
        return new Uri($"{baseUri}{query}?{body}");
    }

    /// <summary>
    /// Returns the first parseable Content-Length, or 0 when absent, so a request without a body is
    /// complete once its headers end.
    /// </summary>
    private static int ContentLength(string headers)
    {
        foreach (var line in headers.Split('\n'))
        {
            int colon = line.IndexOf(':');
            if (colon <= 0 || !line[..colon].Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            if (int.TryParse(line[(colon + 1)..].Trim(), out int length))
            {
                return length;
            }
        }
        return 0;
    }
}
