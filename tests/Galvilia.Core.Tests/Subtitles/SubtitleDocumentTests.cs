/*
 * Walks a SubtitleDocument through a full session: decode a GB18030 file, import, split, undo,
 * redo, merge, find and replace, set a translation, fix timing, then export every mode and check
 * the written files. A second test checks that the quality check flags issues per cue and that the
 * issue filter counts them.
 */
using System.Text;
using Galvilia.Core.Subtitles;

namespace Galvilia.Core.Tests.Subtitles;

public class SubtitleDocumentTests
{
    /// <summary>
    /// Cue 2 starts at 3.5 s, before cue 1 ends at 4 s, so the later timing steps have one overlap
    /// to remove.
    /// </summary>
    private const string Srt = "1\r\n00:00:01,000 --> 00:00:04,000\r\nHello world\r\nhow are you\r\n\r\n" +
                               "2\r\n00:00:03,500 --> 00:00:05,000\r\n世界你好\r\n\r\n" +
                               "3\r\n00:00:06,000 --> 00:00:07,000\r\nHello again\r\n";

    [Fact]
    public void Imports_edits_and_exports_every_mode_without_overwriting()
    {
        using var media = new TestMedia();
        // GB18030 is not built into .NET's default encodings; registering the code-page provider
        // makes GetEncoding find it.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var source = media.PathOf("legacy.srt");
        File.WriteAllBytes(source, Encoding.GetEncoding("GB18030").GetBytes(Srt));

        // As SubtitleViewModel.ImportSrtFile: decode, then import.
        var (text, detected) = SubtitleTextFile.ReadAllText(source);
        Assert.Equal("gb18030", detected);
        var doc = new SubtitleDocument();
        doc.ImportSrt(text, "legacy.srt");
        Assert.Equal(3, doc.Cues.Count);

        // Manual split by lines (weights by word count: 2 and 3 over 3 s), undo, redo, merge back.
        var first = doc.Cues[0];
        // Over 3 s split 2:3 by word count, the first part gets 3 × 2/5 = 1.2 s, ending at 1 + 1.2
        // = 2.2.
        Assert.True(doc.SplitCue(first.Id, ManualSplit.Lines(first.Text), null));
        Assert.Equal(["Hello world", "how are you"], doc.Cues.Take(2).Select(c => c.Text));
        Assert.Equal(2.2, doc.Cues[0].End, 6);
        doc.Undo();
        // Undo restores a cue equal to the original, not just the same text.
        Assert.Equal(first, doc.Cues[0]);
        doc.Redo();
        Assert.True(doc.MergeWithNext(doc.Cues[0].Id));
        // Merging joins the texts with a space and spans the first start to the second end.
        Assert.Equal(("Hello world how are you", 1.0, 4.0), (doc.Cues[0].Text, doc.Cues[0].Start, doc.Cues[0].End));

        // Find and replace: whole word, case-insensitive, one undo step.
        Assert.Equal(2, doc.FindMatches("hello", FindReplaceScope.AllLines, false, true).Count);
        // Both cues containing "Hello" change in one call.
        Assert.Equal(2, doc.ReplaceAll("hello", "Hi", FindReplaceScope.AllLines, false, true));
        Assert.Equal(["Hi world how are you", "世界你好", "Hi again"], doc.Cues.Select(c => c.Text));
        // The translation is set on the Chinese cue, which the export checks later read back.
        Assert.True(doc.UpdateTranslatedText(doc.Cues[1].Id, "Hello, world"));

        // Timing: overlap removed, everything shifted by 1 s, then rescaled 25 → 23.976 fps.
        Assert.Equal(new TimelineFixResult(1, 0), doc.RemoveOverlaps());
        Assert.Equal(3, doc.ShiftTimes(TimeShiftTarget.All, 1));
        var factor = FrameRates.Factor(FrameRates.Fps(FrameRatePreset.Fps25), FrameRates.Fps(FrameRatePreset.Fps23976));
        Assert.Equal(3, doc.ScaleTimes(factor));
        // Starts 1, 3.5 and 6 shifted by 1 s give 2, 4.5 and 7, then all are scaled by the same
        // factor.
        Assert.Equal([2 * factor, 4.5 * factor, 7 * factor], doc.Cues.Select(c => c.Start));
        Assert.Equal(4.5 * factor, doc.Cues[0].End, 9);

        var video = media.PathOf("clip.mp4");
        // Writes one file per export mode, named from a clip path that doesn't have to exist.
        var written = SubtitleExportModes.All.ToDictionary(m => m, m => SubtitleFileWriter.Write(
            Path.Combine(media.Dir, SubtitleExportNaming.DefaultFileName(video, m, "srt")), doc.ExportSrt(m)));
        var read = written.ToDictionary(w => w.Key, w => SubtitleTextFile.ReadAllText(w.Value));
        Assert.All(read.Values, r => Assert.Equal("utf-8", r.Encoding));
        // The checks read the second cue from three modes and the third from Bilingual: the
        // original, the translation, the translation over the original, and "Hi again", which has
        // no translation.
        Assert.Equal(["世界你好", "Hello, world", "Hello, world\n世界你好", "Hi again"], new[]
        {
            SrtParser.Parse(read[SubtitleExportMode.OriginalOnly].Text)[1].Text,
            SrtParser.Parse(read[SubtitleExportMode.TranslatedOnly].Text)[1].Text,
            SrtParser.Parse(read[SubtitleExportMode.BilingualTranslatedFirst].Text)[1].Text,
            SrtParser.Parse(read[SubtitleExportMode.Bilingual].Text)[2].Text,
        });

        var again = SubtitleFileWriter.Write(written[SubtitleExportMode.OriginalOnly], "other");
        // Writing to a taken name adds "-2" to the stem, so the earlier file's text is unchanged.
        Assert.Equal(Path.GetFileNameWithoutExtension(written[SubtitleExportMode.OriginalOnly]) + "-2.srt", Path.GetFileName(again));
        Assert.Equal(read[SubtitleExportMode.OriginalOnly].Text, SubtitleTextFile.ReadAllText(written[SubtitleExportMode.OriginalOnly]).Text);
        // No temp file is left behind after the writes.
        Assert.Empty(Directory.GetFiles(media.Dir, "*" + SubtitleFileWriter.TempSuffix));
    }

