/*
 * Defines the credentials record used to call a provider and the exception that translation calls
 * throw. TranslationCredentials defaults every field to empty, and Mask hides a secret for
 * display. TranslationException is built only through its static factories, each of which fixes a
 * Kind together with the status, counts or server text that go with it. IsQuotaOrRateLimit and
 * IsRetryable then read Kind, StatusCode, IsProviderCode and the offline flag to tell a caller
 * whether the same batch is worth retrying elsewhere.
 */
namespace Galvilia.Core.Translation;

/// <summary>
/// 调翻译服务用的账密与连接信息（Key、AppId、Base URL、模型）。
/// </summary>
public sealed record TranslationCredentials(
    string ApiKey = "",
    string AppId = "",
    string BaseUrl = "",
    string Model = "")
{
    /// <summary>全空这张账号（清空时用）。</summary>
    public static TranslationCredentials Empty { get; } = new("", "", "", "");

    /// <summary>
    /// 遮罩：超过 8 位时只留前 3 位和后 4 位，中间固定 6 个点；不超过 8 位时全部遮住。
    /// </summary>
    public static string Mask(string secret)
    {
        // Null and empty both give an empty string, so an unset key shows nothing rather than
        // dots.
        if (string.IsNullOrEmpty(secret))
        {
            return "";
        }

        // Up to 8 characters, every character becomes a dot; for example, 8 characters give 8
        // dots.
        if (secret.Length <= 8)
        {
            return new string('•', secret.Length);
        }

        const string dots = "••••••";
        // Longer secrets always come out 13 characters long whatever their length, e.g.
        // abcdefghijkl gives abc••••••ijkl.
        return secret[..3] + dots + secret[^4..];
    }
}

/// <summary>翻译失败。消息是给用户看的，所以用用户能看懂的说法。</summary>
public sealed class TranslationException : Exception
{
    /// <summary>
    /// Read only by IsRetryable for the Offline kind, and set only through the Offline factory.
    /// </summary>
    private readonly bool retryableOffline;

    /// <summary>
    /// Private, so every instance comes from a factory below and each Kind arrives with its
    /// matching fields; fields a kind does not use stay 0 or empty.
    /// </summary>
    private TranslationException(
        TranslationErrorKind kind,
        string message,
        int status = 0,
        int expected = 0,
        int got = 0,
        string serverMessage = "",
        bool providerCode = false,
        bool retryableOffline = false) : base(message)
    {
        this.retryableOffline = retryableOffline;
        Kind = kind;
        StatusCode = status;
        Expected = expected;
        Got = got;
        ServerMessage = serverMessage;
        IsProviderCode = providerCode;
    }

    public TranslationErrorKind Kind { get; }

    /// <summary>服务商返回的 HTTP 状态码。</summary>
    public int StatusCode { get; }

    /// <summary>
    /// Expected and Got are set only by CountMismatch and are 0 for every other kind.
    /// </summary>
    public int Expected { get; }

    public int Got { get; }

    /// <summary>服务商返回的原文，调试时看 —— 不要直接给用户念 DeepL 的英文报错。</summary>
    public string ServerMessage { get; }

    /// <summary>
    /// <see cref="Kind"/> 为 <see cref="TranslationErrorKind.Server"/> 时：
    /// <c>true</c> = <see cref="StatusCode"/> 是服务商自己返回的业务码（如百度 54001），
    /// <c>false</c> = 它是 HTTP 状态码（如 DeepL 的 429）。
    /// </summary>
    public bool IsProviderCode { get; }

    public static TranslationException MissingCredentials() =>
        new(TranslationErrorKind.MissingCredentials, Localization.Loc.L("还没有填写该服务商的 API Key"));

    /// <summary>
    /// Like MissingCredentials, this kind falls to the default arm of IsRetryable and never counts
    /// as retryable.
    /// </summary>
    public static TranslationException UnsupportedLanguage(string name) =>
        new(TranslationErrorKind.UnsupportedLanguage,
            Localization.Loc.Lf("「{0}」不在该服务商支持的语言列表里，请换一个目标语言或换一个服务商", name));

    public static TranslationException InvalidResponse(string? detail = null) =>
        new(TranslationErrorKind.InvalidResponse,
            Localization.Loc.L("翻译服务返回的内容无法解析"), serverMessage: detail ?? "");

