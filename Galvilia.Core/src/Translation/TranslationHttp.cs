/*
 * Shared HTTP plumbing for the translation adapters. One static HttpClient sends every request,
 * and each request gets its own deadline through a linked cancellation token. Timeouts and
 * transport errors become TranslationException.Network, while cancellation by the caller passes
 * through untouched. Non-success statuses are returned, not thrown. Adapters judge them with
 * IsSuccess and ErrorMessage, and they build requests with PostJson and read bodies with TryParse.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Galvilia.Core.Translation;

public static class TranslationHttp
{
    /// <summary>
    /// PooledConnectionLifetime recycles pooled connections after five minutes, so a long-lived
    /// client still picks up DNS changes.
    /// </summary>
    private static System.Net.Http.HttpClient CreateClient()
    {
        // One HttpClient, created through GalviliaHttp.Create, shared by every subtitle-translation request.
        var client = Galvilia.Core.About.GalviliaHttp.Create(
            new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(5) },
            setUserAgent: true);
        // HttpClient's own 100-second default would otherwise cut short the 120-second LlmTimeout,
        // so the deadline comes only from the per-request token.
        client.Timeout = Timeout.InfiniteTimeSpan;
        return client;
    }

    private static readonly System.Net.Http.HttpClient Client = CreateClient();

    /// <summary>Default per-request timeout. The client's <see cref="HttpClient.Timeout"/> is disabled (InfiniteTimeSpan);
    /// each request enforces its own deadline instead.</summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);

    /// <summary>Longer deadline for local-LLM adapters, kept in one place instead of scattering 120s literals.</summary>
    public static readonly TimeSpan LlmTimeout = TimeSpan.FromSeconds(120);

    public static async Task<(HttpStatusCode Status, string Body)> SendAsync(
        HttpRequestMessage request, CancellationToken ct, TimeSpan? timeout = null)
    {
        // The body is always decoded as UTF-8, whatever charset the response declares.
        var (status, bytes) = await SendForBytesAsync(request, ct, timeout).ConfigureAwait(false);
        return (status, Encoding.UTF8.GetString(bytes));
    }

    public static async Task<(HttpStatusCode Status, byte[] Body)> SendForBytesAsync(
        HttpRequestMessage request, CancellationToken ct, TimeSpan? timeout = null)
    {
        // Linking the sources means either the caller's token or the deadline can cancel the call.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // One deadline covers both sending the request and reading the body.
        timeoutCts.CancelAfter(timeout ?? DefaultTimeout);
        try
        {
            using var response = await Client.SendAsync(request, timeoutCts.Token).ConfigureAwait(false);
            // The body read also honours the deadline, so a slow body can still be cancelled.
            var body = await response.Content.ReadAsByteArrayAsync(timeoutCts.Token).ConfigureAwait(false);
            return (response.StatusCode, body);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw; // user-initiated — let the caller distinguish cancel from timeout
        }
        catch (OperationCanceledException)
        {
            // The caller's token is not cancelled at this point, so the cancellation came from the
            // deadline.
            throw TranslationException.Network(Galvilia.Core.Localization.Loc.L("请求超时"));
        }
        catch (HttpRequestException ex)
        {
            // Connection and transport failures keep their message as the network error text.
            throw TranslationException.Network(ex.Message);
        }
    }

    public static HttpRequestMessage PostJson(string url, JsonNode body)
        => new(HttpMethod.Post, url)
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
        };

    /// <summary>
    /// Bodies that are not valid JSON, such as HTML error pages, give null instead of throwing.
    /// </summary>
    public static JsonNode? TryParse(string body)
    {
        try { return JsonNode.Parse(body); }
        catch (JsonException) { return null; }
    }

    public static string ErrorMessage(string body, string fallback)
    {
        var node = TryParse(body);
        try
        {
            // Tries {"error":{"message":…}} first and then {"message":…}, skipping empty strings.
            // A non-string value or a non-object node throws InvalidOperationException, which
            // falls through to the fallback.
            if (node?["error"]?["message"]?.GetValue<string>() is { Length: > 0 } nested) return nested;
            if (node?["message"]?.GetValue<string>() is { Length: > 0 } top) return top;
        }
        catch (InvalidOperationException) { }
        return fallback;
    }

    /// <summary>
    /// Only 2xx counts as success, so redirects and every other status are treated as failures.
    /// </summary>
    public static bool IsSuccess(HttpStatusCode status) => (int)status is >= 200 and < 300;
}
