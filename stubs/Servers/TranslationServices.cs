// Stand-in for the translation services the adapters call: DeepL's text API (/v2/translate) and document API
// (/v2/document upload, status, result), the OpenAI-compatible chat-completions API, Google Gemini's generateContent
// and Baidu's general translation API, each under the path TranslationEndpoints.AllAt(BaseUrl) gives it.
// No served package translates, so every answer is Translate(text, target): the request's own text marked with the
// target the request named (DeepL's code, Baidu's code, or the LLM prompt's language name). Keys are checked the
// way each service checks them; FailWith/FailCount (StubServer) answer 429/5xx, ShortAnswers drops a translation.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Web;

namespace Galvilia.Stubs.Servers;

public sealed class TranslationServices(string apiKey, string baiduAppId = "") : StubServer
{
    private readonly ConcurrentDictionary<string, (string Key, string Srt)> documents = new();
    /// <summary>How many of the next text answers leave out their last translation.</summary>
    public int ShortAnswers { get; set; }

    /// <summary>The stand-in's "translation" of one text into <paramref name="target"/>.</summary>
    public static string Translate(string text, string target) => $"[{target}] {text}";

    /// <summary>The base address TranslationEndpoints.AllAt takes (no trailing slash).</summary>
    public string Root => BaseUrl.TrimEnd('/');

    protected override async Task HandleAsync(HttpListenerRequest request, HttpListenerResponse response)
    {
        var path = request.Url!.AbsolutePath;
        var body = await ReadBodyAsync(request);
        if (Regex.Match(path, "^/deepl-(free|pro)/v2/(.*)$") is { Success: true } deepl)
            await DeepLAsync(deepl.Groups[1].Value == "free", deepl.Groups[2].Value, request, body, response);
        else if (path == "/openai/v1/chat/completions")
            await OpenAIAsync(request, body, response);
        else if (Regex.Match(path, "^/gemini/v1beta/models/([^/:]+):generateContent$").Success)
            await GeminiAsync(request, body, response);
        else if (path == "/baidu/api/trans/vip/translate")
            await BaiduAsync(body, response);
        else
            await WriteJsonAsync(response, new { message = "Not found" }, 404);
    }

    private async Task DeepLAsync(bool free, string route, HttpListenerRequest request, string body, HttpListenerResponse response)
    {
        // DeepL refuses a wrong key, and a free key (":fx") on the pro host or the other way round.
        var key = request.Headers["Authorization"] is { } auth && auth.StartsWith("DeepL-Auth-Key ") ? auth["DeepL-Auth-Key ".Length..] : "";
        if (key != apiKey || key.EndsWith(":fx") != free)
        {
            await WriteJsonAsync(response, new { message = "Wrong endpoint or authorization failure" }, 403);
            return;
        }
        if (route == "translate")
        {
            var node = JsonNode.Parse(body)!;
            var target = (string)node["target_lang"]!;
            var texts = node["text"]!.AsArray().Select(t => (string)t!).ToList();
            await WriteJsonAsync(response, new { translations = Answer(texts, target).Select(t => new { detected_source_language = "EN", text = t }) });
        }
        else if (route == "document")
        {
            var parts = Multipart(request.ContentType ?? "", body);
            var id = Guid.NewGuid().ToString("N").ToUpperInvariant();
            var documentKey = Guid.NewGuid().ToString("N");
            documents[id] = (documentKey, TranslateSrt(parts["file"], parts["target_lang"]));
            await WriteJsonAsync(response, new { document_id = id, document_key = documentKey });
        }
        else if (Regex.Match(route, "^document/([0-9A-F]+)(/result)?$") is { Success: true } doc
            && documents.TryGetValue(doc.Groups[1].Value, out var stored)
            && (string?)JsonNode.Parse(body)?["document_key"] == stored.Key)
        {
            if (doc.Groups[2].Success)
                await WriteAsync(response, 200, stored.Srt, "application/x-subrip");
            else
                await WriteJsonAsync(response, new { document_id = doc.Groups[1].Value, status = "done", billed_characters = stored.Srt.Length });
        }
        else
            await WriteJsonAsync(response, new { message = "Document not found" }, 404);
    }

