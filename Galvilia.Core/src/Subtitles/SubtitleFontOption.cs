/*
 * One font found by Discover, carrying its loaded FontFile and Korean coverage.
 */
namespace Galvilia.Core.Subtitles;

// 在本机找到、能用来显示字幕的一个字体。
public sealed record SubtitleFontOption(
    string Key, string AssFontName, bool IsBundled, bool CoversKorean, FontFile Font)
{
    /// <summary>
    /// Looked up by Key on every read; falls back to Key itself.
    /// </summary>
    public string DisplayName =>
        SubtitleFontCatalog.Candidates.FirstOrDefault(c => c.Key == Key)?.DisplayName ?? Key;

    public string Summary =>
        SubtitleFontCatalog.Candidates.FirstOrDefault(c => c.Key == Key)?.Summary ?? "";

    public override string ToString() => DisplayName;
}
