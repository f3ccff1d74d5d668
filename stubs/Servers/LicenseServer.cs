// Stand-in: the product's licence server, as LicenseVerifier speaks to it (POST v1/license/status and
// v1/license/redeem, JSON). It knows no key and no device, so it refuses every request with a code the program
// maps: invalid_request when a field is missing, otherwise invalid_code (redeem) or not_found (status).
using System.Net;
using System.Text.Json.Nodes;

namespace Galvilia.Stubs.Servers;

public sealed class LicenseServer : StubServer
{
    protected override async Task HandleAsync(HttpListenerRequest request, HttpListenerResponse response)
    {
        var path = request.Url!.AbsolutePath.TrimEnd('/');
        string[] fields = path switch
        {
            "/v1/license/redeem" => ["key", "hwid", "platform", "installationId"],
            "/v1/license/status" => ["hwid"],
            _ => [],
        };
        if (request.HttpMethod != "POST" || fields.Length == 0)
        {
            await WriteJsonAsync(response, new { message = $"no endpoint {request.HttpMethod} {path}" }, 404);
            return;
        }
        JsonObject? body = null;
        try { body = JsonNode.Parse(await ReadBodyAsync(request)) as JsonObject; } catch (System.Text.Json.JsonException) { }
        var missing = fields.Where(f => string.IsNullOrWhiteSpace(body?[f]?.GetValue<string>())).ToList();
        if (missing.Count > 0)
            await WriteJsonAsync(response, new { code = "invalid_request", message = "missing " + string.Join(", ", missing) }, 400);
        else if (fields.Length > 1)
            await WriteJsonAsync(response, new { code = "invalid_code", message = $"no licence key {body!["key"]}" }, 404);
        else
            await WriteJsonAsync(response, new { code = "not_found", message = $"no device {body!["hwid"]}" }, 404);
    }
}
