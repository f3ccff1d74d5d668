using Galvilia.Core.Localization;

namespace Galvilia.Core.Licensing;

/// <summary>
/// UI-facing wording for gating, kept here so every host (and therefore
/// every issue report from users) refers to the same concepts by the same
/// name. Pure string logic — no presentation types — so it is trivially
/// unit-testable and shared across any HTML/WebView UI.
/// </summary>
public static class LicenseText
{
    public static string GateTitle => Loc.L("需要 Galvilia Pro");
    public static string GateMessage => Loc.L("试用已结束，免费版仅可使用播放器。请到设置（Ctrl+,）▸「会员与授权」输入激活码解锁转换功能。");
    public static string QueueRejected => Loc.L("试用已结束，新的任务没有加入队列。已经在队列里的会照常做完；到设置（Ctrl+,）▸「会员与授权」激活后可以继续添加。");
    public static string BatchBlocked => Loc.L("试用已结束，需要激活 Galvilia Pro 才能开始处理（设置 ▸ 会员与授权）");

    public static string WatchBlockedStatus => Loc.L("自动处理需要 Pro");
    public static string WatchUpgrade => Loc.L("升级到 Pro");
    public static string WatchUpgradeHelp => Loc.L("去「设置 ▸ 会员与授权」激活。已配好的工作区会保留，激活后立刻恢复");
    public static string WatchBlockedStripHint => Loc.L("自动处理是 Pro 功能。试用期内可以正常使用；已配好的工作区会保留，激活后立刻恢复。");
    public static string WatchBlockedSettingsHint => Loc.L("自动处理是 Pro 功能。试用期内可以正常使用；试用结束后需要激活才能继续自动转换——你已经配好的工作区会保留，激活后立刻恢复。");

    public static string DeactivateTitle => Loc.L("解绑此设备？");
    public static string DeactivateMessage => Loc.L("解绑后这台设备会立即降级为免费版，激活码可以在另一台设备上使用。");

    public static string StatusLine(bool isPro, string? statusText, int? daysRemaining, bool isTrialActive, int trialDaysRemaining)
    {
        if (isPro)
        {
            // Text from the server or the offline licence takes priority over the computed Pro
            // wording.
            if (!string.IsNullOrEmpty(statusText)) return statusText!;
            // The day count is shown only when no status text is present. Null means no count is
            // known.
            if (daysRemaining is { } days)
                return Loc.Lf("当前版本：Pro，剩余 {0} 天", days);
            return Loc.L("当前版本：Pro");
        }
        // Trial wording is used only for non-Pro users, so Pro always wins when both flags are
        // set.
        if (isTrialActive)
            return Loc.Lf("试用中，剩余 {0} 天", trialDaysRemaining);
        return Loc.L("免费版：仅可播放，输入激活码解锁完整转换功能");
    }

    /// <summary>Title-bar pill wording: "Pro", "Trial · x days", or the
    /// call-to-action "Activate Pro" once neither applies.</summary>
    public static string PillLabel(bool isPro, bool isTrialActive, int trialDaysRemaining)
    {
        // The free call-to-action appears only when neither Pro nor trial applies. The final
        // return cannot be reached by any combination of flags.
        if (!isPro && !isTrialActive) return Loc.L("激活 Pro");
        if (isPro) return "Pro";
        if (isTrialActive) return Loc.Lf("试用 · 剩余 {0} 天", trialDaysRemaining);
        return "Pro";
    }

    /// <summary>
    /// View-neutral colour key for the license strip: muted for a free user
    /// with the trial already over, accent for a live trial, green for Pro.
    /// </summary>
    public static string StatusToken(bool isPro, bool isTrialActive) =>
        !isPro && !isTrialActive ? "TextQuaternary" : (isTrialActive && !isPro ? "Accent" : "Success");
}
