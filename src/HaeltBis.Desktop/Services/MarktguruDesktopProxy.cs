/*
 * Answers query-string requests with a status code and a JSON body, either returning an API key
 * pair or forwarding an offer search to an upstream HTTP API with that pair as headers. Keys come
 * from an in-memory copy, then a JSON file under local application data, then a keys endpoint, and
 * finally from regex matches on the upstream home page. A pair fetched over the network is written
 * back to both caches. The shared HttpClient and key fields are process-wide and are read and
 * written without locking. Network, parse and cache failures become 400 or 502 results rather than
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace HaeltBis.Desktop.Services;

/// <summary>
/// Desktop-Proxy fuer Marktguru (wie PHP + CORS auf der Website).
/// </summary>
public static class MarktguruDesktopProxy
{
    private const string UserAgent = "Ha(e)ltBis/1.0 (desktop-marktguru)";
    /// <summary>
    /// One shared client with a 25-second timeout serves all requests. A timeout surfaces as an
    /// exception, which the callers' catch blocks turn into a failure result.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(25),
    };

    /// <summary>
    /// The same lifetime governs the memory copy and the disk file, but each is timed separately.
    /// For example, a file written at hour 0 and read into memory at hour 5 keeps the memory copy
    /// valid until hour 11.
    /// </summary>
    private static readonly TimeSpan KeyTtl = TimeSpan.FromHours(6);
    private static readonly string KeysCachePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "HaeltBis",
        "marktguru-keys.json");

    /// <summary>
    /// Holds the cached key pair and the UTC time it was stored; the pair is null until the first
    /// successful load.
    /// </summary>
    private static (string ApiKey, string ClientKey)? _memoryKeys;
    private static DateTime _memoryKeysAt = DateTime.MinValue;

    public record ProxyResult(int StatusCode, string JsonBody);

    /// <summary>
    /// Dispatches on the action parameter, compared case-insensitively and defaulting to search
    /// when absent. "keys" returns the pair, "search" validates q and zipCode, and any other value
    /// yields 400.
    /// </summary>
    public static async Task<ProxyResult> HandleAsync(string query, CancellationToken cancellationToken = default)
    {
        var parsed = ParseQuery(query);
        var action = parsed.GetValueOrDefault("action") ?? "search";

        if (string.Equals(action, "keys", StringComparison.OrdinalIgnoreCase))
        {
            var keys = await LoadKeysAsync(cancellationToken);
            if (keys is null)
                return new ProxyResult(502, """{"error":"keys_unavailable"}""");

            return new ProxyResult(
                200,
                JsonSerializer.Serialize(new { apiKey = keys.Value.ApiKey, clientKey = keys.Value.ClientKey }));
        }

        if (!string.Equals(action, "search", StringComparison.OrdinalIgnoreCase))
            return new ProxyResult(400, """{"error":"invalid_action"}""");

        var q = (parsed.GetValueOrDefault("q") ?? string.Empty).Trim();
        var zip = (parsed.GetValueOrDefault("zipCode") ?? string.Empty).Trim();
        // A missing or non-numeric limit falls back to 3 and is then clamped to 1..10, so limit=50
        // becomes 10 and limit=0 becomes 1.
        var limit = Math.Clamp(int.TryParse(parsed.GetValueOrDefault("limit"), out var l) ? l : 3, 1, 10);

        if (q.Length == 0 || zip.Length == 0)
            return new ProxyResult(400, """{"error":"missing_query_or_zip"}""");

        // Keys are loaded only after validation, so a malformed search request never triggers a
        // key fetch.
        var keysForSearch = await LoadKeysAsync(cancellationToken);
        if (keysForSearch is null)
            return new ProxyResult(502, """{"error":"keys_unavailable"}""");

        try
        {
            var upstream =
                "https://api.marktguru.de/api/v1/offers/search?"
                + $"as=web&limit={limit}&offset=0&q={Uri.EscapeDataString(q)}&zipCode={Uri.EscapeDataString(zip)}";

            using var request = new HttpRequestMessage(HttpMethod.Get, upstream);
            request.Headers.TryAddWithoutValidation("Accept", "application/json");
            request.Headers.TryAddWithoutValidation("User-Agent", UserAgent);
            request.Headers.TryAddWithoutValidation("x-apikey", keysForSearch.Value.ApiKey);
            request.Headers.TryAddWithoutValidation("x-clientkey", keysForSearch.Value.ClientKey);

            using var response = await Http.SendAsync(request, cancellationToken);
            var body = await response.Content.ReadAsStringAsync(cancellationToken);

            // The upstream status is not passed through; any non-success status becomes 502.
            if (!response.IsSuccessStatusCode)
                return new ProxyResult(502, """{"error":"upstream_failed"}""");

            // Parsing only checks that the body is valid JSON. An invalid body throws into the
            // catch and becomes 502, while a valid one is returned unchanged.
            using var _ = JsonDocument.Parse(body);
            return new ProxyResult(200, body);
        }
        catch
        {
            return new ProxyResult(502, """{"error":"upstream_failed"}""");
        }
    }

    /// <summary>
    /// Tries memory, then disk, then the two network sources in order. A disk hit refreshes the
    /// memory timestamp but is not rewritten, and only network results are saved to disk. Returns
    /// null when every source fails.
    /// </summary>
    private static async Task<(string ApiKey, string ClientKey)?> LoadKeysAsync(CancellationToken cancellationToken)
    {
        if (_memoryKeys is not null && DateTime.UtcNow - _memoryKeysAt < KeyTtl)
            return _memoryKeys;

        var fromCache = ReadDiskCache();
        if (fromCache is not null)
        {
            _memoryKeys = fromCache;
            _memoryKeysAt = DateTime.UtcNow;
            return fromCache;
        }

        var fromSite = await FetchKeysFromHaltbisAsync(cancellationToken);
        // The HTML scrape runs only when the keys endpoint produced nothing.
        fromSite ??= await FetchKeysFromMarktguruHtmlAsync(cancellationToken);
        if (fromSite is null)
            return null;

        WriteDiskCache(fromSite.Value);
        _memoryKeys = fromSite;
        _memoryKeysAt = DateTime.UtcNow;
        return fromSite;
    }

    /// <summary>
    /// Returns null for a missing file, a missing or expired timestamp, an empty key, or any read
    /// or parse error. A corrupt file therefore falls through to a network fetch.
    /// </summary>
    private static (string ApiKey, string ClientKey)? ReadDiskCache()
    {
        try
        {
            if (!File.Exists(KeysCachePath))
                return null;

            using var doc = JsonDocument.Parse(File.ReadAllText(KeysCachePath));
            var root = doc.RootElement;
            if (!root.TryGetProperty("fetchedAt", out var fetchedEl))
                return null;

            // fetchedAt holds the Unix seconds written by WriteDiskCache.
            var fetchedAt = DateTimeOffset.FromUnixTimeSeconds(fetchedEl.GetInt64());
            if (DateTimeOffset.UtcNow - fetchedAt > KeyTtl)
                return null;

            var api = root.GetProperty("apiKey").GetString();
            var client = root.GetProperty("clientKey").GetString();
            if (string.IsNullOrEmpty(api) || string.IsNullOrEmpty(client))
                return null;

            return (api, client);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Write errors are swallowed because the keys still live in memory for this process; only a
    /// later start would have to fetch them again.
    /// </summary>
    private static void WriteDiskCache((string ApiKey, string ClientKey) keys)
    {
        try
        {
            var dir = Path.GetDirectoryName(KeysCachePath);
            if (dir is not null)
                Directory.CreateDirectory(dir);

            var json = JsonSerializer.Serialize(new
            {
                apiKey = keys.ApiKey,
                clientKey = keys.ClientKey,
                fetchedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            });
            File.WriteAllText(KeysCachePath, json, System.Text.Encoding.UTF8);
        }
        catch
        {
            // ignore
        }
    }

    private static async Task<(string ApiKey, string ClientKey)?> FetchKeysFromHaltbisAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Expects a JSON object with non-empty apiKey and clientKey strings; any other status
            // or shape gives null.
            using var response = await Http.GetAsync("https://keys-service.example/api/marktguru.php?action=keys", cancellationToken);
            if (!response.IsSuccessStatusCode)
                return null;

            var json = await response.Content.ReadAsStringAsync(cancellationToken);
            using var doc = JsonDocument.Parse(json);
            var apiKey = doc.RootElement.TryGetProperty("apiKey", out var apiEl) ? apiEl.GetString() : null;
            var clientKey = doc.RootElement.TryGetProperty("clientKey", out var clEl) ? clEl.GetString() : null;

            if (string.IsNullOrEmpty(apiKey) || string.IsNullOrEmpty(clientKey))
                return null;

            return (apiKey, clientKey);
        }
        catch
        {
            return null;
        }
    }

    private static async Task<(string ApiKey, string ClientKey)?> FetchKeysFromMarktguruHtmlAsync(
        CancellationToken cancellationToken)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "https://www.marktguru.de/");
            request.Headers.TryAddWithoutValidation("Accept", "text/html");
            request.Headers.TryAddWithoutValidation("User-Agent", UserAgent);

            using var response = await Http.SendAsync(request, cancellationToken);
            if (!response.IsSuccessStatusCode)
                return null;

            var html = await response.Content.ReadAsStringAsync(cancellationToken);
            return ExtractKeysFromHtml(html);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Each pattern list is tried in order and the first match wins, so the header-style names take
    /// precedence over plain property names. A capture needs a separator of quotes, whitespace,
    /// colons or equals signs, then a quoted run of at least 20 letters, digits, plus, slash or
    /// equals characters. Both keys must be found, or null is returned.
    /// </summary>
    internal static (string ApiKey, string ClientKey)? ExtractKeysFromHtml(string html)
    {
        string? apiKey = null;
        string? clientKey = null;

        var apiPatterns = new[]
        {
            new Regex("x-apikey[\"'\\s:=]+[\"']([A-Za-z0-9+/=]{20,})[\"']", RegexOptions.IgnoreCase),
            new Regex("apiKey[\"'\\s:=]+[\"']([A-Za-z0-9+/=]{20,})[\"']", RegexOptions.IgnoreCase),
        };

        var clientPatterns = new[]
        {
            new Regex("x-clientkey[\"'\\s:=]+[\"']([A-Za-z0-9+/=]{20,})[\"']", RegexOptions.IgnoreCase),
            new Regex("clientKey[\"'\\s:=]+[\"']([A-Za-z0-9+/=]{20,})[\"']", RegexOptions.IgnoreCase),
        };

        foreach (var regex in apiPatterns)
        {
            var match = regex.Match(html);
            if (match.Success)
            {
                apiKey = match.Groups[1].Value;
                break;
            }
        }

        foreach (var regex in clientPatterns)
        {
            var match = regex.Match(html);
            if (match.Success)
            {
                clientKey = match.Groups[1].Value;
                break;
            }
        }

        if (string.IsNullOrEmpty(apiKey) || string.IsNullOrEmpty(clientKey))
            return null;

        return (apiKey, clientKey);
    }

    /// <summary>
    /// Splits on &amp; and then on the first = of each pair, URL-unescaping keys and values; a
    /// leading ? is dropped. A bare key maps to an empty string. Because keys compare
    /// case-insensitively, later duplicates overwrite earlier ones, so "?q=a&amp;Q=b" yields q=b. A
    /// + is left as is, since Uri.UnescapeDataString does not turn it into a space.
    /// </summary>
    private static Dictionary<string, string> ParseQuery(string query)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var chunk = query.StartsWith('?') ? query[1..] : query;
        if (string.IsNullOrEmpty(chunk))
            return result;

        foreach (var pair in chunk.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var idx = pair.IndexOf('=');
            if (idx < 0)
            {
                result[Uri.UnescapeDataString(pair)] = string.Empty;
                continue;
            }

            var key = Uri.UnescapeDataString(pair[..idx]);
            var value = Uri.UnescapeDataString(pair[(idx + 1)..]);
            result[key] = value;
        }

        return result;
    }
}
