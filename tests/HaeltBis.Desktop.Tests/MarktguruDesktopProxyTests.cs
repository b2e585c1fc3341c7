/*
 * Calls MarktguruDesktopProxy.HandleAsync directly with raw query strings and checks the returned
 * status code and JSON body: the keys action, a search capped by limit, and rejected queries. The
 * last test feeds ExtractKeysFromHtml inline script text.
 */
using System.Text.Json;
using HaeltBis.Desktop.Services;
using Xunit;

namespace HaeltBis.Desktop.Tests;

/// Läuft unter stubs/marktguru/run (Stand-in der Marktguru-Server).
public class MarktguruDesktopProxyTests
{
    [Fact]
    public async Task Keys_LiefertBeideSchluessel()
    {
        // A query holding only action=keys must answer 200 with non-empty apiKey and clientKey
        // strings.
        var result = await MarktguruDesktopProxy.HandleAsync("?action=keys");

        Assert.Equal(200, result.StatusCode);
        using var doc = JsonDocument.Parse(result.JsonBody);
        Assert.False(string.IsNullOrEmpty(doc.RootElement.GetProperty("apiKey").GetString()));
        Assert.False(string.IsNullOrEmpty(doc.RootElement.GetProperty("clientKey").GetString()));
    }

    [Fact]
    public async Task Suche_LiefertPassendeAngeboteBisZumLimit()
    {
        var result = await MarktguruDesktopProxy.HandleAsync("?q=milch&zipCode=10115&limit=2");

        Assert.Equal(200, result.StatusCode);
        using var doc = JsonDocument.Parse(result.JsonBody);
        var offers = doc.RootElement.GetProperty("results").EnumerateArray().ToList();
        // Exactly two results with limit=2, so the data behind the proxy must hold at least two
        // offers whose product name contains milch, in any case.
        Assert.Equal(2, offers.Count);
        Assert.All(offers, o => Assert.Contains("milch", o.GetProperty("product").GetProperty("name").GetString()!, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Bodies are compared as exact strings, so property order and whitespace in the error JSON
    /// matter.
    /// </summary>
    [Theory]
    [InlineData("?action=delete", """{"error":"invalid_action"}""")]
    [InlineData("?q=milch", """{"error":"missing_query_or_zip"}""")]
    [InlineData("?zipCode=10115", """{"error":"missing_query_or_zip"}""")]
    public async Task UngueltigeAnfragen_Antworten400(string query, string error)
    {
        var result = await MarktguruDesktopProxy.HandleAsync(query);

        Assert.Equal(400, result.StatusCode);
        Assert.Equal(error, result.JsonBody);
    }

    [Fact]
    public void ExtractKeysFromHtml_BrauchtBeideSchluessel()
    {
        const string api = "abcdefghijklmnopqrstuvwx";
        const string client = "ABCDEFGHIJKLMNOPQRSTUVWX";

        // Doubled braces give literal braces in the interpolated string; both keys yield the
        // tuple, while a missing clientKey yields null.
        Assert.Equal((api, client), MarktguruDesktopProxy.ExtractKeysFromHtml($"<script>var c = {{apiKey: '{api}', clientKey: '{client}'}};</script>"));
        Assert.Null(MarktguruDesktopProxy.ExtractKeysFromHtml($"<script>var c = {{apiKey: '{api}'}};</script>"));
    }
}
