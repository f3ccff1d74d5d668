/*
 * Turns process arguments into one of four command records: Gui (open the window, or hand it paths
 * with an intent), Headless (convert one file with no window), Help, or Invalid carrying a
 * localized message. Parse dispatches on the first argument: help switches first, then --compress
 * or --remux go to ParseHeadless, and otherwise an optional --intent= switch is followed by paths.
 * Every path is made absolute against currentDirectory through Resolve. Any unrecognized switch or
 * bad path ends parsing at once with Invalid rather than being skipped. ParseHeadless uses
 * SplitOption and ReadOption so that both --name=value and --name value forms work.
 */
using System.Globalization;
using Galvilia.Core.Localization;

namespace Galvilia.Core.Integration;

/// <summary>
/// 启动参数解析出来的命令。命令行有两类用途：打开界面（双击关联、拖到程序图标、“打开方式”，见
/// <see cref="LaunchCommand.Gui"/>）和<b>不开界面直接转换</b>（<c>--compress</c> / <c>--remux</c>，供脚本 / 自动化
/// 调用，见 <see cref="LaunchCommand.Headless"/>）。
///
/// 已经有一个 Galvilia 窗口开着时不会起第二个：新参数走 <see cref="ExternalRequest"/> 交给
/// 开着的那个窗口。
///
/// 无界面模式退出码（脚本靠它判断结果）：
/// <list type="bullet">
/// <item><description>0 成功（标准输出只打印成品的完整路径）；</description></item>
/// <item><description>1 转换失败（原因写到标准错误）；</description></item>
/// <item><description>2 参数写错；</description></item>
/// <item><description>3 需要 Galvilia Pro（试用已结束且未激活）；</description></item>
/// <item><description>4 文件读不了 / 不支持 / 与目标封装不兼容；</description></item>
/// <item><description>5 被取消（Ctrl+C）；</description></item>
/// <item><description>6 程序组件缺失。</description></item>
/// </list>
/// 进度和失败原因写到标准错误；成功时<b>标准输出恰好一行</b>。
/// </summary>
public abstract record LaunchCommand
{
    /// <summary>
    /// These switches count only as the first argument and only in the inline form. "--intent
    /// compress" as two arguments is not recognized; "--intent" then reaches the path loop and
    /// yields Invalid.
    /// </summary>
    public const string IntentCompressSwitch = "--intent=compress";
    public const string IntentRemuxSwitch = "--intent=remux";

    /// <summary>“压缩比例”的合法范围（占原始体积的百分数），默认 50%。</summary>
    public const int MinPercent = 10;
    /// <summary>
    /// The range is inclusive: 10 and 90 are accepted, 9 and 91 are rejected by ParseHeadless.
    /// </summary>
    public const int MaxPercent = 90;
    public const int DefaultPercent = 50;

    /// <summary>
    /// These names are lower case. ParseHeadless trims, strips a leading dot and lower-cases the
    /// user's value before matching, so ".MKV" matches mkv.
    /// </summary>
    public static IReadOnlyList<string> Containers { get; } = ["mp4", "mov", "mkv"];

    public sealed record Gui(ExternalIntent Intent, IReadOnlyList<string> Paths) : LaunchCommand;

    public sealed record Invalid(string Message) : LaunchCommand;

    public sealed record Help : LaunchCommand;

    /// <summary>不开界面直接转换一个文件（<see cref="HeadlessAction"/> 决定是压缩还是只换封装）。</summary>
    public sealed record Headless(
        HeadlessAction Action,
        string File,
        int Percent,
        string Container,
        string? OutputDirectory) : LaunchCommand;