    [Fact]
    public void Quality_check_flags_overlap_short_fast_and_long_cues()
    {
        var doc = new SubtitleDocument();
        // Cues 1 and 2 overlap each other. Cue 3 lasts 0.5 s, cue 4 has 45 characters in 2 s, and
        // cue 5 has 91 characters over 10 s.
        doc.ImportSrt("1\n00:00:00,000 --> 00:00:02,500\nfine\n\n" +
                      "2\n00:00:02,000 --> 00:00:04,000\noverlaps the next one\n\n" +
                      "3\n00:00:03,500 --> 00:00:04,000\nshort\n\n" +
                      "4\n00:00:05,000 --> 00:00:07,000\n" + new string('快', 45) + "\n\n" +
                      "5\n00:00:08,000 --> 00:00:18,000\n" + new string('长', 91) + "\n", "qc.srt");

        var issues = doc.Issues;
        // Issues holds one entry per cue id. Cue 3 also starts before cue 2 ends, yet its entry is
        // TooShort.
        Assert.Equal([CueIssue.Overlap, CueIssue.Overlap, CueIssue.TooShort, CueIssue.TooFast, CueIssue.TooLong],
            doc.Cues.Select(c => issues.GetValueOrDefault(c.Id)));
        Assert.Equal(2, SubtitleQualityCheck.Counts(issues)[CueIssue.Overlap]);

        doc.Filter = CueFilter.WithIssues;
        Assert.Equal((5, 5), doc.FilterCounts);
        // Ending cue 0 at 2.0, where cue 1 starts, clears cue 0's overlap, so one fewer cue is
        // shown.
        Assert.True(doc.UpdateEnd(doc.Cues[0].Id, 2.0));
        Assert.Equal(4, doc.FilterCounts.Shown);
    }
}
