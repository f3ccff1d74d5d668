using Galvilia.Core.Integration;
using Galvilia.Core.Localization;
using Microsoft.Win32;

namespace Galvilia.App.Services;

/// <summary>
/// Keeps the text of Galvilia's Explorer verbs in the interface language. The verbs are the keys
/// <c>shell\Galvilia.compress</c> and <c>shell\Galvilia.remux</c> under a file type in
/// <c>HKCU\Software\Classes\SystemFileAssociations</c> (their commands pass
/// <see cref="LaunchCommand.IntentCompressSwitch"/> / <see cref="LaunchCommand.IntentRemuxSwitch"/>);
/// only verbs that exist are relabelled, none are created.
/// </summary>
public static class ShellTextSync
{
    const string AssociationsKey = @"Software\Classes\SystemFileAssociations";

    static readonly object gate = new();

    /// <summary>Relabels the verbs on a pool thread; failures are logged, never thrown.</summary>
    public static void SyncInBackground()
    {
        // The texts are read here, on the caller's thread, in the language just applied.
        var texts = new Dictionary<string, string>
        {
            ["Galvilia.compress"] = Loc.L("用 Galvilia 压缩"),
            ["Galvilia.remux"] = Loc.L("用 Galvilia 无损换封装"),
        };
        _ = Task.Run(() =>
        {
            lock (gate)
            {
                try
                {
                    int changed = 0;
                    using var associations = Registry.CurrentUser.OpenSubKey(AssociationsKey);
                    if (associations is null) return;
                    foreach (var type in associations.GetSubKeyNames())
                        foreach (var (verb, text) in texts)
                        {
                            using var key = associations.OpenSubKey($@"{type}\shell\{verb}", writable: true);
                            if (key is null || key.GetValue("MUIVerb") as string == text) continue;
                            key.SetValue("MUIVerb", text);
                            changed++;
                        }
                    if (changed > 0) AppLog.Write("shell", $"relabelled {changed} Explorer verb(s) for {Loc.Code}");
                }
                catch (Exception ex)
                {
                    AppLog.Warn("shell", "Explorer verb text not updated: " + ex.Message);
                }
            }
        });
    }
}
