/*
 * Checks SubtitleLanguageDetector.SkipNote, which returns a note when the cues are already in the
 * target language and variant, and returns null otherwise. Also checks ChineseScriptConversion:
 * per-character conversion between simplified and traditional, and DirectionFor choosing a
 * direction from the target name and the text.
 */
using Galvilia.Core.Translation;

namespace Galvilia.Core.Tests.Translation;

public class LanguageDetectionAndScriptTests
{
    /// <summary>
    /// Three English cue texts, one starting with a bracketed sound cue.
    /// </summary>
    private static readonly string[] English =
    [
        "I think we should leave before the storm reaches the valley.",
        "[thunder] Nobody wants to be stuck out here tonight.",
        "Grab the lantern and follow me down the northern path.",
    ];

    /// <summary>
    /// Four simplified-Chinese lines, enough text for detection.
    /// </summary>
    private static readonly string[] Simplified =
    [
        "我们今天晚上一定要在暴风雨来之前离开这个山谷，否则就来不及了。",
        "（雷声）谁也不想在这种天气里被困在外面过夜，大家动作快一点。",
        "把灯拿上，跟着我从北边那条小路下去，路上千万不要走散了。",
        "等到了山脚下的村子，我们再商量明天该怎么继续往前走吧。",
    ];

    [Fact]
    public void Lingua_skips_text_already_in_the_target_language_and_variant()
    {
        // An English target gives a note, so translation is skipped; a German target gives null.
        Assert.NotNull(SubtitleLanguageDetector.SkipNote(English, "English"));
        Assert.Null(SubtitleLanguageDetector.SkipNote(English, "Deutsch"));
        Assert.NotNull(SubtitleLanguageDetector.SkipNote(Simplified, "简体中文"));
        // Same language, other variant: the conversion changes it, so it is translated.
        Assert.Null(SubtitleLanguageDetector.SkipNote(Simplified, "繁體中文"));
    }

    [Fact]
    public void Too_little_text_or_an_unknown_target_gives_no_decision()
    {
        // A single short line is too little to decide, and an unknown target name also gives null.
        Assert.Null(SubtitleLanguageDetector.SkipNote(["Hello there, my friend."], "English"));
        Assert.Null(SubtitleLanguageDetector.SkipNote(English, "Klingon"));
    }

    [Fact]
    public void Conversion_maps_each_character_both_ways_and_keeps_the_rest()
    {
        // Chinese characters are mapped one by one; ASCII, full-width punctuation and emoji pass
        // through unchanged.
        Assert.Equal("這個軟件，OK 😀 頭發", ChineseScriptConversion.Convert("这个软件，OK 😀 头发", ChineseScriptConversion.Direction.SimplifiedToTraditional));
        Assert.Equal("这个软件", ChineseScriptConversion.Convert("這個軟件", ChineseScriptConversion.Direction.TraditionalToSimplified));
    }

    /// <summary>
    /// A direction needs both a Chinese target and Chinese text. Traditional text toward a
    /// simplified target converts to simplified, and a trailing "Hi" doesn't stop
    /// simplified-to-traditional. An English target, or Japanese text toward a Chinese target,
    /// gives null.
    /// </summary>
    [Theory]
    [InlineData("简体中文", "這是繁體字幕。", ChineseScriptConversion.Direction.TraditionalToSimplified)]
    [InlineData("繁體中文", "这是简体字幕。Hi", ChineseScriptConversion.Direction.SimplifiedToTraditional)]
    [InlineData("English", "这是简体字幕。", null)]
    [InlineData("繁體中文", "これは日本語の字幕です。", null)]
    public void A_direction_needs_a_Chinese_target_and_Chinese_text(string target, string text, ChineseScriptConversion.Direction? expected) =>
        Assert.Equal(expected, ChineseScriptConversion.DirectionFor([text], target));
}