    public static TranslationException CountMismatch(int expected, int got) =>
        new(TranslationErrorKind.CountMismatch,
            Localization.Loc.L("翻译结果条数对不上，这一批没有写回"), expected: expected, got: got);

    /// <summary>
    /// Both RateLimited overloads make IsRetryable and IsQuotaOrRateLimit true whatever status they
    /// carry.
    /// </summary>
    public static TranslationException RateLimited() =>
        new(TranslationErrorKind.RateLimited,
            Localization.Loc.L("请求太频繁，被服务商限流了，请稍后再试"), 429);

    /// <summary>带服务商原文的限流报错 —— 分片翻译时一次限流在译文区只记一次，别让几十批堆几十条一样的话。</summary>
    public static TranslationException RateLimited(string message, string detail, int status) =>
        new(TranslationErrorKind.RateLimited, message, status, serverMessage: detail);

    /// <summary>
    /// Offline failures count as retryable only when the caller passes retryable: true; otherwise
    /// they do not.
    /// </summary>
    public static TranslationException Offline(string message, string detail = "", bool retryable = false) =>
        new(TranslationErrorKind.Offline, message, serverMessage: detail, retryableOffline: retryable);

    /// <summary>
    /// Server and ProviderCode share the Server kind and differ only in the IsProviderCode flag.
    /// For example, Server(503, …) is retryable because 503 is at least 500. ProviderCode(503, …)
    /// is not, because provider codes are retryable only for 52001 and 52002.
    /// </summary>
    public static TranslationException Server(int status, string message) =>
        new(TranslationErrorKind.Server,
            Localization.Loc.Lf("翻译服务出错（HTTP {0}）：{1}", status, message), status, serverMessage: message);

    public static TranslationException ProviderCode(int code, string message) =>
        new(TranslationErrorKind.Server,
            Localization.Loc.Lf("翻译服务出错（错误码 {0}）：{1}", code, message), code, serverMessage: message, providerCode: true);

    /// <summary>
    /// Network failures always count as retryable.
    /// </summary>
    public static TranslationException Network(string message) =>
        new(TranslationErrorKind.Network, Localization.Loc.Lf("连不上翻译服务：{0}", message), serverMessage: message);

    /// <summary>
    /// 配额/限流类的失败：超额或被限流时，同一批换个服务商往往就能成 ——
    /// 鉴权错误、输入错误重试同一服务商只会重现同一个错误。<br/>
    /// HTTP 侧覆盖 DeepL(429/456) 与 OpenAI 系(402 超额、429)；服务商业务码不算在内。
    /// </summary>
    public bool IsQuotaOrRateLimit =>
        Kind == TranslationErrorKind.RateLimited
        || (Kind == TranslationErrorKind.Server && !IsProviderCode && StatusCode is 402 or 429 or 456 or 529);

    /// <summary>
    /// <b>换个服务商重试这一批有没有可能成功</b> —— 只在这几种失败下成立：
    /// <list type="bullet">
    /// <item>返回没解析/条数对不上（服务商对同一段话会换个格式再返回，换条路子常能成）</item>
    /// <item>被限流（DeepL 额度/429）</item>
    /// <item>5xx、408、HTTP 429 这类瞬时网络故障</item>
    /// <item>百度业务码里的系统繁忙/QPS 超限（52001/52002）</item>
    /// <item>本地离线翻译服务正在启动或刚被关闭</item>
    /// </list>
    /// 鉴权错误（401/403、5010x）、输入错误（UnsupportedLanguage）、缺账密（MissingCredentials）
    /// 重试同一服务商只会重现同一个错误 —— 记成原因条，不能话锋一转就让后面那个服务商白跑一整字幕。
    /// </summary>
    public bool IsRetryable => Kind switch
    {
        TranslationErrorKind.InvalidResponse or TranslationErrorKind.RateLimited or TranslationErrorKind.Network => true,
        TranslationErrorKind.Server => IsProviderCode
            ? StatusCode is 52001 or 52002
            : StatusCode >= 500 || StatusCode is 408 or 429,
        TranslationErrorKind.Offline => retryableOffline,
        _ => false,
    };
}
