/*
 * Decides whether ffmpeg gets the flags that move the moov index to the front of MP4-family
 * output, and spots the stderr line that marks the extra pass doing that move.
 */
using System.Collections.Generic;
using Galvilia.Core.Localization;

namespace Galvilia.Core.Convert;

/// <summary>
/// `-movflags +faststart`：开关打开且容器支持时才往参数里加。
/// 默认开着。
/// </summary>
public static class FastStart
{
	public const bool DefaultValue = true;

	/// <summary>moov 前置在 mp4/mov/m4v 里有效。</summary>
	public static IReadOnlySet<string> SupportedContainers { get; } =
		new HashSet<string>(["mp4", "mov", "m4v"], System.StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Container names compare case-insensitively, so "MP4" matches, but a dotted name such as
	/// ".mp4" does not.
	/// </summary>
	public static bool Supports(string container) =>
		SupportedContainers.Contains(container);

	/// <summary>要塞进参数串的开关；关掉或容器不支持时为空。</summary>
	public static IReadOnlyList<string> Arguments(string container, bool enabled) =>
		enabled && Supports(container) ? ["-movflags", "+faststart"] : [];

	/// <summary>面板上的说明字。</summary>
	public static string Explanation => Loc.L("大文件会慢一些");

	/// <summary>ffmpeg 开始 faststart 第二遍（把 moov 挪到文件头）时输出的那一行。</summary>
	public static bool IsSecondPassLine(string stderrLine) =>
		stderrLine.Contains("Starting second pass: moving the moov atom", System.StringComparison.Ordinal);
}
