/*
 * Shows the Windows toast that marks the end of a batch, and reports whether toasts are allowed.
 * Toasts are tied to the Aumid ID. Before showing, TryShow registers that ID under the current
 * user's registry with a display name and an optional icon. It then checks the notifier's system
 * setting and builds the ToastGeneric XML. QueryPermission and DeniedDetail read the same setting
 * without registering anything, so an app never registered reads as NotYetRegistered. All public
 * methods catch their exceptions and report failure through the log and a false, null or
 * Unavailable result rather than by throwing.
 */
using System.IO;
using System.Security;
using Microsoft.Win32;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;
using CoreLoc = Galvilia.Core.Localization.Loc;

namespace Galvilia.App.Services;

/// <summary>全批结束时的 Windows Toast。</summary>
public static class CompletionToast
{
    public const string Aumid = "Galvilia.Desktop";
    /// <summary>
    /// This key must end in the same ID as Aumid, because QueryPermission treats a missing key as
    /// meaning not yet registered.
    /// </summary>
    private const string RegistrationKey = "Software\\Classes\\AppUserModelId\\Galvilia.Desktop";

    /// <summary>
    /// QueryPermission and TryShow return early below Windows 10 build 17763. DeniedDetail has no
    /// such check.
    /// </summary>
    private static bool Supported => OperatingSystem.IsWindowsVersionAtLeast(10, 0, 17763);

    /// <summary>
    /// 当前的通知许可情况。
    /// <para>没有登记 AUMID 就返回 <see cref="ToastPermission.NotYetRegistered"/>（发通知时会自动补登记，见 <see cref="EnsureRegistered"/>）；
    /// 能读到系统设置才会给出「允许」或「被禁止」。</para>
    /// </summary>
    public static ToastPermission QueryPermission()
    {
        if (!Supported) return ToastPermission.Unavailable;
        try
        {
            // The registry is checked first, so an app that was never registered is reported
            // without creating a notifier.
            if (Registry.CurrentUser.OpenSubKey(RegistrationKey) is null) return ToastPermission.NotYetRegistered;
            return ToastNotificationManager.CreateToastNotifier(Aumid).Setting == NotificationSetting.Enabled ? ToastPermission.Allowed : ToastPermission.Denied;
        }
        catch (Exception ex) when (ex.HResult == unchecked((int)0x80070490)) // E_NOT_FOUND：没有注册 AUMID
        {
            return ToastPermission.NotYetRegistered;
        }
        catch (Exception ex)
        {
            AppLog.Write("notify", "query permission failed: " + ex.Message);
            return ToastPermission.Unavailable;
        }
    }

    /// <summary>通知被禁止时给用户看的一句原因（细化成用户能去的地方，不把 HResult 原样塞进界面）。</summary>
    public static string? DeniedDetail()
    {
        try
        {
            // Enabled, and any setting not listed here, map to null, which means there is no
            // denial reason to show.
            return ToastNotificationManager.CreateToastNotifier(Aumid).Setting switch
            {
                NotificationSetting.DisabledForApplication => CoreLoc.L("Windows 设置里关掉了 Galvilia 的通知"),
                NotificationSetting.DisabledForUser => CoreLoc.L("Windows 设置里关掉了所有应用的通知"),
                NotificationSetting.DisabledByGroupPolicy => CoreLoc.L("组策略禁止了通知"),
                NotificationSetting.DisabledByManifest => CoreLoc.L("系统不允许这个程序发通知"),
                _ => null,
            };
        }
        catch (Exception) { return null; }
    }

    /// <summary>返回发没发出去。发之前先补登记 AUMID，所以没登记过也有机会发出去。</summary>
    public static bool TryShow(string title, string body)
    {
        if (!Supported) { AppLog.Write("notify", "skipped: Windows older than 10.0.17763"); return false; }
        try
        {
            EnsureRegistered();
            var notifier = ToastNotificationManager.CreateToastNotifier(Aumid);
            try
            {
                // A disabled setting is logged with its enum name, and the method stops here
                // without building the toast.
                if (notifier.Setting != NotificationSetting.Enabled) { AppLog.Write("notify", $"skipped: system setting {notifier.Setting}"); return false; }
            }
            catch (Exception ex) when (ex.HResult == unchecked((int)0x80070490)) // E_NOT_FOUND：读不到设置就照样发
            {
            }

            var xml = new XmlDocument();
            // Title and body are XML-escaped, so characters such as < or & in a file name cannot
            // break the markup. An empty string is used if Escape gives back null.
            xml.LoadXml($"<toast><visual><binding template=\"ToastGeneric\"><text>{Escape(title)}</text><text>{Escape(body)}</text></binding></visual></toast>");
            var toast = new ToastNotification(xml) { Group = "batch", Tag = "finished" }; // batch 组下同 tag 互相替换
            // Show 本身返回 void：异步发布失败走这里。
            toast.Failed += (_, e) => AppLog.Write("notify", $"toast failed: 0x{e.ErrorCode.HResult:X8}");
            // Failed is subscribed before Show so that a later publish failure is still logged. A
            // true result means only that Show was called, not that the toast appeared.
            notifier.Show(toast);
            AppLog.Write("notify", $"shown: {title} / {body}");
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Write("notify", "show failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// 在当前用户的注册表里登记 AUMID 的显示名和图标（用户级登记，不需要 UAC）。
    /// </summary>
    private static void EnsureRegistered()
    {
        try
        {
            // CreateSubKey opens the key if it already exists, so calling this before every toast
            // just rewrites the same values.
            using var key = Registry.CurrentUser.CreateSubKey(RegistrationKey);
            key.SetValue("DisplayName", "Galvilia", RegistryValueKind.String);
            var icon = Path.Combine(AppContext.BaseDirectory, "Galvilia.png");
            // IconUri is written only when the icon file exists next to the executable. Otherwise
            // any earlier value is left as it was.
            if (File.Exists(icon)) key.SetValue("IconUri", icon, RegistryValueKind.String);
        }
        catch (Exception ex)
        {
            AppLog.Write("notify", "register AUMID failed: " + ex.Message);
        }
    }

    private static string Escape(string s) => SecurityElement.Escape(s) ?? "";
}

/// <summary>Whether Windows lets Galvilia show its completion toast.</summary>
public enum ToastPermission { Unavailable, NotYetRegistered, Allowed, Denied }
