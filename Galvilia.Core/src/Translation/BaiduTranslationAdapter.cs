/*
 * Translates a batch through Baidu's text translation API as one form-encoded POST, signed with an
 * MD5 over app id, query, salt and key. Each input text is reduced to its non-blank lines, all of
 * those lines go out as one newline-joined query, and the one-per-line answers are regrouped per
 * input text. Missing credentials, an unknown target language, rate limiting, a failing HTTP
 * status, a business error code, a malformed body and a line-count mismatch each surface as a
 * TranslationException.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Galvilia.Core.Localization;

namespace Galvilia.Core.Translation;

/// <summary>
/// 百度翻译开放平台的通用文本翻译 API：APP ID + 密钥签名（<c>MD5(appid+q+salt+密钥)</c>），
/// 一次请求里每行一句，按行返回。出错时 HTTP 仍是 200，业务码放在 <c>error_code</c> 里。
/// </summary>
public sealed class BaiduTranslationAdapter : ITranslationAdapter
{
    private readonly TranslationEndpoints endpoints;

    public BaiduTranslationAdapter(TranslationEndpoints endpoints)
    {
        this.endpoints = endpoints;
    }

    public TranslationProviderId Provider => TranslationProviderId.Baidu;

    public int MaxBatchSize => 40;

    public async Task<IReadOnlyList<string>> TranslateAsync(
        IReadOnlyList<string> texts,
        string targetLanguageName,
        TranslationCredentials credentials,
        CancellationToken ct)
    {
        if (!TranslationProviders.HasRequiredCredentials(Provider, credentials))
            throw TranslationException.MissingCredentials();
        // The target code comes from the language catalog; a language without a Baidu code is
        // rejected before any request is sent.
        var to = TranslationLanguageCatalog.Match(targetLanguageName)?.BaiduCode
            ?? throw TranslationException.UnsupportedLanguage(targetLanguageName);

        // Baidu answers line by line and drops blank lines, so each text goes out as its non-blank
        // lines and is put back together from as many answers.
        var lines = texts.Select(t => t.Replace("\r", "").Split('\n').Where(l => l.Trim().Length > 0).ToList()).ToList();
        var q = string.Join("\n", lines.SelectMany(l => l));
        var salt = Random.Shared.Next(1, int.MaxValue).ToString();
        // The signature is the lowercase hex MD5 of the UTF-8 bytes of app id, query, salt and key
        // concatenated, so it must use exactly the q and salt that go into the form.
        var sign = System.Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(credentials.AppId + q + salt + credentials.ApiKey)));
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoints.Baidu)
        {
            Content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["q"] = q, ["from"] = "auto", ["to"] = to, ["appid"] = credentials.AppId, ["salt"] = salt, ["sign"] = sign,
            }),
        };
        var (status, responseBody) = await TranslationHttp.SendAsync(request, ct).ConfigureAwait(false);
        if (status == HttpStatusCode.TooManyRequests)
            throw TranslationException.RateLimited();
        if (!TranslationHttp.IsSuccess(status))
            throw TranslationException.Server((int)status, Loc.L("百度翻译请求失败"));

        // Any error_code other than 52000 throws: a numeric one becomes a provider-code error
        // carrying error_msg, and a non-numeric one becomes an invalid response.
        var node = TranslationHttp.TryParse(responseBody) as JsonObject ?? throw TranslationException.InvalidResponse(responseBody);
        // error_code comes as a string ("54001") and sometimes as a number.
        if (node["error_code"]?.ToString() is { } codeText && codeText != "52000")
            throw int.TryParse(codeText, out var code)
                ? TranslationException.ProviderCode(code, node["error_msg"]?.ToString() ?? "")
                : TranslationException.InvalidResponse(responseBody);
        if (node["trans_result"] is not JsonArray results)
            throw TranslationException.InvalidResponse(responseBody);

        // Entries without a string dst are dropped, so a malformed entry shows up as a count
        // mismatch rather than a null translation.
        var answers = results.Select(r => r?["dst"]?.ToString()).OfType<string>().ToList();
        var expected = lines.Sum(l => l.Count);
        if (answers.Count != expected)
            throw TranslationException.CountMismatch(expected, answers.Count);
        var translated = new List<string>();
        var next = 0;
        // For example, texts "a\nb", "  " and "c" give lines [a,b], [] and [c], so 3 answers are
        // expected; answers x, y and z become "x\ny", "" and "z", and a blank text comes back
        // empty.
        foreach (var l in lines)
        {
            translated.Add(string.Join("\n", answers.GetRange(next, l.Count)));
            next += l.Count;
        }
        return translated;
    }
}
