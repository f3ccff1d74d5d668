namespace Galvilia.Core.Subtitles;

/// <summary>How recognition segments become subtitle lines.</summary>
public enum RecognitionSegmentation
{
    /// <summary>One segment per line.</summary>
    Original,

    /// <summary>Segments merged by sentence.</summary>
    MergeSentences,
}

public static class RecognitionSegmentations
{
    public static RecognitionSegmentation Current { get; set; } = RecognitionSegmentation.MergeSentences;

    /// <summary>
    /// This order is the display order; the first entry is also the default.
    /// </summary>
    public static IReadOnlyList<RecognitionSegmentation> All { get; } =
        [RecognitionSegmentation.MergeSentences, RecognitionSegmentation.Original];

    /// <summary>The stored key of a mode: `"original"` or `"mergeSentences"`.</summary>
    public static string Key(RecognitionSegmentation m) => m is RecognitionSegmentation.Original ? "original" : "mergeSentences";
    /// <summary>
    /// Unknown keys give null rather than a default mode, so the caller decides the fallback.
    /// </summary>
    public static RecognitionSegmentation? Parse(string key) => All.Cast<RecognitionSegmentation?>().FirstOrDefault(m => Key(m!.Value) == key);

    public static string DisplayName(RecognitionSegmentation m) => m is RecognitionSegmentation.Original
        ? Localization.Loc.L("原样")
        : Localization.Loc.L("按句子合并");
}
