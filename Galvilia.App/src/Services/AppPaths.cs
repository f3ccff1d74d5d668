/*
 * Works out where the app keeps its own files. DataDir is computed once, when the type is first
 * used. Every other data path is rebuilt on each read by combining DataDir with a fixed name.
 * Nothing here creates a folder or a file.
 */
namespace Galvilia.App.Services;

/// <summary>
/// 应用自己写的文件的位置：数据根目录 <see cref="DataDir"/> 是 <c>%LocalAppData%\Galvilia</c>，其余路径都挂在它下面；
/// 只有 <see cref="FontsDir"/> 在安装目录里。
/// </summary>
public static class AppPaths
{
    /// <summary>Where the app writes its own files: <c>%LocalAppData%\Galvilia</c>.</summary>
    public static string DataDir { get; } = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Galvilia");

    /// <summary>
    /// Path.Combine only builds the string, so a caller that writes logs must create this folder
    /// itself.
    /// </summary>
    public static string LogDir => Path.Combine(DataDir, "logs");

    public static string EncoderCacheFile => Path.Combine(DataDir, "encoder-probe.json");

    public static string ConvertSettingsFile => Path.Combine(DataDir, "convert-settings.json");

    public static string BurnSettingsFile => Path.Combine(DataDir, "burn-settings.json");

    public static string SettingsFile => Path.Combine(DataDir, "settings.json");

    public static string SubtitleUiFile => Path.Combine(DataDir, "subtitle-ui.json");

    public static string TranslationKeysFile => Path.Combine(DataDir, "translation-keys.json");

    public static string BatchSessionFile => Path.Combine(DataDir, "batch-session.json");

    /// <summary>
    /// Unlike the other settings files, this file name carries a v1 suffix, and the suffix is part
    /// of the literal name.
    /// </summary>
    public static string WatchFolderFile => Path.Combine(DataDir, "watch-folder.v1.json");

    /// <summary>
    /// Like the logs folder, this folder is only a computed path and may not exist yet.
    /// </summary>
    public static string ThumbnailDir => Path.Combine(DataDir, "thumbs");

    /// <summary>烧字幕用的字体目录：安装目录下的 <c>fonts</c>。</summary>
    public static string FontsDir => Path.Combine(System.AppContext.BaseDirectory, "fonts");
}
