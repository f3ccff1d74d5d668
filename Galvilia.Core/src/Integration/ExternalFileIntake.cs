using Galvilia.Core.Import;
using static Galvilia.Core.Localization.Loc;

namespace Galvilia.Core.Integration;

/// <summary>
/// Classifies paths handed to Galvilia from OUTSIDE its own document pickers — OS
/// drag-and-drop, OS "Open with", and the second instance forwarding its arguments to
/// the one that is already running.
///
/// <para>Only files Galvilia can actually process are accepted; everything else is
/// reported back with a reason the user can act on.</para>
///
/// <para>Kept pure — no UI and no filesystem writes — so it is unit-testable.</para>
/// </summary>
public static class ExternalFileIntake
{
    /// <summary>Why a dropped/forwarded path was refused. A closed set, so the wording
    /// Galvilia shows the user is decided in code, not chosen per call site.</summary>
    public enum RejectionKind { Missing, Directory, UnsupportedExtension, NotMediaContent }

    /// <summary>One refused path: where it was, and the reason in a form the user can
    /// act on ("fix the name", "convert it first") rather than an exception message.</summary>
    public sealed record Rejected(string Path, RejectionKind Kind, string Extension = "")
    {
        public string ReasonText => Kind switch
        {
            RejectionKind.Missing => L("文件不存在或无法访问"),
            RejectionKind.Directory => L("是文件夹，不是视频文件"),
            RejectionKind.NotMediaContent => L("内容不是视频"),
            _ => Extension.Length == 0
                ? L("没有扩展名，无法识别格式")
                : Lf("暂不支持 .{0} 格式", Extension),
        };
    }

    /// <summary>The outcome of classifying one gesture's worth of input.</summary>
    public sealed record Result(
        IReadOnlyList<string> Files,
        IReadOnlyList<string> Folders,
        IReadOnlyList<Rejected> Rejections)
    {
        /// <summary>True when AT LEAST ONE thing should open — which is what
        /// distinguishes "nothing usable" (whole gesture refused) from "some files were
        /// unusable" (accept the rest, say which ones were refused).</summary>
        public bool HasAccepted => Files.Count > 0 || Folders.Count > 0;
    }

    /// <param name="readableExtensions">The extension set each caller already trusts, so
    /// this stays in sync with what the file pickers offer.</param>
    /// <param name="looksLikeMedia">Injected so tests can supply a fixture. Consulted ONLY
    /// for the extensions in <see cref="MediaFolderScanner.ContentSniffedExtensions"/>.</param>
    public static Result Classify(
        IEnumerable<string> paths,
        IReadOnlySet<string> readableExtensions,
        bool allowDirectories,
        Func<string, bool>? looksLikeMedia = null)
    {
        // Without an injected check, real content sniffing runs for the extensions that need it.
        looksLikeMedia ??= MediaFolderScanner.LooksLikeMpegTs;
        var files = new List<string>();
        var folders = new List<string>();
        var rejections = new List<Rejected>();
        // Paths are compared after normalisation and ignoring case, so "a.ts" and "A.TS\" count as
        // one entry.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in paths)
        {
            // Blank entries are dropped silently and never reported as rejections.
            if (string.IsNullOrWhiteSpace(raw)) continue;
            string path;
            try { path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(raw)); }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                // An invalid path is reported as unreadable rather than passed on as raw,
                // unnormalised input.
                rejections.Add(new(raw, RejectionKind.Missing));
                continue;
            }
            // A repeat is skipped before anything is checked, so it yields neither a second file
            // nor a second rejection.
            if (!seen.Add(path)) continue; // The same path may arrive more than once.

            // The directory test comes before the file test, so a folder is never reported as
            // Missing.
            if (Directory.Exists(path))
            {
                // Folders are only meaningful where the caller said so.
                if (allowDirectories) folders.Add(path);
                else rejections.Add(new(path, RejectionKind.Directory));
                continue;
            }
            if (!File.Exists(path)) { rejections.Add(new(path, RejectionKind.Missing)); continue; }

            // The extension is lowercased without its dot, for example "Clip.MP4" becomes "mp4",
            // so readableExtensions has to hold lowercase entries without dots.
            var ext = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
            if (!readableExtensions.Contains(ext))
            {
                rejections.Add(new(path, RejectionKind.UnsupportedExtension, ext));
                continue;
            }
            // A renamed non-media file must not reach the real pipeline merely by carrying
            // an accepted extension. Only the content-sniffed extensions are checked.
            if (MediaFolderScanner.ContentSniffedExtensions.Contains(ext) && !looksLikeMedia(path))
            {
                rejections.Add(new(path, RejectionKind.NotMediaContent, ext));
                continue;
            }
            files.Add(path);
        }
        return new(files, folders, rejections);
    }

    /// <summary>The message Galvilia shows when a drop contained NOTHING it could open.
    /// Returns null when something was accepted or nothing was refused.</summary>
    public static string? RejectionMessage(Result result)
    {
        // If anything was accepted, no message is shown, even when other paths were refused.
        if (result.HasAccepted || result.Rejections.Count == 0) return null;

        if (result.Rejections.Count == 1)
        {
            var single = result.Rejections[0];
            return Lf("「{0}」{1}。", Path.GetFileName(single.Path), single.ReasonText);
        }

        // Bounded, so a long list of refused files cannot fill the screen.
        const int listMax = 5;
        var listed = result.Rejections.Take(listMax)
            .Select(r => Lf("· {0}：{1}", Path.GetFileName(r.Path), r.ReasonText));
        // For example, 8 rejections list 5 entries and then "另有 3 个文件".
        var more = result.Rejections.Count > listMax ? Lf("\n…… 另有 {0} 个文件", result.Rejections.Count - listMax) : "";
        // The count in the header is the full number of rejections, not just the listed ones.
        return Lf("选中的 {0} 个文件都无法处理：\n", result.Rejections.Count) + string.Join("\n", listed) + more;
    }

    /// <summary>Title for the message above, so every caller raises the same dialog the
    /// same way.</summary>
    public static string RejectionTitle => L("Galvilia 无法处理选中的文件");
}