    private async Task OpenAIAsync(HttpListenerRequest request, string body, HttpListenerResponse response)
    {
        if (request.Headers["Authorization"] != "Bearer " + apiKey)
        {
            await WriteJsonAsync(response, new { error = new { message = "Incorrect API key provided.", type = "invalid_request_error", code = "invalid_api_key" } }, 401);
            return;
        }
        var node = JsonNode.Parse(body)!;
        var content = AnswerPrompt((string)node["messages"]!.AsArray().Last(m => (string?)m!["role"] == "user")!["content"]!);
        await WriteJsonAsync(response, new
        {
            id = "chatcmpl-" + Guid.NewGuid().ToString("N"),
            @object = "chat.completion",
            model = (string?)node["model"],
            choices = new[] { new { index = 0, message = new { role = "assistant", content }, finish_reason = "stop" } },
        });
    }

    private async Task GeminiAsync(HttpListenerRequest request, string body, HttpListenerResponse response)
    {
        if ((request.Headers["x-goog-api-key"] ?? request.QueryString["key"]) != apiKey)
        {
            await WriteJsonAsync(response, new { error = new { code = 400, message = "API key not valid. Please pass a valid API key.", status = "INVALID_ARGUMENT" } }, 400);
            return;
        }
        var prompt = (string)JsonNode.Parse(body)!["contents"]!.AsArray().Last()!["parts"]![0]!["text"]!;
        await WriteJsonAsync(response, new
        {
            candidates = new[] { new { content = new { role = "model", parts = new[] { new { text = AnswerPrompt(prompt) } } }, finishReason = "STOP" } },
        });
    }

    private async Task BaiduAsync(string body, HttpListenerResponse response)
    {
        // Baidu answers HTTP 200 with a business code: 52003 for an unknown app id, 54001 for a bad signature.
        var form = HttpUtility.ParseQueryString(body);
        string q = form["q"] ?? "", salt = form["salt"] ?? "", to = form["to"] ?? "";
        var sign = Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(baiduAppId + q + salt + apiKey)));
        if (form["appid"] != baiduAppId)
            await WriteJsonAsync(response, new { error_code = "52003", error_msg = "UNAUTHORIZED USER" });
        else if (form["sign"] != sign)
            await WriteJsonAsync(response, new { error_code = "54001", error_msg = "Invalid Sign" });
        else
        {
            var lines = q.Split('\n').Where(l => l.Trim().Length > 0).ToList();
            await WriteJsonAsync(response, new { from = "auto", to, trans_result = lines.Zip(Answer(lines, to), (src, dst) => new { src, dst }) });
        }
    }

    /// <summary>The chat providers' user message is {"target_language", "texts"}; the answer is {"translations"}.</summary>
    private string AnswerPrompt(string prompt)
    {
        var node = JsonNode.Parse(prompt)!;
        var texts = node["texts"]!.AsArray().Select(t => (string)t!).ToList();
        return JsonSerializer.Serialize(new { translations = Answer(texts, (string)node["target_language"]!) });
    }

    private List<string> Answer(List<string> texts, string target)
    {
        var answers = texts.Select(t => Translate(t, target)).ToList();
        if (answers.Count > 0 && ShortAnswers > 0)
        {
            ShortAnswers--;
            answers.RemoveAt(answers.Count - 1);
        }
        return answers;
    }

    /// <summary>Translates the text lines of each SRT block; index and timing lines stay as they are.</summary>
    private static string TranslateSrt(string srt, string target) => string.Join("\n\n",
        srt.Replace("\r", "").Split("\n\n", StringSplitOptions.RemoveEmptyEntries).Select(block =>
        {
            var lines = block.Split('\n');
            return lines.Length > 2 ? string.Join("\n", lines[..2].Append(Translate(string.Join("\n", lines[2..]), target))) : block;
        })) + "\n";

    /// <summary>The named fields of a multipart/form-data body.</summary>
    private static Dictionary<string, string> Multipart(string contentType, string body)
    {
        var boundary = "--" + contentType.Split("boundary=")[1].Trim('"');
        var fields = new Dictionary<string, string>();
        foreach (var part in body.Split(boundary).Skip(1).SkipLast(1))
        {
            var split = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            var name = Regex.Match(part[..split], "name=\"?([^\";\r\n]+)").Groups[1].Value;
            fields[name] = part[(split + 4)..^2];
        }
        return fields;
    }
}
