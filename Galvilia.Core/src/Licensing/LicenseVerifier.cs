using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Galvilia.Core.About;
using Galvilia.Core.Localization;

namespace Galvilia.Core.Licensing;

/// <summary>
/// The licence server over JSON: <c>POST v1/license/status {hwid}</c> answers a <see cref="LicenseStatus"/>,
/// <c>POST v1/license/redeem {key, hwid, platform, installationId}</c> a <see cref="LicenseRedeemResult"/>, both
/// camelCase. A refusal is a non-2xx answer <c>{"code","message"}</c> with a code that
/// <see cref="LicenseException.Server"/> words; a server that can't be reached is the code <c>network_error</c>.
/// </summary>
public sealed class LicenseVerifier : ILicenseBackend
{
    /// <summary>
    /// The server's address (ending in '/') when the constructor gets none. The product's address is not in this
    /// source tree, so it is unset until the host sets it; while unset every request fails as network_error,
    /// which offers the offline activation path.
    /// </summary>
    public static Uri? DefaultBaseUrl { get; set; }

    /// <summary>How long one request may take before the server counts as unreachable.</summary>
    public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(20);

    private static readonly HttpClient SharedHttp = GalviliaHttp.Create(
        new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(5) }, true);
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient http;
    private readonly Uri? baseUrl;
    private readonly Action<string>? log;

    public LicenseVerifier(HttpClient? http, Uri? baseUrl, Action<string>? log)
    {
        this.http = http ?? SharedHttp;
        this.baseUrl = baseUrl;
        this.log = log;
    }

    public Task<LicenseStatus> GetStatusAsync(string hwid) =>
        PostAsync<LicenseStatus>("v1/license/status", new JsonObject { ["hwid"] = hwid }, null);

    public Task<LicenseRedeemResult> RedeemAsync(
        string key, string hwid, string platform, string installationId, Action<string>? onConnectionStatus) =>
        PostAsync<LicenseRedeemResult>("v1/license/redeem", new JsonObject
        {
            ["key"] = key,
            ["hwid"] = hwid,
            ["platform"] = platform,
            ["installationId"] = installationId,
        }, onConnectionStatus);

    private async Task<T> PostAsync<T>(string path, JsonObject body, Action<string>? onConnectionStatus)
    {
        var root = baseUrl ?? DefaultBaseUrl;
        if (root is null)
        {
            log?.Invoke($"licence {path}: no server address set");
            throw LicenseException.Server(0, "network_error", null);
        }

        int status;
        string text;
        try
        {
            using var cts = new CancellationTokenSource(RequestTimeout);
            onConnectionStatus?.Invoke(Loc.L("正在连接授权服务器…"));
            using var content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            using var response = await http.PostAsync(new Uri(root, path), content, cts.Token);
            status = (int)response.StatusCode;
            text = await response.Content.ReadAsStringAsync(cts.Token);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            log?.Invoke($"licence {path}: server unreachable: {ex.Message}");
            throw LicenseException.Server(0, "network_error", null);
        }

        if (status is < 200 or > 299)
        {
            JsonObject? error = null;
            try { error = JsonNode.Parse(text) as JsonObject; } catch (JsonException) { }
            var code = Text(error?["code"]);
            log?.Invoke($"licence {path}: refused {status} {code}");
            throw LicenseException.Server(status, code, Text(error?["message"]));
        }
        try
        {
            return JsonSerializer.Deserialize<T>(text, Json) ?? throw LicenseException.InvalidResponse();
        }
        catch (JsonException)
        {
            log?.Invoke($"licence {path}: unreadable answer");
            throw LicenseException.InvalidResponse();
        }
    }

    private static string? Text(JsonNode? node) => node is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
}
