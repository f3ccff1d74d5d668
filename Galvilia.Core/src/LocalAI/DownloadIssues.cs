/*
 * Turns download failures into a classified issue and reports progress for model file downloads.
 * HttpStatusException keeps a raw HTTP status and Retry-After value. A LocalDownloadIssue combines
 * a kind with that status, a wait time or disk-space figures. From one issue come the retry
 * notice, the final user message, a log tag and the decision whether another source is worth
 * trying. LocalModelDownloadException carries the concluding issue plus the per-source failures.
 * LocalDownloadProgress sums byte counts across files under one lock and reports a value that
 * never goes down.
 */
using System.Globalization;
using Galvilia.Core.Localization;

namespace Galvilia.Core.LocalAI
{
    /// <summary>HTTP 非 200/206 的最终状态。保留状态码而不立即丢弃，供归因使用。</summary>
    public sealed class HttpStatusException : Exception
    {
        /// <summary>
        /// The base message only shows the code, e.g. 503 gives "HTTP 503". retryAfter may be null
        /// when the server sent no wait time.
        /// </summary>
        public HttpStatusException(int status, TimeSpan? retryAfter) : base($"HTTP {status}")
        {
            Status = status;
            RetryAfter = retryAfter;
        }

        /// <summary>响应状态码（整数，避免所有调用点都需要 <c>using System.Net;</c>）。</summary>
        public int Status { get; }

        /// <summary>429 服务器建议的等待时长；其余归因路径不使用。</summary>
        public TimeSpan? RetryAfter { get; }
    }

    /// <summary>
    /// 模型文件下载失败。<see cref="Issue"/> 是这一次下载得出的结论；消息和动作按它给出。
    /// </summary>
    public sealed class LocalModelDownloadException : Exception
    {
        /// <summary>
        /// The exception's Message is taken from this issue's Message once, in the constructor, so
        /// its text is localized at the time the exception is built.
        /// </summary>
        public LocalDownloadIssue Issue { get; }

        /// <summary>
        /// This is never null: a null argument becomes an empty list, so callers can enumerate it
        /// without a check.
        /// </summary>
        public IReadOnlyList<LocalSourceFailure> SourceFailures { get; }

        public LocalModelDownloadException(
            LocalDownloadIssue issue, Exception? inner = null, IReadOnlyList<LocalSourceFailure>? sourceFailures = null)
            : base(issue.Message, inner)
        {
            Issue = issue;
            SourceFailures = sourceFailures ?? [];
        }
    }

    /// <summary>一个下载源没能把文件交出来，以及它是怎么坏的。</summary>
    public sealed record LocalSourceFailure(LocalModelSource Source, LocalDownloadIssue Issue, string Reason);

