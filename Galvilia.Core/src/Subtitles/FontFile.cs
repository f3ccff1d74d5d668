using System.Buffers.Binary;
using System.IO;
using System.Text;
using Galvilia.Core.Localization;

namespace Galvilia.Core.Subtitles;

/// <summary>
/// One font file, read by hand.
///
/// Two jobs.
///
/// **Wrapping** needs to know how wide a line will be, from the font's own advance widths.
///
/// **Diagnostics**: a missing glyph is drawn as the font's `.notdef` box without any message, so the codepoints a text needs and the font lacks are found here beforehand.
///
/// Only what OpenType and TrueType both store is read: the cmap, the advances, the vertical metrics, and the family names. Outlines are never touched.
/// </summary>
public sealed class FontFile
{
    private readonly Dictionary<int, int> cmap;
    private readonly ushort[] advances;

    /// <param name="path">The file that was read. Empty when the bytes didn't come from disk.</param>
    /// <param name="faceIndex">Which font inside the file; zero for a single font.</param>
    /// <param name="unitsPerEm">How many font units are one em.</param>
    /// <param name="winAscent">OS/2 usWinAscent — above the baseline; the hhea ascender when both OS/2 values are zero or there is no OS/2 table.</param>
    /// <param name="winDescent">OS/2 usWinDescent — below the baseline, positive.</param>
    /// <param name="family">The family name: “Raleway” for Raleway Bold.</param>
    /// <param name="full">The whole name, style included.</param>
    private FontFile(string path, int faceIndex, int unitsPerEm, int winAscent, int winDescent,
        string family, string full, Dictionary<int, int> cmap, ushort[] advances)
    {
        Path = path;
        FaceIndex = faceIndex;
        UnitsPerEm = unitsPerEm;
        WinAscent = winAscent;
        WinDescent = winDescent;
        FamilyName = family;
        FullName = full;
        this.cmap = cmap;
        this.advances = advances;
    }

    public string Path { get; }
    public int FaceIndex { get; }

    public int UnitsPerEm { get; }
    public int WinAscent { get; }
    public int WinDescent { get; }

    /// <summary>usWinAscent + usWinDescent: the height of an ASS line, in font units.</summary>
    public int AssHeightUnits => WinAscent + WinDescent;

    public string FamilyName { get; }
    public string FullName { get; }
    public int GlyphCount => advances.Length;

    /// <summary>The font size at which one em is <paramref name="emPx"/> tall.</summary>
    public double AssFontSizeForEm(double emPx) => emPx * AssHeightUnits / UnitsPerEm;

    // ── cmap ────────────────────────────────────────────────────────────

    public bool HasGlyph(int codepoint) => cmap.TryGetValue(codepoint, out var g) && g != 0;

    /// <summary>The codepoints the text needs that this font has no glyph for, in order of first appearance; whitespace and control characters never count. Empty when it's covered.</summary>
    public IReadOnlyList<string> MissingGlyphs(string text)
    {
        var missing = new List<string>();
        var seen = new HashSet<int>();
        foreach (var rune in text.EnumerateRunes())
        {
            if (Rune.IsWhiteSpace(rune) || Rune.IsControl(rune)) continue;
            if (HasGlyph(rune.Value)) continue;
            // Each missing codepoint is listed once, as a string, so surrogate-pair characters
            // stay whole.
            if (seen.Add(rune.Value)) missing.Add(rune.ToString());
        }
        return missing;
    }

    public bool Covers(string text) => MissingGlyphs(text).Count == 0;

    // ── advances ────────────────────────────────────────────────────────

    /// <summary>The font's advance width for a codepoint, in font units; one em for a codepoint it has no glyph for.</summary>
    public int AdvanceUnits(int codepoint) =>
        !cmap.TryGetValue(codepoint, out var g) || g == 0
            ? UnitsPerEm
            : advances[Math.Min(g, advances.Length - 1)];

    /// <summary>The advance in pixels at an ASS font size.</summary>
    public double AdvancePx(int codepoint, double assFontSize) =>
        AdvanceUnits(codepoint) * assFontSize / AssHeightUnits;

    /// <summary>Sum of advances; kerning and ligatures are left out.</summary>
    public double MeasurePx(string text, double assFontSize)
    {
        double sum = 0;
        foreach (var rune in text.EnumerateRunes()) sum += AdvancePx(rune.Value, assFontSize);
        return sum;
    }

    // ── loading ─────────────────────────────────────────────────────────

