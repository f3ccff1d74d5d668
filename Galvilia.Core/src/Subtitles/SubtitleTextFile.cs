using System.Text;

namespace Galvilia.Core.Subtitles;

/// <summary>读字幕文本文件：按 BOM 认编码，没有 BOM 时先试 UTF-8，不合法再按 GB18030（简体中文旧文件的常见编码）。</summary>
public static class SubtitleTextFile
{
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    /// <summary>
    /// Returns the text without its BOM and the web name of the encoding it was read with. A read
    /// failure surfaces as the IOException (or UnauthorizedAccessException) of the file system.
    /// </summary>
    public static (string Text, string Encoding) ReadAllText(string path)
    {
        var bytes = File.ReadAllBytes(path);
        Encoding encoding;
        int preamble = 0;
        if (bytes is [0xEF, 0xBB, 0xBF, ..]) (encoding, preamble) = (Encoding.UTF8, 3);
        else if (bytes is [0xFF, 0xFE, ..]) (encoding, preamble) = (Encoding.Unicode, 2);
        else if (bytes is [0xFE, 0xFF, ..]) (encoding, preamble) = (Encoding.BigEndianUnicode, 2);
        else
        {
            try { return (StrictUtf8.GetString(bytes), Encoding.UTF8.WebName); }
            catch (DecoderFallbackException)
            {
                // Not valid UTF-8: the legacy Chinese code page decodes every byte sequence, so it is
                // the last resort rather than a guess among several.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                encoding = Encoding.GetEncoding("GB18030");
            }
        }
        return (encoding.GetString(bytes, preamble, bytes.Length - preamble), encoding.WebName);
    }
}
