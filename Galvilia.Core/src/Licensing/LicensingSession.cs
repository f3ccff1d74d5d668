/*
 * Models activation feedback as a phase kind plus optional localized text. Succeeded and Failed
 * take their message from Text, or an empty string when Text is null.
 */
using Galvilia.Core.Localization;

namespace Galvilia.Core.Licensing;

public enum ActivationPhaseKind { Idle, Validating, Binding, Succeeded, Failed }

/// <summary>激活反馈状态：阶段种类与可选的本地化文本。</summary>
public sealed record ActivationPhase(ActivationPhaseKind Kind, LocText? Text = null)
{
    public static readonly ActivationPhase Idle = new(ActivationPhaseKind.Idle);
    /// <summary>
    /// Validating and Binding both count as loading, so one busy indicator covers either.
    /// </summary>
    public bool IsLoading => Kind is ActivationPhaseKind.Validating or ActivationPhaseKind.Binding;
    public bool IsError => Kind is ActivationPhaseKind.Failed;
    /// <summary>界面显示的消息：Idle/Validating/Binding 为固定提示，其余阶段取 <c>Text</c>。</summary>
    public string Message => Kind switch
    {
        ActivationPhaseKind.Idle => Loc.L("输入激活码以解锁 Galvilia Pro。"),
        ActivationPhaseKind.Validating => Loc.L("正在验证授权…"),
        ActivationPhaseKind.Binding => Loc.L("正在绑定设备…"),
        _ => Text?.ToString() ?? ""
    };
}