    /// <summary>Null when the file can't be read or parsed.</summary>
    public static FontFile? TryLoad(string path, int faceIndex = 0)
    {
        try { return Load(path, faceIndex); }
        catch (Exception) { return null; }
    }

    public static FontFile Load(string path, int faceIndex = 0) => Parse(File.ReadAllBytes(path), path, faceIndex);

    public static FontFile Parse(ReadOnlySpan<byte> data, string path = "", int faceIndex = 0)
    {
        int offset = 0;
        if (data.Length >= 12 && data[..4].SequenceEqual("ttcf"u8))
        {
            var count = (int)BinaryPrimitives.ReadUInt32BigEndian(data[8..]);
            if (faceIndex < 0 || faceIndex >= count)
                throw new InvalidDataException(Loc.Lf("字体集合里只有 {0} 个字体，没有第 {1} 个", count, faceIndex));
            // A collection's face offsets follow its 12-byte header, four bytes each; face 2 is
            // read at byte 20.
            offset = (int)BinaryPrimitives.ReadUInt32BigEndian(data[(12 + 4 * faceIndex)..]);
        }

        var tables = ReadTables(data, offset);

        var head = Table(data, tables, "head");
        // unitsPerEm sits at byte 18 of head; it is the divisor of every em-relative size, so zero
        // is refused here.
        var unitsPerEm = BinaryPrimitives.ReadUInt16BigEndian(head[18..]);
        if (unitsPerEm == 0) throw new InvalidDataException(Loc.L("unitsPerEm 为 0"));

        var hhea = Table(data, tables, "hhea");
        var ascent = (int)BinaryPrimitives.ReadInt16BigEndian(hhea[4..]);
        var descent = -(int)BinaryPrimitives.ReadInt16BigEndian(hhea[6..]);
        // numberOfHMetrics, the count of full advance records in hmtx.
        var hmetrics = BinaryPrimitives.ReadUInt16BigEndian(hhea[34..]);

        // usWinAscent / usWinDescent: ascent measured from the baseline, descent from the baseline *downward*, stored as a positive number. When both are zero the hhea pair is kept, since a height of zero divides everything downstream.
        var winAscent = ascent;
        var winDescent = descent;
        if (tables.TryGetValue("OS/2", out var os2) && os2.Length >= 78)
        {
            var win = data.Slice(os2.Offset, os2.Length);
            var a = (int)BinaryPrimitives.ReadUInt16BigEndian(win[74..]);
            var d = (int)BinaryPrimitives.ReadUInt16BigEndian(win[76..]);
            // One nonzero value is enough to use the OS/2 pair; only when both are zero is the
            // hhea pair kept.
            if (a + d > 0) { winAscent = a; winDescent = d; }
        }
        if (winAscent + winDescent <= 0)
            throw new InvalidDataException(Loc.L("字体没有可用的高度度量"));

        // hmtx is hmetrics × (advance:u16 + lsb:i16), then one i16 lsb per glyph for the rest. Only the advances matter here; glyphs past hmetrics use the last one's advance.
        var hmtx = Table(data, tables, "hmtx");
        // At least one slot, so the advances[Length - 1] fallback in AdvanceUnits always has an
        // entry even when numberOfHMetrics is zero.
        var advances = new ushort[Math.Max(1, (int)hmetrics)];
        // A short hmtx leaves the missing advances at zero instead of failing the load.
        for (var i = 0; i < hmetrics && 4 * i + 2 <= hmtx.Length; i++)
            advances[i] = BinaryPrimitives.ReadUInt16BigEndian(hmtx[(4 * i)..]);

        var cmap = ReadCmap(Table(data, tables, "cmap"));

        var family = "";
        var full = "";
        // The name table is optional; without it both names stay empty.
        if (tables.ContainsKey("name"))
            (family, full) = ReadNames(Table(data, tables, "name"));

        return new FontFile(path, faceIndex, unitsPerEm, winAscent, winDescent, family, full, cmap, advances);
    }

