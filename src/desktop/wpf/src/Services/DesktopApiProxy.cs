/*
 * Answers requests under /api/ on the app's virtual host by forwarding them over HTTP to external
 * services, and returns the upstream body and status to the page. TryHandleAsync returns null for
 * any request it does not claim, which lets WebAppHost fall back to files. The marktguru.php path
 * is handed to MarktguruDesktopProxy, and other paths are rewritten by MapUpstreamUrl. Failures
 * become a 502 JSON error.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using Microsoft.Web.WebView2.Core;

namespace HaeltBis.Desktop.Services;

/// Leitet /api/*-Aufrufe der WPF-Shell an die jeweiligen Upstream-Dienste weiter.
public static class DesktopApiProxy
{
    /// <summary>
    /// One client is shared by all forwarded calls; a call that runs past 25 seconds throws and
    /// ends up as the 502 response below.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(25)
    };

    private const string UserAgent = "Ha(e)ltBis/1.0 (desktop-webview2)";

    public static async Task<CoreWebView2WebResourceResponse?> TryHandleAsync(
        CoreWebView2Environment environment,
        CoreWebView2WebResourceRequest request,
        CancellationToken cancellationToken = default
    )
    {
        var uri = new Uri(request.Uri);
        if (!string.Equals(uri.Host, WebAppHost.VirtualHost, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var path = uri.AbsolutePath;
        if (!path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Preflight OPTIONS requests get an empty 204 here and are never forwarded.
        if (string.Equals(request.Method, "OPTIONS", StringComparison.OrdinalIgnoreCase))
        {
            return CreateEmptyResponse(environment, 204);
        }

        try
        {
            if (path.Equals("/api/marktguru.php", StringComparison.OrdinalIgnoreCase))
            {
                var proxyResult = await MarktguruDesktopProxy.HandleAsync(uri.Query, cancellationToken);
                return CreateJsonResponse(environment, proxyResult.StatusCode, proxyResult.JsonBody);
            }

            var upstreamUrl = MapUpstreamUrl(uri);
            if (upstreamUrl is null)
            {
                // Unmapped /api/ paths return null, so the request falls through to WebAppHost's
                // file handling.
                return null;
            }

            using var upstreamRequest = new HttpRequestMessage(new HttpMethod(request.Method), upstreamUrl);
            upstreamRequest.Headers.TryAddWithoutValidation("User-Agent", UserAgent);
            // This prefix also matches /api/off-search, so both Open Food Facts routes get the
            // X-User-Agent header.
            if (path.StartsWith("/api/off", StringComparison.OrdinalIgnoreCase))
            {
                upstreamRequest.Headers.TryAddWithoutValidation("X-User-Agent", UserAgent);
            }

            using var upstreamResponse = await Http.SendAsync(upstreamRequest, cancellationToken);
            // The whole upstream body is buffered, and Content-Type falls back to application/json
            // when upstream sends none.
            var body = await upstreamResponse.Content.ReadAsByteArrayAsync(cancellationToken);
            var contentType =
                upstreamResponse.Content.Headers.ContentType?.ToString() ?? "application/json";

            return environment.CreateWebResourceResponse(
                new MemoryStream(body),
                (int)upstreamResponse.StatusCode,
                upstreamResponse.ReasonPhrase ?? "OK",
                $"Content-Type: {contentType}\r\nCache-Control: no-store\r\n"
            );
        }
        catch (Exception ex)
        {
            // Any exception, including a timeout or cancellation, becomes a JSON error body with
            // the message escaped.
            return CreateJsonResponse(environment, 502, $"{{\"error\":\"Proxy-Fehler: {EscapeJson(ex.Message)}\"}}");
        }
    }

    private static string? MapUpstreamUrl(Uri uri)
    {
        var path = uri.AbsolutePath;
        var query = uri.Query;

        if (path.Equals("/api/reciperadar.php", StringComparison.OrdinalIgnoreCase))
        {
            return $"https://www.reciperadar.com/api/recipes/search{query}";
        }

        if (path.StartsWith("/api/reciperadar/", StringComparison.OrdinalIgnoreCase))
        {
            var suffix = path["/api/reciperadar".Length..];
            return $"https://www.reciperadar.com/api{suffix}{query}";
        }

        if (path.StartsWith("/api/off-search/", StringComparison.OrdinalIgnoreCase))
        {
            var suffix = path["/api/off-search".Length..];
            return $"https://search.openfoodfacts.org{suffix}{query}";
        }

        if (path.Equals("/api/off-search", StringComparison.OrdinalIgnoreCase))
        {
            return $"https://search.openfoodfacts.org/{query.TrimStart('?')}";
        }

        if (path.StartsWith("/api/off/", StringComparison.OrdinalIgnoreCase))
        {
            var suffix = path["/api/off".Length..];
            return $"https://de.openfoodfacts.org{suffix}{query}";
        }

        if (path.StartsWith("/api/marktguru-site/", StringComparison.OrdinalIgnoreCase))
        {
            var suffix = path["/api/marktguru-site".Length..];
            return $"https://www.marktguru.de{suffix}{query}";
        }

        if (path.Equals("/api/marktguru-site", StringComparison.OrdinalIgnoreCase))
        {
            return $"https://www.marktguru.de/{query.TrimStart('?')}";
        }

        if (path.StartsWith("/api/marktguru/", StringComparison.OrdinalIgnoreCase))
        {
            var suffix = path["/api/marktguru".Length..];
            return $"https://api.marktguru.de{suffix}{query}";
        }

        return null;
    }

    private static CoreWebView2WebResourceResponse CreateJsonResponse(
        CoreWebView2Environment environment,
        int statusCode,
        string json
    )
    {
        return environment.CreateWebResourceResponse(
            new MemoryStream(Encoding.UTF8.GetBytes(json)),
            statusCode,
            statusCode >= 500 ? "Bad Gateway" : "OK",
            "Content-Type: application/json; charset=utf-8\r\n"
        );
    }

    private static CoreWebView2WebResourceResponse CreateEmptyResponse(
        CoreWebView2Environment environment,
        int statusCode
    )
    {
        return environment.CreateWebResourceResponse(
            new MemoryStream(Array.Empty<byte>()),
            statusCode,
            "No Content",
            string.Empty
        );
    }

    /// <summary>
    /// Backslashes are doubled before quotes are escaped. In the reverse order the backslash just
    /// added would be doubled too, turning a"b into a\\"b instead of a\"b.
    /// </summary>
    private static string EscapeJson(string value) =>
        value.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal);
}
