/*
 * Checks SrtParser end to end: parsing messy input into sorted cues, serializing back and
 * round-tripping, skipping bad blocks, rejecting unusable input, and formatting timestamps.
 */
using Galvilia.Core.Subtitles;

namespace Galvilia.Core.Tests.Subtitles;

public class SrtParserTests
{
    [Fact]
    public void Parses_and_serializes_round_trip_sorted_by_start()
    {
        // The input has a BOM, CRLF line ends, cues out of order and a setting after the time
        // range.
        var text = "\uFEFF2\r\n00:00:03,000 --> 00:00:04,500 line:90%\r\nsecond\r\n\r\n1\r\n00:00:01,000 --> 00:00:02,000\r\nfirst\r\ntwo lines\r\n";
        var cues = SrtParser.Parse(text);

        // Cues come back sorted by start, with the trailing setting dropped and multi-line text
        // joined with \n.
        Assert.Equal([new SrtCue(1, 2, "first\ntwo lines"), new SrtCue(3, 4.5, "second")], cues);
        // Output uses \n line ends. With the set {1}, the second cue is written as 200 while the
        // first stays 1.
        Assert.Equal("1\n00:00:01,000 --> 00:00:02,000\nfirst\ntwo lines\n\n200\n00:00:03,000 --> 00:00:04,500\nsecond\n",
            SrtParser.Serialize(cues, new HashSet<int> { 1 }));
        Assert.Equal(cues, SrtParser.Parse(SrtParser.Serialize(cues)));
    }

    [Fact]
    public void Blocks_without_a_time_line_are_skipped_and_nothing_usable_throws()
    {
        // The block without a time line and the text-less third block are dropped. A dot works as
        // the millisecond separator.
        var cues = SrtParser.Parse("1\nnot a time\ntext\n\n2\n00:00:05.000 --> 00:00:06.000\nok\n\n3\n00:00:07,000 --> 00:00:08,000\n");
        Assert.Equal([new SrtCue(5, 6, "ok")], cues);

        // An mm:ss time is rejected, and Detail quotes the offending text.
        var error = Assert.Throws<SrtParseException>(() => SrtParser.Parse("1\n00:01,000 --> 00:02,000\nmm:ss is rejected\n"));
        Assert.Contains("00:01,000", error.Detail);
        // Input with nothing usable throws instead of returning an empty list.
        Assert.Throws<SrtParseException>(() => SrtParser.Parse(" \r\n "));
    }

    [Fact]
    public void Timestamp_rounds_to_milliseconds_and_clamps_negatives()
    {
        // 1.9995 s rounds up to 2.000. Negatives become zero, and 360000 s = 100 h, shown with
        // three hour digits.
        Assert.Equal("00:00:02,000", SrtParser.Timestamp(1.9995));
        Assert.Equal("00:00:00,000", SrtParser.Timestamp(-3));
        Assert.Equal("100:00:00,000", SrtParser.Timestamp(360000));
    }
}
