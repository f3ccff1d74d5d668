using System;
using System.Globalization;

namespace Galvilia.Core.Convert;

public sealed record ConvertProgress(double Fraction, double ProcessedSeconds,
	double? Speed, bool IsEnd, bool Finalizing = false);

/// <summary>
/// 解 ffmpeg 的 `-progress pipe:1` 输出（key=value 行 / 块尾的 `progress=continue|end`）。
/// 喂入非进度输出原样跳过、返回 null。进度比 = 已转时长 / 目标时长；
/// ffmpeg 收尾写 moov / faststart 期间 time 不动，比例停在 0.999，到 end 才放开到 1。
/// </summary>
public sealed class FfmpegProgressParser
{
	private readonly double totalSeconds;
	private double processed;
	private double? speed;

	public FfmpegProgressParser(double totalSeconds)
	{
		this.totalSeconds = totalSeconds;
	}

	/// <summary>返回一条进度快照；这一行没贡献进度就返回 null。</summary>
	public ConvertProgress? Feed(string line)
	{
		var eq = line.IndexOf('=');
		// An index of 0 means an empty key and -1 means no '=', so both are skipped as
		// non-progress lines.
		if (eq <= 0)
		{
			return null;
		}
		var key = line[..eq].Trim();
		var value = line[(eq + 1)..].Trim();
		switch (key)
		{
			// `out_time_us`：新版 ffmpeg；`out_time_ms`：旧版 ffmpeg 虽名为 ms，单位其实是 us（多年的已知 bug）。
			case "out_time_us" or "out_time_ms":
				// Negative or unparseable times, which ffmpeg can print as N/A at the start, keep
				// the last good value, so progress never drops back to 0.
				if (long.TryParse(value, out var micros) && micros >= 0)
				{
					processed = micros / 1_000_000.0;
				}
				return null;
			case "speed":
				// ffmpeg writes speed like "1.5x" or "N/A"; N/A clears the speed to null instead
				// of keeping a stale value.
				speed = double.TryParse(value.TrimEnd('x'), NumberStyles.Float,
					CultureInfo.InvariantCulture, out var s) ? s : null;
				return null;
			case "progress":
				{
					var isEnd = value == "end";
					// 没有时长时只认 end。
					var fraction = totalSeconds > 0
						? Math.Clamp(processed / totalSeconds, 0, isEnd ? 1.0 : 0.999)
						: isEnd ? 1.0 : 0.0;
					return new ConvertProgress(fraction, processed, speed, isEnd);
				}
			default:
				return null;
		}
	}
}