    /// <summary>
    /// 一类下载问题，附带状态码、服务器建议的等待时长和磁盘空间等细节；
    /// 重试提示、最终消息和日志标签都按它给出。
    /// </summary>
    public sealed record LocalDownloadIssue(
        LocalDownloadIssueKind Kind,
        int Status = 0,
        TimeSpan? RetryAfter = null,
        long Needed = 0,
        long Available = 0)
    {
        /// <summary>
        /// These are shared instances for kinds that carry no details. Record value equality makes
        /// a fresh new(Kind) with default fields equal to them.
        /// </summary>
        public static LocalDownloadIssue Network { get; } = new(LocalDownloadIssueKind.Network);
        public static LocalDownloadIssue ResumeRangeExpired { get; } = new(LocalDownloadIssueKind.ResumeRangeExpired);
        public static LocalDownloadIssue RangeUnsupported { get; } = new(LocalDownloadIssueKind.RangeUnsupported);
        public static LocalDownloadIssue NeedsNetworkAuth { get; } = new(LocalDownloadIssueKind.NeedsNetworkAuth);
        public static LocalDownloadIssue NoWritePermission { get; } = new(LocalDownloadIssueKind.NoWritePermission);
        public static LocalDownloadIssue SizeMismatch { get; } = new(LocalDownloadIssueKind.SizeMismatch);
        public static LocalDownloadIssue HashMismatch { get; } = new(LocalDownloadIssueKind.HashMismatch);
        public static LocalDownloadIssue Incomplete { get; } = new(LocalDownloadIssueKind.Incomplete);
        public static LocalDownloadIssue Unknown { get; } = new(LocalDownloadIssueKind.Unknown);

        /// <summary>
        /// The status is fixed at 429 so LogTag and any status checks match the kind.
        /// </summary>
        public static LocalDownloadIssue RateLimited(TimeSpan? after) =>
            new(LocalDownloadIssueKind.RateLimited, 429, after);

        public static LocalDownloadIssue ServerUnavailable(int status) =>
            new(LocalDownloadIssueKind.ServerUnavailable, status);

        public static LocalDownloadIssue RequestRejected(int status) =>
            new(LocalDownloadIssueKind.RequestRejected, status);

        /// <summary>
        /// Status stays 0 and RetryAfter stays null. Message only shows the detailed sizes when
        /// needed is above 0.
        /// </summary>
        public static LocalDownloadIssue DiskFull(long needed, long available) =>
            new(LocalDownloadIssueKind.DiskFull, 0, null, needed, available);

        /// <summary>
        /// 换一个下载源还有没有意义。网络认证、磁盘空间、写入权限和写盘失败都是本机的问题，
        /// 换源也解决不了。
        /// </summary>
        public bool WorthTryingAnotherSource => Kind is not (
            LocalDownloadIssueKind.NeedsNetworkAuth or
            LocalDownloadIssueKind.DiskFull or
            LocalDownloadIssueKind.NoWritePermission or
            LocalDownloadIssueKind.WriteFailed);

        /// <summary>attempt 是即将开始的下一次尝试（2 起）。</summary>
        public string RetryNotice(int attempt, int maxRetries)
        {
            // Within the budget the counter shows a fraction, e.g. attempt 3 of 5 gives "3/5".
            // Past it only the number is shown, e.g. 6, using invariant digits.
            var no = attempt <= maxRetries
                ? $"{attempt}/{maxRetries}"
                : attempt.ToString(CultureInfo.InvariantCulture);
            // ResumeRangeExpired takes no counter because the file restarts from zero. Other kinds
            // without a case here, such as RangeUnsupported or DiskFull, get the generic text.
            return Kind switch
            {
                LocalDownloadIssueKind.Network
                    => Loc.Lf("网络不稳定，正在重试 {0}…", no),
                LocalDownloadIssueKind.RateLimited
                    => Loc.Lf("下载请求过于频繁，正在重试 {0}…", no),
                LocalDownloadIssueKind.ServerUnavailable
                    => Loc.Lf("下载服务器暂时不可用（HTTP {0}），正在重试 {1}…", Status, no),
                LocalDownloadIssueKind.ResumeRangeExpired
                    => Loc.L("续传位置已失效，正在从头重新下载这个文件…"),
                _ => Loc.Lf("下载出错，正在重试 {0}…", no),
            };
        }

        /// <summary>
        /// 下载彻底失败后展示给用户的一句话。与 <see cref="RetryNotice"/> 是同一个
        /// <see cref="LocalDownloadIssueKind"/> 的两个出口。
        /// </summary>
        public string Message
        {
            get
            {
                // RequestRejected with Status 0 is worded as an invalid address rather than an
                // HTTP rejection. None and Unknown fall to the default sentence.
                return Kind switch
                {
                    LocalDownloadIssueKind.Network
                        => Loc.L("网络连接不稳定，多次重试后仍未成功。请检查网络后点「重试」，已下好的部分不会重下。"),
                    LocalDownloadIssueKind.RateLimited
                        => Loc.L("下载请求过于频繁，服务器暂时拒绝了请求。请稍等几分钟再点「重试」。"),
                    LocalDownloadIssueKind.ServerUnavailable
                        => Loc.Lf("两个下载源都暂时不可用（HTTP {0}）。请稍后再点「重试」。", Status),
                    LocalDownloadIssueKind.ResumeRangeExpired or LocalDownloadIssueKind.RangeUnsupported
                        => Loc.L("下载服务器不支持从中断处继续。请点「重试」，这个文件会从头下载。"),
                    LocalDownloadIssueKind.RequestRejected
                        => Status > 0
                            ? Loc.Lf("下载地址被服务器拒绝（HTTP {0}），两个下载源都试过了。请稍后重试；一直不行请联系我们。", Status)
                            : Loc.L("下载地址无效，两个下载源都试过了。请稍后重试；一直不行请联系我们。"),
                    LocalDownloadIssueKind.NeedsNetworkAuth
                        => Loc.L("当前网络需要先登录认证（例如酒店或公共 Wi-Fi）。请在浏览器里完成认证后再点「重试」。"),
                    LocalDownloadIssueKind.DiskFull
                        => Needed > 0
                            ? Loc.Lf(
                                "磁盘空间不足：还需要约 {0}，当前只剩 {1}。请清理磁盘后重试。",
                                LocalModels.FormatBytes(Needed),
                                LocalModels.FormatBytes(Available))
                            : Loc.L("磁盘空间不足，无法保存模型文件。请清理磁盘后重试。"),
                    LocalDownloadIssueKind.NoWritePermission
                        => Loc.L("没有写入权限，无法保存模型文件。"),
                    LocalDownloadIssueKind.WriteFailed
                        => Loc.L("模型文件写入磁盘失败，请检查磁盘状态后重试。"),
                    LocalDownloadIssueKind.SizeMismatch or LocalDownloadIssueKind.HashMismatch
                        => Loc.L("下载到的文件内容不对（可能是网络被劫持或下载源异常），已删除。请点「重试」。"),
                    LocalDownloadIssueKind.Incomplete
                        => Loc.L("下载不完整，请点「重试」，已下好的部分不会重下。"),
                    _ => Loc.L("下载没能完成，请点「重试」。"),
                };
            }
        }

        /// <summary>给程序员看的日志标签（如 <c>http429</c>、<c>rejected404</c>）。</summary>
        public string LogTag
        {
            get
            {
                // Kinds without a case use their enum name, e.g. DiskFull gives "DiskFull".
                // ServerUnavailable with 503 gives "http503", and RequestRejected with 404 gives
                // "rejected404". NeedsNetworkAuth always logs "http511", whatever Status holds.
                return Kind switch
                {
                    LocalDownloadIssueKind.RateLimited => "http429",
                    LocalDownloadIssueKind.ServerUnavailable => $"http{Status}",
                    LocalDownloadIssueKind.ResumeRangeExpired => "http416-resume",
                    LocalDownloadIssueKind.RangeUnsupported => "http416",
                    LocalDownloadIssueKind.RequestRejected => $"rejected{Status}",
                    LocalDownloadIssueKind.NeedsNetworkAuth => "http511",
                    _ => Kind.ToString(),
                };
            }
        }
    }

