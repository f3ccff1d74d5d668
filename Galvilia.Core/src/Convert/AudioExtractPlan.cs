using Galvilia.Core.Media;

namespace Galvilia.Core.Convert;

/// <summary>
/// 纯音频提取计划：选哪条音轨、用什么容器装。
/// </summary>
/// <param name="Track">选中的音轨；取不到时为 null。</param>
/// <param name="Extension">输出扩展名；由格式设置或源编码格式决定。</param>
/// <param name="BlockedReason">取不到的原因，呈现给用户。</param>
public sealed record AudioExtractPlan(
    StreamInfo? Track,
    string? Extension,
    string? BlockedReason)
{
    /// <summary>
    /// A plan is enqueueable only when no reason is set, so a plan that found a track but has no
    /// usable extension still counts as blocked.
    /// </summary>
    public bool IsEnqueueable => BlockedReason is null;
}
