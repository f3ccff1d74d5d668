namespace Galvilia.Core.Batch;

/// A finished recipe the user can save and recall. Every file-affecting choice lives here — layout,
/// provider, the Chinese script mode, the subtitle form, the split moment, the track container, file
/// naming and where the file goes.
public sealed record BatchStyle
{
    /// <summary>
    /// Used when MinimumDurationSeconds is null; a recipe's own value is expected within
    /// MinimumDurationMin..MinimumDurationMax, 1 to 300 seconds.
    /// </summary>
    public const double DefaultMinimumDuration = 8d;
    public const double MinimumDurationMin = 1d;
    public const double MinimumDurationMax = 300d;

    public BatchStyle()
    {
        Landscape = new BatchLayout();
        // Portrait frames are narrow, so the portrait template starts with a smaller font and at
        // most 14 characters per cue, while landscape keeps BatchLayout's own defaults.
        Portrait = new BatchLayout
        {
            FontSize = 18,
            VerticalPosition = 0.06,
            MaxCharsPerCue = 14
        };
        TargetLanguageName = Translation.TranslationLanguageCatalog.Default.DisplayName;
        Mode = Subtitles.SubtitleExportMode.TranslatedOnly;
        // Starts empty rather than null so EffectiveAdditionalSrtModes can filter it without a
        // null check.
        AdditionalSrtModes = new HashSet<Subtitles.SubtitleExportMode>();
        Quality = BatchVideoQuality.Balanced;
    }

    public BatchLayout Landscape { get; init; }

    public BatchLayout Portrait { get; init; }

    public Translation.TranslationProviderId Provider { get; init; }

    /// Display name of the target language the translator must produce.
    public string TargetLanguageName { get; init; }

    public Translation.ChineseScriptConversion.Mode ScriptMode { get; init; }

    public Subtitles.SubtitleExportMode Mode { get; init; }

    public BatchSplitTiming SplitTiming { get; init; }

    public BatchOutputContainer Container { get; init; }

    public BatchNamingStyle Naming { get; init; }

    public BatchOutputLocation Location { get; init; }

    public IReadOnlySet<Subtitles.SubtitleExportMode> AdditionalSrtModes { get; init; }

    public string FontKey { get; init; }

    public Subtitles.SubtitleEmphasisStyle Emphasis { get; init; }

    public BatchVideoQuality Quality { get; init; }

    public BatchSourcePreference SourcePreference { get; init; }

    public BatchProcessingOrder ProcessingOrder { get; init; }

    /// Sentence-length limit, in seconds, for subtitles the batch rebuilds from a recognised result.
    /// null = the batch's default (DefaultMinimumDuration seconds).
    public double? MinimumDurationSeconds { get; init; }

    /// <summary>
    /// Any orientation other than Portrait gets the landscape layout, so callers with an unknown
    /// orientation should pass EffectiveOrientation.
    /// </summary>
    public BatchLayout LayoutFor(VideoOrientation o)
    {
        if (o != VideoOrientation.Portrait)
        {
            return Landscape;
        }

        return Portrait;
    }

    /// The subtitle mode the work actually rests on: under AfterTranslation a two-line mode cannot
    /// be produced, so it falls back to TranslatedOnly. The recipe's own Mode is untouched.
    public Subtitles.SubtitleExportMode EffectiveMode
    {
        get
        {
            // Only the pairing of AfterTranslation with a two-line mode is changed; every other
            // combination passes Mode through unchanged.
            if (SplitTiming != BatchSplitTiming.AfterTranslation || !BatchChoices.IsTwoLine(Mode))
            {
                return Mode;
            }

            return Subtitles.SubtitleExportMode.TranslatedOnly;
        }
    }

    /// True when the recipe asks for a two-line mode the current split timing cannot supply.
    public bool IsModeDowngraded
    {
        get
        {
            return EffectiveMode != Mode;
        }
    }

    public bool Translates
    {
        get
        {
            // Reads EffectiveMode, so a downgraded two-line recipe still translates through its
            // TranslatedOnly fallback.
            return EffectiveMode != Subtitles.SubtitleExportMode.OriginalOnly;
        }
    }

    /// Whether a mode can be produced under the current split timing: two-line modes are not
    /// available when splitting after translation.
    public bool CanUseMode(Subtitles.SubtitleExportMode m)
    {
        return SplitTiming != BatchSplitTiming.AfterTranslation || !BatchChoices.IsTwoLine(m);
    }

    /// Additional subtitle files actually written: only when splitting before translation and the
    /// primary mode translates, and only modes distinct from the primary.
    public IReadOnlySet<Subtitles.SubtitleExportMode> EffectiveAdditionalSrtModes
    {
        get
        {
            if (SplitTiming != BatchSplitTiming.BeforeTranslation || EffectiveMode == Subtitles.SubtitleExportMode.OriginalOnly)
            {
                // A fresh empty set each time, so callers never share or mutate the recipe's own
                // AdditionalSrtModes.
                return new HashSet<Subtitles.SubtitleExportMode>();
            }

            // Drops the primary mode so the same subtitle file is not written twice, e.g.
            // {TranslatedOnly, a two-line mode} with primary TranslatedOnly yields only the
            // two-line mode.
            return AdditionalSrtModes.Where(m => m != EffectiveMode).ToHashSet();
        }
    }

    public bool CanExportAdditional(Subtitles.SubtitleExportMode m)
    {
        // Uses the same three conditions as EffectiveAdditionalSrtModes, so a mode offered here is
        // one that set would keep.
        return SplitTiming == BatchSplitTiming.BeforeTranslation && m != EffectiveMode && EffectiveMode != Subtitles.SubtitleExportMode.OriginalOnly;
    }
}
