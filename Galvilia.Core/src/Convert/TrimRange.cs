/*
 * Holds a resolved trim window whose actual start may fall before the requested one, and derives
 * drift and durations from it.
 */
using System;

namespace Galvilia.Core.Convert;

/// <summary>一次裁剪解析的结果。</summary>
public sealed record TrimRange(double Start, double End, double RequestedStart)
{
	/// <summary>
	/// 实际起点比请求起点提前了多少秒，不会为负。
	/// </summary>
	public double DriftSeconds => Math.Max(0, RequestedStart - Start);

	public bool IsExact => DriftSeconds < 0.001;

	public double RequestedDuration => Math.Max(0, End - RequestedStart);

	/// <summary>
	/// 起点偏移是否值得提示：请求段长大于 0、偏移至少 0.5s，且超过请求段长的 25%。
	/// </summary>
	public bool IsDriftSignificant =>
		RequestedDuration > 0 && DriftSeconds >= 0.5 && DriftSeconds > RequestedDuration * 0.25;

	/// <summary>
	/// This is measured from the actual start, so drift lengthens it: Start 8, RequestedStart 10
	/// and End 12 give 4 s of output for 2 s requested.
	/// </summary>
	public double OutputDuration => Math.Max(0, End - Start);
}