    private static Dictionary<string, (int Offset, int Length)> ReadTables(ReadOnlySpan<byte> data, int offset)
    {
        if (data.Length < offset + 12) throw new InvalidDataException(Loc.L("不是有效的字体文件"));
        // The table count is a u16 at offset 4 of the offset table; each 16-byte record after the
        // 12-byte header is tag, checksum, offset, length.
        var count = (int)BinaryPrimitives.ReadUInt16BigEndian(data[(offset + 4)..]);
        var tables = new Dictionary<string, (int, int)>(StringComparer.Ordinal);
        for (var i = 0; i < count; i++)
        {
            var rec = offset + 12 + 16 * i;
            if (rec + 16 > data.Length) break;
            var tag = Encoding.ASCII.GetString(data.Slice(rec, 4));
            var o = (int)BinaryPrimitives.ReadUInt32BigEndian(data[(rec + 8)..]);
            var l = (int)BinaryPrimitives.ReadUInt32BigEndian(data[(rec + 12)..]);
            // Records pointing past the end of the data are dropped, so a later Table lookup for
            // that tag fails as missing rather than slicing out of range.
            if (o >= 0 && l >= 0 && o + l <= data.Length) tables[tag] = (o, l);
        }
        return tables;
    }

    private static ReadOnlySpan<byte> Table(ReadOnlySpan<byte> data, Dictionary<string, (int Offset, int Length)> tables, string tag)
    {
        if (!tables.TryGetValue(tag, out var t)) throw new InvalidDataException(Loc.Lf("字体缺少 {0} 表", tag));
        return data.Slice(t.Offset, t.Length);
    }

    /// <summary>Only Unicode subtables count (platform 0, or platform 3 with encoding 1 or 10); format 12 wins over format 4, and the first of equal rank is kept.</summary>
    private static Dictionary<int, int> ReadCmap(ReadOnlySpan<byte> cmap)
    {
        var count = (int)BinaryPrimitives.ReadUInt16BigEndian(cmap[2..]);
        int best = -1, bestRank = -1;
        for (var i = 0; i < count; i++)
        {
            var rec = 4 + 8 * i;
            if (rec + 8 > cmap.Length) break;
            var platform = BinaryPrimitives.ReadUInt16BigEndian(cmap[rec..]);
            var enc = BinaryPrimitives.ReadUInt16BigEndian(cmap[(rec + 2)..]);
            var off = (int)BinaryPrimitives.ReadUInt32BigEndian(cmap[(rec + 4)..]);
            if (off < 0 || off + 4 > cmap.Length) continue;
            var format = BinaryPrimitives.ReadUInt16BigEndian(cmap[off..]);
            var unicode = platform == 0 || (platform == 3 && enc is 1 or 10);
            if (!unicode) continue;
            // Formats other than 12 and 4 rank below every kept one, so they win only when nothing
            // else is Unicode; ReadCmap then reads them as format 4.
            var rank = format == 12 ? 2 : format == 4 ? 1 : -1;
            // Strictly greater keeps the first subtable of equal rank.
            if (rank > bestRank) { best = off; bestRank = rank; }
        }
        if (best < 0) throw new InvalidDataException(Loc.L("字体没有 Unicode 的 cmap 子表"));

        var map = new Dictionary<int, int>();
        var t = cmap[best..];
        if (BinaryPrimitives.ReadUInt16BigEndian(t) == 12) ReadFormat12(t, map);
        else ReadFormat4(t, map);
        return map;
    }

    private static void ReadFormat4(ReadOnlySpan<byte> t, Dictionary<int, int> map)
    {
        // format, length, language, segCountX2, searchRange, entrySelector, rangeShift, then the parallel arrays: endCode, a pad, startCode, idDelta, idRangeOffset.
        if (t.Length < 14) throw new InvalidDataException(Loc.L("不是有效的字体文件"));
        var segX2 = (int)BinaryPrimitives.ReadUInt16BigEndian(t[6..]);
        var seg = segX2 / 2;
        var end = 14;
        // The 2 skips the reserved pad after endCode; with segCountX2 = 8, startCode begins at
        // byte 24, idDelta at 32 and idRangeOffset at 40.
        var start = end + segX2 + 2;
        var delta = start + segX2;
        var rangeOff = delta + segX2;
        if (rangeOff + 2 * seg > t.Length) throw new InvalidDataException(Loc.L("不是有效的字体文件"));
        // Segments are sorted by endCode; a codepoint already covered by an earlier segment is not walked again.
        var next = 0;
        for (var i = 0; i < seg; i++)
        {
            var hi = (int)BinaryPrimitives.ReadUInt16BigEndian(t[(end + 2 * i)..]);
            var lo = (int)BinaryPrimitives.ReadUInt16BigEndian(t[(start + 2 * i)..]);
            var d = (int)BinaryPrimitives.ReadInt16BigEndian(t[(delta + 2 * i)..]);
            var r = (int)BinaryPrimitives.ReadUInt16BigEndian(t[(rangeOff + 2 * i)..]);
            if (lo > hi) continue;
            // Overlap is skipped from the start only: a segment lying wholly inside earlier ones
            // yields an empty loop.
            var from = Math.Max(lo, next);
            if (hi + 1 > next) next = hi + 1;
            // U+FFFF is the terminating segment's end and is never mapped.
            for (var c = from; c <= hi && c != 0xFFFF; c++)
            {
                ushort g;
                // idDelta is added modulo 65536: c = 0x41 with d = -29 gives glyph 36.
                if (r == 0) g = (ushort)((c + d) & 0xFFFF);
                else
                {
                    // idRangeOffset counts bytes from its own slot in the array, so the glyph
                    // index lies r bytes past that slot, plus two per codepoint into the segment.
                    var at = rangeOff + 2 * i + r + 2 * (c - lo);
                    if (at + 2 > t.Length) continue;
                    g = BinaryPrimitives.ReadUInt16BigEndian(t[at..]);
                    if (g != 0) g = (ushort)((g + d) & 0xFFFF);
                }
                // Glyph 0 is .notdef, so it is left out and the codepoint reads as missing.
                if (g != 0) map[c] = g;
            }
        }
    }

