/*
 * Unit tests for ElevenLabsResponse, which normalizes language codes, parses a reply and groups
 * its words into timed segments. They also check ElevenLabsKeyStore where DPAPI is missing.
 */
using Galvilia.Core.CloudTranscription;
using Word = Galvilia.Core.CloudTranscription.ElevenLabsResponse.Word;

namespace Galvilia.Core.Tests.CloudTranscription;

public class ElevenLabsResponseTests
{
    /// <summary>
    /// A known three-letter code maps to two letters, an unknown code stays as it is, and null
    /// becomes empty.
    /// </summary>
    [Theory]
    [InlineData("ENG", "en")]
    [InlineData("xyz", "xyz")]
    [InlineData(null, "")]
    public void Three_letter_codes_become_the_two_letter_ones(string? code, string expected) =>
        Assert.Equal(expected, ElevenLabsResponse.NormalizeLanguage(code));

    [Fact]
    public void Words_group_into_segments_at_sentence_ends_pauses_and_length()
    {
        Word[] words =
        [
            new("Hello", 0.0, 0.4, "word"), new(" ", 0.4, 0.5, "spacing"), new("there.", 0.5, 0.9, "word"),
            new("(laughs)", 1.0, 1.5, "audio_event"),
            new("After", 1.6, 1.9, "word"), new(" ", 1.9, 2.0, "spacing"), new("pause", 2.0, 2.3, "word"),
            new("你", 4.0, 4.2, "word"), new("好", 4.2, 4.4, "word"),
            .. Enumerable.Range(0, 12).Select(i => new Word("字", 6.0 + i, 6.5 + i, "word")),
        ];
        // 100 is added to every time, and each segment gets the language "zh".
        var segments = ElevenLabsResponse.ToSegments(words, 100, "zh").ToList();

        // Breaks fall after the sentence end "there.", at the gaps 2.3→4.0 s and 4.4→6.0 s, and
        // after 10 characters of the twelve 字. The audio event and spacing entries add no text.
        Assert.Equal(["Hello there.", "After pause", "你好", new string('字', 10), "字字"], segments.Select(s => s.Text));
        Assert.Equal((100.0, 100.9), (segments[0].Start, segments[0].End));
        // A segment's word list keeps only the "word" entries, shifted by the same 100 s.
        Assert.Equal([(100.0, 100.4, "Hello"), (100.5, 100.9, "there.")],
            segments[0].Words!.Select(w => (w.Start, w.End, w.Text)));
        Assert.All(segments, s => Assert.Equal("zh", s.Language));
    }

    [Fact]
    public void A_reply_without_a_word_list_does_not_parse()
    {
        // Both a JSON reply without a words list and text that is not JSON give null.
        Assert.Null(ElevenLabsResponse.Parse("""{"detail":"Not Found"}"""));
        Assert.Null(ElevenLabsResponse.Parse("<html>"));
        var parsed = ElevenLabsResponse.Parse("""{"language_code":"zho","words":[{"text":"你","start":0.1,"end":0.3,"type":"word"}]}""");
        // Parse keeps the raw "zho"; turning it into a two-letter code is NormalizeLanguage's job.
        Assert.Equal("zho", parsed!.Language);
        Assert.Equal(new Word("你", 0.1, 0.3, "word"), Assert.Single(parsed.Words));
    }

    [Fact]
    public void The_key_store_keeps_nothing_where_DPAPI_is_missing()
    {
        // The test only has something to check where DPAPI is absent, so it returns at once on
        // Windows.
        if (OperatingSystem.IsWindows()) return;
        var file = Path.Combine(Directory.CreateTempSubdirectory("galvilia-keys-").FullName, "transcription-keys.json");
        var store = new ElevenLabsKeyStore(file);
        // Saving a real key fails, and LastError starts with "save: ". Load then gives empty and
        // no file is created.
        Assert.False(store.Save("sk_secret"));
        Assert.StartsWith("save: ", store.LastError);
        Assert.Equal("", store.Load());
        Assert.False(File.Exists(file));
        // Removing the key writes no secret, so it works everywhere.
        Assert.True(store.Save("  "));
        Assert.Equal("", store.Load());
        Assert.Null(store.LastError);
    }
}