    /// <summary>解析进程参数。<paramref name="args"/> 里每一项是一个完整参数。<paramref name="currentDirectory"/> 用来把相对路径转成绝对路径
    /// （双击关联 / 拖图标 / “打开方式”时 CurrentDirectory 不一定是文件所在的目录）。</summary>
    public static LaunchCommand Parse(IReadOnlyList<string> args, string currentDirectory)
    {
        // With no arguments the window opens with nothing to import.
        if (args.Count == 0) return new Gui(ExternalIntent.Open, Array.Empty<string>());

        var first = args[0];
        // These help spellings are compared exactly and case-sensitively, unlike Is. "--HELP"
        // reaches the path loop and becomes Invalid, and "-H" is treated as a relative path.
        if (first == "--help" || first == "-h" || first == "/?" || first == "-?")
            return new Help();

        // A headless switch counts only in first position. "a.mp4 --compress" goes through the GUI
        // path loop and is rejected there.
        if (Is(first, "--compress") || Is(first, "--remux"))
            return ParseHeadless(args, currentDirectory);

        var intent = ExternalIntent.Open;
        var start = 0;
        if (Is(first, IntentCompressSwitch)) { intent = ExternalIntent.Compress; start = 1; }
        else if (Is(first, IntentRemuxSwitch)) { intent = ExternalIntent.Remux; start = 1; }

        var paths = new List<string>();
        for (var i = start; i < args.Count; i++)
        {
            var raw = args[i];
            // Blank arguments are skipped, so arguments that are all blank still give Open with no
            // paths.
            if (string.IsNullOrWhiteSpace(raw)) continue;
            // Every "--" argument after the first is rejected, including a second --intent switch.
            // Single-dash items such as "-x" are resolved as paths.
            if (raw.StartsWith("--", StringComparison.Ordinal))
                return new Invalid(Loc.Lf("看不懂的参数：{0}", raw));

            var path = Resolve(raw, currentDirectory);
            if (path is null) return new Invalid(Loc.Lf("路径无效：{0}", raw));
            paths.Add(path);
        }

        // Open may carry zero paths, but compress and remux intents need at least one.
        if (intent != ExternalIntent.Open && paths.Count == 0)
            return new Invalid(Loc.Lf("{0} 后面要跟至少一个文件", first));

        return new Gui(intent, paths);
    }