    private static void ReadFormat12(ReadOnlySpan<byte> t, Dictionary<int, int> map)
    {
        var groups = (int)BinaryPrimitives.ReadUInt32BigEndian(t[12..]);
        // Groups are sorted by start code; a codepoint already covered by an earlier group is not walked again, and nothing past U+10FFFF is mapped.
        var next = 0;
        for (var i = 0; i < groups; i++)
        {
            var rec = 16 + 12 * i;
            if (rec + 12 > t.Length) break;
            var start = (int)BinaryPrimitives.ReadUInt32BigEndian(t[rec..]);
            var end = (int)BinaryPrimitives.ReadUInt32BigEndian(t[(rec + 4)..]);
            var glyph = (int)BinaryPrimitives.ReadUInt32BigEndian(t[(rec + 8)..]);
            // A negative start comes from a u32 above int.MaxValue cast to int; the width limit
            // keeps one group from walking more than the whole Unicode range.
            if (start < 0 || end < start || end - start > 0x110000) continue;
            if (start > 0x10FFFF) continue;
            end = Math.Min(end, 0x10FFFF);
            var from = Math.Max(start, next);
            if (end + 1 > next) next = end + 1;
            // Glyph ids run up consecutively within a group: start U+4E00 with glyph 100 puts
            // U+4E05 on glyph 105.
            for (var c = from; c <= end; c++) map[c] = glyph + (c - start);
        }
    }

    /// <summary>Family (nameID 1) and full name (nameID 4) from the Windows records (platform 3); US English is preferred, otherwise the first non-empty one of any other language.</summary>
    private static (string Family, string Full) ReadNames(ReadOnlySpan<byte> name)
    {
        var count = (int)BinaryPrimitives.ReadUInt16BigEndian(name[2..]);
        var stringOffset = (int)BinaryPrimitives.ReadUInt16BigEndian(name[4..]);
        string family = "", full = "", anyFamily = "", anyFull = "";
        for (var i = 0; i < count; i++)
        {
            var rec = 6 + 12 * i;
            if (rec + 12 > name.Length) break;
            var platform = BinaryPrimitives.ReadUInt16BigEndian(name[rec..]);
            var language = BinaryPrimitives.ReadUInt16BigEndian(name[(rec + 4)..]);
            var id = BinaryPrimitives.ReadUInt16BigEndian(name[(rec + 6)..]);
            var len = BinaryPrimitives.ReadUInt16BigEndian(name[(rec + 8)..]);
            var off = BinaryPrimitives.ReadUInt16BigEndian(name[(rec + 10)..]);
            if (id != 1 && id != 4) continue;
            if (platform != 3) continue;
            var at = stringOffset + off;
            // String offsets are relative to the storage area named by stringOffset, not to the
            // start of the table.
            if (at + len > name.Length) continue;
            var s = Encoding.BigEndianUnicode.GetString(name.Slice(at, len));
            // 0x0409 is US English; its records overwrite, so the last such record wins.
            if (language == 0x0409) { if (id == 1) family = s; else full = s; }
            else { if (id == 1 && anyFamily.Length == 0) anyFamily = s; if (id == 4 && anyFull.Length == 0) anyFull = s; }
        }
        return (family.Length > 0 ? family : anyFamily, full.Length > 0 ? full : anyFull);
    }
}
