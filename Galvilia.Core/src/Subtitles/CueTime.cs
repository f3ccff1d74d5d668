using Galvilia.Core.Convert;

namespace Galvilia.Core.Subtitles;

/// <summary>
/// 字幕时间戳 —— 秒 ↔ 文本。
/// </summary>
public static class CueTime
{
    /// <summary>
    /// 秒 → 界面显示用的时间文本，格式由 <see cref="Timecode"/> 决定。
    /// </summary>
    public static string Format(double seconds) => Timecode.Format(seconds);

    /// <summary>
    /// 秒 → SRT 时间戳，交给 <see cref="SrtParser.Timestamp"/> 生成。
    /// </summary>
    public static string SrtTimestamp(double seconds) => SrtParser.Timestamp(seconds);

    /// <summary>
    /// 时间文本 → 秒，非法返回 <c>null</c>。
    /// 先去掉首尾空白、把逗号换成点，再交给 <see cref="Galvilia.Core.Convert.Timecode.Parse"/>。
    /// </summary>
    public static double? Parse(string? raw) =>
        Timecode.Parse((raw ?? "").Trim().Replace(',', '.'));
}
