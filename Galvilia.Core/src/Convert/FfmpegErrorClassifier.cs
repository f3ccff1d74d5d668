/*
 * Turns ffmpeg's stderr into a failure kind by case-insensitive substring search over an ordered
 * rule table, maps each kind to a localized message, and trims raw output for a details view.
 */
using System.Collections.Generic;
using System.Linq;
using Galvilia.Core.Localization;

namespace Galvilia.Core.Convert;

/// <summary>
/// ffmpeg 失败时，从 stderr 归类出错误种类，再换成给用户看的人话。
/// </summary>
public static class FfmpegErrorClassifier
{
	/// <summary>stderr 里的关键句 → 错误种类，按顺序先中先得。</summary>
	private static readonly (ConvertErrorKind Kind, string[] Needles)[] Rules =
	[
		(ConvertErrorKind.DiskFull, ["No space left on device", "There is not enough space"]),
		(ConvertErrorKind.AccessDenied, ["Permission denied", "Access is denied"]),
		(ConvertErrorKind.EncoderUnavailable, ["Error while opening encoder", "Could not open encoder", "Driver does not support the required nvenc API",
			"No capable devices found", "Error creating a MFX session", "Failed to create  hardware device context",
			"Failed to create hardware device context", "DLL amfrt64.dll failed to open", "Cannot load nvcuda.dll", "OpenEncodeSessionEx failed", "failed processing input"]),
		(ConvertErrorKind.ContainerIncompatible, ["Could not write header", "is not supported in this container", "codec not currently supported in container"]),
		(ConvertErrorKind.SourceMissing, ["No such file or directory"]),
		(ConvertErrorKind.SourceUnreadable, ["Invalid data found when processing input", "moov atom not found", "Error opening input"]),
		(ConvertErrorKind.NoStreams, ["Output file does not contain any stream", "does not contain any stream"]),
	];

	/// <summary>把 stderr 各行拼起来，按规则顺序找第一个命中的种类（不分大小写），都不中就是 Unknown。</summary>
	public static ConvertErrorKind Classify(IEnumerable<string> stderrLines)
	{
		// Joining lets each needle be tested once against the whole output rather than line by
		// line.
		var text = string.Join('\n', stderrLines);
		// Rule order decides ties. Output holding both "Permission denied" and "No such file or
		// directory" yields AccessDenied, and "failed processing input" is claimed as an encoder
		// problem before the source-unreadable rule is tried.
		foreach (var (kind, needles) in Rules)
		{
			if (needles.Any(n => text.Contains(n, System.StringComparison.OrdinalIgnoreCase)))
			{
				return kind;
			}
		}
		// Several kinds that UserMessage handles are never produced here; they must come from
		// elsewhere.
		return ConvertErrorKind.Unknown;
	}

	/// <summary>归类结果 → 给用户看的话。所有这些话都必须本地化，不准在 app 层另起字符串。</summary>
	public static string UserMessage(ConvertErrorKind kind, int exitCode = 0) => kind switch
	{
		ConvertErrorKind.DiskFull => Loc.L("磁盘空间不足，请清理输出位置所在的磁盘，或换一个输出目录。"),
		ConvertErrorKind.AccessDenied => Loc.L("没有权限读写文件。请换一个输出目录，或确认文件没有被其他程序占用。"),
		ConvertErrorKind.SourceMissing => Loc.L("找不到源文件，它可能已被移动或删除。"),
		ConvertErrorKind.SourceUnreadable => Loc.L("源文件无法读取，可能已损坏或下载不完整。"),
		ConvertErrorKind.EncoderUnavailable => Loc.L("视频编码器无法启动。可以更新显卡驱动后再试。"),
		ConvertErrorKind.NoStreams => Loc.L("源文件里没有可转换的音频或视频。"),
		ConvertErrorKind.OutputValidationFailed => Loc.L("输出文件不完整，已丢弃。可以重试一次。"),
		ConvertErrorKind.NoUsableEncoder => Loc.L("这台电脑上没有找到可用的视频编码器。"),
		ConvertErrorKind.InvalidRequest => Loc.L("转换设置无效。"),
		ConvertErrorKind.ContainerIncompatible => Loc.L("目标封装装不下源文件里的某条音视频流，无法无损直通。可以换一种封装，或改用重新编码。"),
		_ => Loc.L("转换失败。"),
	};

	/// <summary>给日志/详情折叠区的原始 stderr 尾巴（跳过空行），默认最多 20 行。</summary>
	public static string Tail(IReadOnlyList<string> lines, int count = 20) =>
		string.Join('\n', lines.Where(l => !string.IsNullOrWhiteSpace(l)).TakeLast(count));
}
