namespace Galvilia.Core.Subtitles;

/// <summary>一条字幕渲染出的 RGBA 位图。</summary>
public sealed record SubtitleRaster(
    int Width, int Height,
    byte[] Rgba,            // 每像素 4 字节的 RGBA8
    int Left, int Top,
    int Right, int Bottom)
{
    /// <summary>
    /// Right &lt; Left means no drawn pixels; Width and Height can still be nonzero.
    /// </summary>
    public bool IsEmpty => Right < Left;
}
