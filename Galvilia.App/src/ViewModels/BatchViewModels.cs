/*
 * Small view-model types for the batch screens: immutable records carry display rows, chips and
 * settings, while two observable classes back checkable audio track rows and selectable audio
 * format cards. StyleSampleView.From turns a core preview sample into a view record and decodes
 * its PNG bytes through BatchSubtitleViewModel.Decode when they are present.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Galvilia.App.Localization;
using Galvilia.Core.Batch;
using Galvilia.Core.Convert;
using Galvilia.Core.Localization;
using Galvilia.Core.Media;

namespace Galvilia.App.ViewModels;

public sealed record PhaseChip(string Title, string Count, string Tone);
public sealed record ActiveLine(string Name, string Label, double Fraction, bool Indeterminate, string Percent);
public sealed record PlanLine(string Text, string Tone);
public sealed record SettingRow(string Label, string Value);

public sealed record StyleSampleView(string Title, bool IsSample, System.Windows.Media.Imaging.BitmapSource? Image, string? Failure, string Source, string Note)
{
    public static StyleSampleView From(StylePreviewSample s)
    {
        // The title joins the orientation's display name with the pixel size, so a 1920 by 1080
        // sample ends in "1920×1080".
        var title = $"{BatchChoices.DisplayName(s.Orientation)} {s.Width}×{s.Height}";
        // Image is null when the sample carries no PNG bytes, so the view must handle a missing
        // image.
        return new StyleSampleView(title, s.TextIsSample, s.Png is { } png ? BatchSubtitleViewModel.Decode(png) : null,
            s.FailureReason, s.SourceName, s.TextNote);
    }
}

/// <summary>One checkable audio track row in Audio mode.</summary>
public partial class AudioTrackChoice : LocalizedObservable
{
    public AudioTrackChoice(StreamInfo stream, int ordinal)
    {
        Stream = stream;
        // Tracks start included, so each track counts as selected until it is unchecked.
        _isIncluded = true;
        _ordinal = ordinal;
    }
    public StreamInfo Stream { get; }
    private int _ordinal;

    [ObservableProperty] private bool _isIncluded;

    public string Label
    {
        get
        {
            // Label is rebuilt on each read, joining the track number and codec with the optional
            // channel count, language and default flag by " · ".
            var parts = new List<string> { Loc.Lf("音轨 {0}", _ordinal), RemuxCompatibility.CodecDisplay(Stream.CodecName) };
            // A channel count of zero or less is left out of the label.
            if (Stream.Channels > 0) parts.Add(Loc.Lf("{0} 声道", Stream.Channels));
            // Empty tags and the "und" (undetermined) language tag are skipped.
            if (!string.IsNullOrEmpty(Stream.Language) && Stream.Language != "und") parts.Add(Stream.Language);
            if (Stream.IsDefault) parts.Add(Loc.L("默认"));
            return string.Join(" · ", parts);
        }
    }
}

/// <summary>One selectable audio format card.</summary>
public partial class AudioFormatChoice : LocalizedObservable
{
    public AudioFormatChoice(AudioExportFormat format)
    {
        Format = format;
        // Cards start with empty detail text, enabled and unselected.
        _detail = "";
        _isEnabled = true;
    }
    public AudioExportFormat Format { get; }
    public string Title => AudioExtract.DisplayName(Format);

    [ObservableProperty] private string _detail;
    [ObservableProperty] private bool _isEnabled;
    [ObservableProperty] private bool _isSelected;
}

/// <summary>One row in the batch info panel.</summary>
public sealed record InfoRow(string Label, string Value);