    /// <summary>解析无界面模式的参数：<c>--percent</c> 只给 <c>--compress</c>，<c>--container</c> 只给 <c>--remux</c>，
    /// <c>--out</c> 两者都认。</summary>
    private static LaunchCommand ParseHeadless(IReadOnlyList<string> args, string currentDirectory)
    {
        var action = Is(args[0], "--compress") ? HeadlessAction.Compress : HeadlessAction.Remux;
        string? file = null;
        string? outputDirectory = null;
        int? percent = null;
        string? container = null;

        for (var i = 1; i < args.Count; i++)
        {
            var item = args[i];
            var (option, inline) = SplitOption(item);
            if (option is null)
            {
                // The headless modes take exactly one file, so a second bare argument is an error.
                if (file is not null) return new Invalid(Loc.Lf("{0} 一次只处理一个文件（多出来的：{1}）", args[0], item));
                var path = Resolve(item, currentDirectory);
                if (path is null) return new Invalid(Loc.Lf("路径无效：{0}", item));
                file = path;
                continue;
            }

            switch (option)
            {
                // Because of the when guards, --percent under --remux (or --container under
                // --compress) falls to the default case and is reported as unrecognized.
                case "--percent" when action == HeadlessAction.Compress:
                {
                    var value = ReadOption(args, ref i, inline);
                    // "--percent=75" and "--percent 75" both give 75. When --percent is the last
                    // argument the value is null, TryParse fails, and the message shows the empty
                    // placeholder. If --percent is repeated, the last value wins.
                    if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)
                        || number < MinPercent || number > MaxPercent)
                        return new Invalid(Loc.Lf("--percent 要填 {0}～{1} 之间的整数（压缩到原始体积的百分之多少），收到的是：{2}",
                            MinPercent, MaxPercent, value ?? Loc.L("（空）")));
                    percent = number;
                    break;
                }
                case "--container" when action == HeadlessAction.Remux:
                {
                    // " .MP4" becomes "mp4". When there is no value, the null passes through the
                    // ?. chain to the check below.
                    var name = ReadOption(args, ref i, inline)?.Trim().TrimStart('.').ToLowerInvariant();
                    if (name is null || !Containers.Contains(name))
                        return new Invalid(Loc.Lf("--container 只能是 mp4、mov、mkv 之一，收到的是：{0}", name ?? Loc.L("（空）")));
                    container = name;
                    break;
                }
                case "--out":
                {
                    var value = ReadOption(args, ref i, inline);
                    // A relative folder is resolved against currentDirectory; whether the folder
                    // exists is not checked here.
                    var directory = string.IsNullOrWhiteSpace(value) ? null : Resolve(value, currentDirectory);
                    if (directory is null) return new Invalid(Loc.L("--out 后面要跟一个输出文件夹"));
                    outputDirectory = directory;
                    break;
                }
                default:
                    // Unknown switches end up here, as do switches meant for the other action.
                    return new Invalid(Loc.Lf("{0} 不认识这个参数：{1}", args[0], item));
            }
        }

        if (file is null) return new Invalid(Loc.Lf("{0} 后面要跟一个视频文件", args[0]));
        // Defaults: percent 50, container mp4, and a null output folder.
        return new Headless(action, file, percent ?? DefaultPercent, container ?? "mp4", outputDirectory);
    }

    /// <summary>把一条启动参数拆成「开关名小写 + 可选的行内值」。非开关返回 (null, null)。
    /// <c>--container=MP4</c> → (<c>--container</c>, <c>MP4</c>)；<c>--percent</c> → (<c>--percent</c>, null)。</summary>
    private static (string? Option, string? Inline) SplitOption(string arg)
    {
        if (!arg.StartsWith("--", StringComparison.Ordinal)) return (null, null);
        // The split is at the first '=', so the value may contain more '=' characters and keeps
        // its case. Only the switch name is lower-cased: "--OUT=D:\a=b" gives ("--out", "D:\a=b").
        var equals = arg.IndexOf('=');
        return equals < 0 ? (arg.ToLowerInvariant(), null) : (arg[..equals].ToLowerInvariant(), arg[(equals + 1)..]);
    }

    /// <summary>读一个带值开关的值：优先取行内值（<c>--option=...</c>），否则取下一项；没有下一项返回 null。
    /// <paramref name="i"/> 推进过该值。</summary>
    private static string? ReadOption(IReadOnlyList<string> args, ref int i, string? inline)
        => inline ?? (i + 1 < args.Count ? args[++i] : null);

    /// <summary>
    /// Ordinal and case-insensitive, so "--Compress" matches "--compress".
    /// </summary>
    private static bool Is(string arg, string option) => string.Equals(arg, option, StringComparison.OrdinalIgnoreCase);

    private static string? Resolve(string path, string currentDirectory)
    {
        // Surrounding whitespace and then double quotes are removed before resolving. An absolute
        // path comes back normalized; a relative one is combined with currentDirectory. The listed
        // exception types become null, which callers report as an invalid path.
        try { return Path.GetFullPath(path.Trim().Trim('"'), currentDirectory); }
        catch (Exception mistake) when (mistake is ArgumentException or NotSupportedException or PathTooLongException) { return null; }
    }

    /// <summary>帮助文本。</summary>
    public static string HelpText => Loc.L("""
        Galvilia 命令行

        打开界面：
          Galvilia.exe [文件或文件夹…]          导入到转换页（已经开着就交给开着的那个窗口）

        不开界面直接转换（需要已激活或试用中）：
          Galvilia.exe --compress <视频文件> [--percent 50] [--out <输出文件夹>]
              按比例压缩到原始体积的 10%～90%（默认 50%），H.264，输出 MP4，文件名加 -compressed
          Galvilia.exe --remux <视频文件> [--container mp4|mov|mkv] [--out <输出文件夹>]
              无损直通：不重新编码，只换封装（默认 MP4），文件名加 -breeze

          输出默认放在源文件旁边，同名不覆盖（加 -2、-3……）。
          成功时标准输出只有一行：成品的完整路径；失败原因写到标准错误；进度写到标准错误。

        退出码：0 成功；1 转换失败；2 参数写错；3 需要 Galvilia Pro（试用已结束且未激活）；
                4 文件读不了 / 不支持 / 与目标封装不兼容；5 被取消（Ctrl+C）；6 程序组件缺失

        脚本里等待完成并读取退出码：
          PowerShell：  & "Galvilia.exe" --compress a.mp4 | Out-Host; $LASTEXITCODE
                        或 Start-Process Galvilia.exe -ArgumentList ... -Wait -PassThru
          批处理（.bat）：start "" /wait Galvilia.exe --remux a.mkv --container mp4
                        下一行再读 %ERRORLEVEL%
        """);
}

/// <summary>What a <see cref="LaunchCommand.Headless"/> run does: re-encode smaller, or only change the container.</summary>
public enum HeadlessAction
{
    Compress,
    Remux,
}
