/*
 * Checks text rules behind subtitle editing: literal find and replace with case and whole-word
 * options, line wrapping by a width function, BOM-first text decoding, and parsing custom frame
 * rates.
 */
using System.Text;
using Galvilia.Core.Subtitles;

namespace Galvilia.Core.Tests.Subtitles;

public class SubtitleTextRulesTests
{
    [Fact]
    public void Find_replace_is_literal_and_honours_case_and_whole_words()
    {
        // With case sensitivity on, "CAT" matches neither "Cat" nor "cat".
        Assert.False(FindReplaceText.Contains("Cat cat", "CAT", caseSensitive: true, wholeWord: false));
        // Whole-word matching leaves the "cat" inside "concatenate" alone while replacing both
        // standalone words regardless of case.
        Assert.Equal("dog dog concatenate", FindReplaceText.Replace("Cat cat concatenate", "cat", "dog", false, true));
        // "$1" goes in literally, and "." and "*" in patterns match only themselves.
        Assert.Equal("$1 (a.b)", FindReplaceText.Replace("x (a.b)", "x", "$1", true, false));
        Assert.False(FindReplaceText.Contains("a.b", "a*", false, false));
        // Chinese runs have no spaces, so a Chinese word inside a sentence is never a whole word.
        Assert.True(FindReplaceText.Contains("今天天气好", "天气", false, false));
        Assert.False(FindReplaceText.Contains("今天天气好", "天气", false, true));
    }

    [Fact]
    public void A_word_wider_than_the_row_is_split_even_after_other_words()
    {
        // With width 5 measured by Length, "a" fills its own row, and the 12 b's are cut into 5, 5
        // and 2.
        Assert.Equal(["a", "bbbbb", "bbbbb", "bb"], SubtitleLineBreaker.Wrap("a bbbbbbbbbbbb", 5, s => s.Length));
    }

    [Fact]
    public void Text_files_are_decoded_by_bom_then_strict_utf8()
    {
        var dir = Directory.CreateTempSubdirectory("galvilia-text-").FullName;
        try
        {
            var utf16 = Path.Combine(dir, "a.srt");
            // Encoding.Unicode writes a BOM, so the file is detected as utf-16 by its BOM.
            File.WriteAllText(utf16, "字幕", Encoding.Unicode);
            Assert.Equal(("字幕", "utf-16"), SubtitleTextFile.ReadAllText(utf16));

            var plain = Path.Combine(dir, "b.srt");
            File.WriteAllBytes(plain, Encoding.UTF8.GetBytes("字幕"));
            // Without a BOM, bytes that decode as strict UTF-8 are reported as utf-8.
            Assert.Equal(("字幕", "utf-8"), SubtitleTextFile.ReadAllText(plain));

            // A missing file raises an IOException-derived exception instead of returning empty
            // text.
            Assert.ThrowsAny<IOException>(() => SubtitleTextFile.ReadAllText(Path.Combine(dir, "missing.srt")));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void Custom_frame_rates_parse_decimals_and_fractions_within_range()
    {
        // Surrounding spaces are trimmed and a comma works as the decimal separator.
        Assert.Equal(29.97, FrameRates.ParseCustom(" 29,97 "));
        Assert.Equal(30000.0 / 1001, FrameRates.ParseCustom("30000/1001"));
        // 0.5 is below the accepted range, a zero denominator gives null, and so does non-numeric
        // text.
        Assert.Null(FrameRates.ParseCustom("0.5"));
        Assert.Null(FrameRates.ParseCustom("1/0"));
        Assert.Null(FrameRates.ParseCustom("abc"));
    }
}
