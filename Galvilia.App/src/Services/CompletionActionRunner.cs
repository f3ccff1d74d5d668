using System.IO;
using System.Runtime.InteropServices;
using System.Diagnostics;
using Galvilia.Core.Convert;

namespace Galvilia.App.Services;

/// <summary>
/// The side effects of "when done": reveal the results in Explorer or open the folder.
/// Failures go to the log, never to the user (this is a convenience, not a result).
/// </summary>
public static class CompletionActionRunner
{
    public static void Perform(CompletionAction action, IReadOnlyList<string> targets)
    {
        // An empty list does nothing, which also keeps targets[0] from being read.
        if (targets.Count == 0) return;
        try
        {
            switch (action)
            {
                case CompletionAction.RevealInExplorer:
                    // Targets are grouped by folder, with a limit of 3 passed in; if selection
                    // fails, only the first file of the group is selected with explorer /select.
                    foreach (var (folder, files) in CompletionActions.RevealGroups(targets, 3))
                    {
                        if (!SelectInExplorer(folder, files)) Process.Start("explorer.exe", "/select,\"" + files[0] + "\"");
                    }
                    break;
                case CompletionAction.PlayFirst:
                    // Shell-execute the first target; a folder opens in an Explorer window.
                    Process.Start(new ProcessStartInfo(targets[0]) { UseShellExecute = true });
                    break;
            }
        }
        catch (Exception ex)
        {
            AppLog.Write("queue", $"completion action {action} failed: {ex.Message}");
        }
    }

    /// <summary>
    /// 在一个 Explorer 窗口里打开 <paramref name="folder"/> 并选中其中存在的那些文件；
    /// 一个都选不上或调用失败就返回 <see langword="false"/>，由调用方退回 <c>explorer /select</c>。
    /// </summary>
    private static bool SelectInExplorer(string folder, IReadOnlyList<string> files)
    {
        // Zero-initialised so the finally block frees only what was actually created.
        var folderPidl = System.IntPtr.Zero;
        var itemPidls = new List<System.IntPtr>();
        try
        {
            folderPidl = ILCreateFromPathW(folder);
            if (folderPidl == System.IntPtr.Zero) return false;
            foreach (var file in files)
            {
                if (!File.Exists(file)) continue;
                var pidl = ILCreateFromPathW(file);
                if (pidl != System.IntPtr.Zero) itemPidls.Add(pidl);
            }
            // Returning false here makes the caller fall back even when the folder itself exists.
            if (itemPidls.Count == 0) return false;
            var hr = SHOpenFolderAndSelectItems(folderPidl, (uint)itemPidls.Count, itemPidls.ToArray(), 0);
            if (hr != 0) AppLog.Write("queue", $"SHOpenFolderAndSelectItems 0x{hr:X8}");
            return hr == 0;
        }
        finally
        {
            // Every PIDL from ILCreateFromPathW must be freed, whether the call succeeded or
            // threw.
            foreach (var pidl in itemPidls) ILFree(pidl);
            if (folderPidl != System.IntPtr.Zero) ILFree(folderPidl);
        }
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern System.IntPtr ILCreateFromPathW(string pszPath);

    [DllImport("shell32.dll")]
    private static extern void ILFree(System.IntPtr pidl);

    [DllImport("shell32.dll")]
    private static extern int SHOpenFolderAndSelectItems(
        System.IntPtr pidlFolder, uint cidl, System.IntPtr[] apidl, uint dwFlags);
}
