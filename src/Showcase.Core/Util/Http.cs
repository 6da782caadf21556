using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Showcase.Core.Sync;

namespace Showcase.Core.Util;

/// <summary>
/// The one HttpClient every store request goes through. When SHOWCASE_STORE_HOST is set (e.g.
/// http://127.0.0.1:5080) each request goes there instead, with the store's host as the first path
/// segment; unset, the real hosts are called. Redirects are not followed: PlayStation's sign-in
/// reads its code off a redirect.
/// </summary>
public static class Http
{
    public static HttpClient Client { get; } = new(new StoreHostHandler(
        new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false }))
    {
        Timeout = TimeSpan.FromSeconds(60),
    };

    /// <summary>
    /// True for a failure worth retrying later: a network error, or a timeout (a cancellation that
    /// <paramref name="ct"/> did not ask for).
    /// </summary>
    public static bool IsTransient(Exception exception, CancellationToken ct) =>
        exception is HttpRequestException || (exception is OperationCanceledException && !ct.IsCancellationRequested);

    /// <summary>
    /// Signs in again with a kept refresh token; when the store refuses it, with a fresh code from the
    /// browser session; with neither, a LibrarySyncException that says <paramref name="signInAgain"/>.
    /// </summary>
    public static async Task<T> RefreshOrCodeAsync<T>(string? refreshToken, Func<string, Task<T>> refresh,
        Func<CancellationToken, Task<string?>> webCode, Func<string, Task<T>> login, string signInAgain, CancellationToken ct)
    {
        if (refreshToken is null) throw new LibrarySyncException(signInAgain);
        try
        {
            return await refresh(refreshToken);
        }
        catch (HttpRequestException e) when (e.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized)
        {
            return await login(await webCode(ct) ?? throw new LibrarySyncException(signInAgain));
        }
    }

    /// <summary>GETs a JSON answer; a failure status throws HttpRequestException.</summary>
    public static Task<JsonElement> GetJsonAsync(string url, CancellationToken ct, string? authorization = null) =>
        SendJsonAsync(new HttpRequestMessage(HttpMethod.Get, url), ct, authorization);

    /// <summary>POSTs a form and reads the JSON answer.</summary>
    public static Task<JsonElement> PostFormAsync(string url, IEnumerable<KeyValuePair<string, string>> form, CancellationToken ct, string? authorization = null) =>
        SendJsonAsync(new HttpRequestMessage(HttpMethod.Post, url) { Content = new FormUrlEncodedContent(form) }, ct, authorization);

    /// <summary>POSTs a JSON body, its property names as written, and reads the JSON answer.</summary>
    public static Task<JsonElement> PostJsonAsync(string url, object body, CancellationToken ct) =>
        SendJsonAsync(new HttpRequestMessage(HttpMethod.Post, url) { Content = JsonContent.Create(body, options: JsonSerializerOptions.Default) }, ct, null);

    /// <summary>Sends a request with optional Authorization and extra headers and reads its JSON answer.</summary>
    public static async Task<JsonElement> SendJsonAsync(HttpRequestMessage request, CancellationToken ct, string? authorization,
        params (string Name, string Value)[] headers)
    {
        using (request)
        {
            if (authorization is not null) request.Headers.Authorization = AuthenticationHeaderValue.Parse(authorization);
            foreach (var (name, value) in headers) request.Headers.TryAddWithoutValidation(name, value);
            using HttpResponseMessage response = await Client.SendAsync(request, ct);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        }
    }

    /// <summary>The JSON of a page's text; an undefined element when the text is not JSON.</summary>
    public static JsonElement ParseJson(string text)
    {
        try
        {
            return JsonDocument.Parse(text).RootElement;
        }
        catch (JsonException)
        {
            return default;
        }
    }

    /// <summary>A query value of an address, or null when it is missing or empty.</summary>
    public static string? QueryValue(Uri uri, string name) =>
        uri.Query.TrimStart('?').Split('&').Select(p => p.Split('=', 2))
            .Where(p => p.Length == 2 && p[0] == name && p[1].Length > 0)
            .Select(p => Uri.UnescapeDataString(p[1])).FirstOrDefault();

    /// <summary>A string property, or null when it is missing or not a string.</summary>
    public static string? Str(this JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>A property, or an undefined element when it is missing.</summary>
    public static JsonElement Prop(this JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out JsonElement v) ? v : default;

    /// <summary>The items of an array property; none when it is missing.</summary>
    public static IEnumerable<JsonElement> Items(this JsonElement e, string name) =>
        e.Prop(name) is { ValueKind: JsonValueKind.Array } a ? a.EnumerateArray() : [];

    /// <summary>A number property, or null.</summary>
    public static long? Num(this JsonElement e, string name) =>
        e.Prop(name) is { ValueKind: JsonValueKind.Number } n ? n.GetInt64() : null;

    /// <summary>A number property that may also come as a string (e.g. "12.5"), or null.</summary>
    public static double? Dbl(this JsonElement e, string name) => e.Prop(name) switch
    {
        { ValueKind: JsonValueKind.Number } n => n.GetDouble(),
        { ValueKind: JsonValueKind.String } s when double.TryParse(s.GetString(), System.Globalization.CultureInfo.InvariantCulture, out double d) => d,
        _ => null,
    };

    /// <summary>A boolean (or 0/1) property; false when missing.</summary>
    public static bool Flag(this JsonElement e, string name) => e.Prop(name) switch
    {
        { ValueKind: JsonValueKind.True } => true,
        { ValueKind: JsonValueKind.Number } n => n.GetInt32() != 0,
        _ => false,
    };

    // Rewrites https://store.host/path to {SHOWCASE_STORE_HOST}/store.host/path when it is set.
    private sealed class StoreHostHandler(HttpMessageHandler inner) : DelegatingHandler(inner)
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            string? host = Environment.GetEnvironmentVariable("SHOWCASE_STORE_HOST");
            if (!string.IsNullOrEmpty(host) && request.RequestUri is { } uri)
                request.RequestUri = new Uri(host.TrimEnd('/') + "/" + uri.Host + uri.PathAndQuery);
            return base.SendAsync(request, ct);
        }
    }
}