    /// <summary>
    /// None comes first, so it is the enum's default value (0).
    /// </summary>
    public enum LocalDownloadIssueKind
    {
        /// <summary>没有问题；<c>Primary</c> 挑结论时跳过它。</summary>
        None,

        /// <summary>网络不通（DNS、连接重置、超时）。</summary>
        Network,

        /// <summary>429：服务器要求降低请求频率。</summary>
        RateLimited,

        /// <summary>5xx / 连接中途被切断：对方不可用，稍后再试。</summary>
        ServerUnavailable,

        /// <summary>416：之前留的半截文件和对方的文件对不上。</summary>
        ResumeRangeExpired,

        /// <summary>对方忽略了 Range，返回整文件。</summary>
        RangeUnsupported,

        /// <summary>400/401/403/404/410：这个 URL 被拒绝了。</summary>
        RequestRejected,

        /// <summary>酒店、校园网这类需要先打开浏览器认证。</summary>
        NeedsNetworkAuth,

        /// <summary>
        /// NeedsNetworkAuth and these three local kinds are the only ones for which
        /// WorthTryingAnotherSource is false. WriteFailed has no shared instance or factory in the
        /// record.
        /// </summary>
        DiskFull,
        NoWritePermission,
        WriteFailed,

        /// <summary>字节数对不上声明：常见于被劫持的门户页或返回 HTML 的代理。</summary>
        SizeMismatch,

        /// <summary>
        /// HashMismatch shares its user message with SizeMismatch. Unknown is the fallback kind
        /// with the generic message.
        /// </summary>
        HashMismatch,
        Incomplete,
        Unknown,
    }

    /// <summary>
    /// 多源下载时保持单调上升的进度。切换下载源时只调用 <see cref="ResetCurrentFile"/>，
    /// 高水位不回退。
    /// </summary>
    public sealed class LocalDownloadProgress
    {
        /// <summary>
        /// Every read and write of the fields below takes this lock, so a Snapshot never mixes
        /// values from different updates.
        /// </summary>
        private readonly object gate = new();
        private long total;
        private long finished;
        private long current;
        /// <summary>
        /// This only ever rises, and only while Current is read. It is what the caller is shown.
        /// </summary>
        private long highWater;
        /// <summary>
        /// This is null until SetNotice is first called, so Snapshot.Notice can be null.
        /// </summary>
        private string notice;

        /// <summary>
        /// The total caps the reported progress: done bytes are limited to this value when a
        /// snapshot is taken.
        /// </summary>
        public void SetTotal(long bytes)
        {
            lock (gate)
            {
                total = bytes;
            }
        }

        /// <summary>
        /// This takes the absolute number of bytes received for the file in progress, not an
        /// increment.
        /// </summary>
        public void SetCurrentFile(long bytes)
        {
            lock (gate)
            {
                current = bytes;
            }
        }

        /// <summary>
        /// This is used when switching sources. The file's bytes drop to 0, but highWater keeps the
        /// earlier figure. The displayed value therefore holds still until the new source passes
        /// the old point.
        /// </summary>
        public void ResetCurrentFile()
        {
            lock (gate)
            {
                current = 0;
            }
        }

        /// <summary>
        /// This moves the file's size into the finished sum and clears the in-progress count. It
        /// should run once per completed file.
        /// </summary>
        public void FinishFile(long size)
        {
            lock (gate)
            {
                finished += size;
                current = 0;
            }
        }

        public void SetNotice(string text)
        {
            lock (gate)
            {
                notice = text;
            }
        }

        public Snapshot Current
        {
            get
            {
                lock (gate)
                {
                    // For example, total 1000, finished 400 and current 300 give 700. After
                    // ResetCurrentFile the same read computes 400, but highWater stays at 700.
                    // With total still 0, the min yields 0 and the value does not rise.
                    highWater = Math.Max(highWater, Math.Min(total, finished + current));
                    return new Snapshot(highWater, total, notice);
                }
            }
        }

        public readonly record struct Snapshot(long DoneBytes, long TotalBytes, string Notice)
        {
            /// <summary>
            /// For example, 700 of 1000 gives 0.7. A total of 0 or less yields 0 instead of
            /// dividing, and the clamp keeps the result between 0 and 1.
            /// </summary>
            public double Fraction => TotalBytes <= 0 ? 0 : Math.Clamp((double)DoneBytes / TotalBytes, 0, 1);
        }
    }
}
