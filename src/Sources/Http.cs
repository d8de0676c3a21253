using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace AssetLibrary.Sources;

/// <summary>
/// Shared HTTP client and lenient JSON readers used by every source.
/// </summary>
internal static class Http
{
    public static readonly HttpClient Client = Create();

    /// <summary>One for the plugin, with a real agent string (Cloudflare blocks bare requests)
    /// and timeouts that bound every source rather than each call site reinventing them.
    /// Timeout caps a whole exchange, so it is sized to the largest file a source offers
    /// rather than to communication stalling.</summary>
    private static HttpClient Create()
    {
        // One instance for the plugin's life, so connections are pooled instead of a new socket
        // per request.
        var services = Environment.GetEnvironmentVariable("ASSET_LIBRARY_SERVICES");
        var hc = new HttpClient(string.IsNullOrEmpty(services) ? new HttpClientHandler() : new ToServices(services))
            { Timeout = TimeSpan.FromMinutes(30) };
        hc.DefaultRequestHeaders.UserAgent.ParseAdd("RhinoAssetLibrary/0.1 (+contact@assetlib.example)");
        return hc;
    }

    /// <summary>Sends https://HOST/PATH?QUERY to BASE/HOST/PATH?QUERY, for the services named by
    /// ASSET_LIBRARY_SERVICES (e.g. http://127.0.0.1:5123).</summary>
    private sealed class ToServices(string services) : DelegatingHandler(new HttpClientHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var u = request.RequestUri!;
            request.RequestUri = new Uri(services.TrimEnd('/') + "/" + u.Host + u.PathAndQuery);
            return base.SendAsync(request, ct);
        }
    }

    /// <summary>One whole JSON entity. The response is disposed on every path, and the bytes are
    /// parsed rather than handed over as a stream, since a stream outlives both messages that own it.</summary>
    public static async Task<JsonElement> GetJsonAsync(
        string url, CancellationToken ct, string authToken = null, (string Name, string Value)? header = null)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        // Token scheme in the Authorization header; TryAddWithoutValidation lets a key with
        // unusual characters through unparsed.
        if (!string.IsNullOrEmpty(authToken)) req.Headers.TryAddWithoutValidation("Authorization", "Token " + authToken);
        if (header is { Name: var n, Value: var v }) req.Headers.TryAddWithoutValidation(n, v);
        using var resp = await Client.SendAsync(req, ct).ConfigureAwait(false);
        // 403 is what Cloudflare returns for a blocked User-Agent; surfacing it as
        // "rejected the API key" from every source hides the real cause.
        if (resp.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
            throw new UnauthorizedAccessException($"{(int)resp.StatusCode} {resp.ReasonPhrase}");
        // Any other non-success status becomes HttpRequestException, which Ensure reports with its
        // type name.
        resp.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false));
        // Clone copies the element out of the document, which is disposed when this method
        // returns.
        return doc.RootElement.Clone();
    }

    /// <summary>Binary GET without the streaming-copy machinery of DownloadFileAsync, for
    /// responses whose length is known to be small.</summary>
    public static async Task<byte[]> GetBytesAsync(string url, CancellationToken ct)
    {
        using var resp = await Client.GetAsync(url, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Downloads to .part and only renames at the end, so a cancelled or failed
    /// transfer never leaves a truncated file that the next import would trust.
    /// </summary>
    public static async Task DownloadFileAsync(string url, string path, Action<long> progress, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        var part = path + ".part";
        // ResponseHeadersRead returns once headers arrive, so the body streams to disk instead of
        // being buffered whole in memory.
        using var resp = await Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        using var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using (var dst = File.Create(part))
        {
            var buf = new byte[65536];
            long total = 0;
            int n;
            while ((n = await src.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
            {
                await dst.WriteAsync(buf.AsMemory(0, n), ct).ConfigureAwait(false);
                total += n;
                // Reports cumulative bytes of this file, not a fraction; callers scale it
                // themselves.
                progress?.Invoke(total);
            }
        }
        // overwrite replaces a model from an earlier, cleared or retried download.
        File.Move(part, path, overwrite: true);
    }

    public static string Str(this JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String
            ? p.GetString() : null;

    public static JsonElement Obj(this JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var p) ? p : default;

    /// <summary>
    /// Exact-case lookup first, then a case-insensitive scan, so "ID" and "Id" both match; returns
    /// default (Undefined) when e is not an object or the name is absent.
    /// </summary>
    public static JsonElement Get(this JsonElement e, string name)
    {
        if (e.ValueKind != JsonValueKind.Object) return default;
        if (e.TryGetProperty(name, out var p)) return p;
        foreach (var prop in e.EnumerateObject())
            if (string.Equals(prop.Name, name, StringComparison.OrdinalIgnoreCase)) return prop.Value;
        return default;
    }

    public static string GetStr(this JsonElement e, string name) =>
        e.Get(name) is { ValueKind: JsonValueKind.String } v ? v.GetString() : null;

    /// <summary>
    /// Zero for a missing, non-numeric or non-object value, so callers treat 0 as unknown.
    /// </summary>
    public static long Long(this JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number
            ? p.GetInt64() : 0;

    /// <summary>
    /// Zero and negative sizes yield an empty string; 1536 gives "2 KB", 5242880 gives "5 MB".
    /// </summary>
    public static string FormatSize(long bytes) => bytes switch
    {
        <= 0 => "",
        < 1 << 20 => $"{bytes / 1024.0:0} KB",
        _ => $"{bytes / 1024.0 / 1024.0:0.#} MB",
    };
}
