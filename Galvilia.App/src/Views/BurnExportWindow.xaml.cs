/*
 * Collects an export's settings and hands the job to the subtitle view model, either as a
 * soft-track mux or as a burn-in. The constructor fills the pickers from the saved burn settings.
 * Changing the encoder refills the rate controls and enables the x264-only fields. On OK the
 * output path is checked first. A mux is queued at once. A burn saves the chosen settings and, for
 * x264, finds a usable external ffmpeg before queueing. The window closes with a true result only
 * when the view model queues the job.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Galvilia.App.Services;
using Galvilia.App.ViewModels;
using Galvilia.Core.Ffmpeg;
using Galvilia.Core.Localization;
using Galvilia.Core.Subtitles;

namespace Galvilia.App.Views;

/// <summary>
/// Exports the subtitle page's video with its subtitles: burned in (size, bitrates and the encoder
/// choice kept in <see cref="BurnSettingsStore"/>) or muxed as a soft track. Either way the job goes
/// to the conversion queue through the view model.
/// </summary>
public partial class BurnExportWindow : Window
{
    private readonly SubtitleViewModel vm;
    private readonly BurnSettingsStore store = new(AppPaths.BurnSettingsFile);
    /// <summary>
    /// Read once when the window opens; it supplies defaults and fallbacks, and OnOk builds the new
    /// settings from it with a with-expression.
    /// </summary>
    private readonly BurnSettingsStore.Data saved;

    public BurnExportWindow(SubtitleViewModel vm, Window? owner)
    {
        InitializeComponent();
        this.vm = vm;
        if (owner is not null) Owner = owner;
        else WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ThemeService.Attach(this);
        saved = store.Load();

        // A height of 0 stands for options without a maximum height, and OnOk turns it back into
        // null.
        Fill(HeightBox, SubtitleBurnResolution.Options.Select(o => (o.maxHeight ?? 0, o.name)), 0);
        Fill(VideoModeBox, BitrateModes.All.Select(m => (m, BitrateModes.DisplayName(m))), BitrateMode.Auto);
        Fill(AudioModeBox, BitrateModes.All.Select(m => (m, BitrateModes.DisplayName(m))), BitrateMode.Auto);
        Fill(EncoderBox, Enum.GetValues<BurnEncoderKind>().Select(k => (k, BurnEncoders.DisplayName(k))), saved.Kind);
        Fill(PresetBox, BurnEncoding.Presets.Select(p => (p, p)), saved.Preset);
        CrfBox.Text = saved.Crf.ToString(CultureInfo.InvariantCulture);
        ExternalFfmpegBox.Text = saved.ExternalFfmpeg ?? "";
        FastStartBox.IsChecked = true;
        EncoderText.Text = vm.EncodersReady
            ? Loc.Lf("可用的 H.264 编码器：{0}", vm.UsableH264Encoders.Count > 0 ? string.Join("、", vm.UsableH264Encoders) : Loc.L("无"))
            : Loc.L("还在检测编码器，稍后再试。");
        if (vm.VideoPath is { } video)
            OutputBox.Text = Path.Combine(Path.GetDirectoryName(video) ?? "", SubtitleExportNaming.DefaultFileName(video, vm.DisplayMode, "mp4"));
    }

    /// <summary>
    /// Each item becomes a KeyValuePair whose Key is the value and whose Value is the label: the
    /// list shows the label and SelectedValue yields the value.
    /// </summary>
    private static void Fill<T>(ComboBox box, IEnumerable<(T Value, string Name)> items, T selected)
    {
        box.DisplayMemberPath = "Value";
        box.SelectedValuePath = "Key";
        box.ItemsSource = items.Select(i => new KeyValuePair<T, string>(i.Value, i.Name)).ToList();
        box.SelectedValue = selected;
    }

    /// <summary>
    /// Returns the fallback when nothing is selected or the selected value is not of type T.
    /// </summary>
    private static T Picked<T>(ComboBox box, T fallback) => box.SelectedValue is T value ? value : fallback;

    private void OnEncoderChanged(object sender, SelectionChangedEventArgs e)
    {
        var kind = Picked(EncoderBox, saved.Kind);
        var controls = BurnEncoders.RateControls(kind);
        // Keeps the saved rate control when the new encoder offers it; otherwise it falls back to
        // Quality.
        Fill(RateControlBox, controls.Select(r => (r, BurnEncoders.RateControlName(r))),
            controls.Contains(saved.RateControl) ? saved.RateControl : BurnRateControl.Quality);
        // CRF, preset and the external ffmpeg only drive x264.
        var x264 = kind == BurnEncoderKind.X264;
        PresetBox.IsEnabled = CrfBox.IsEnabled = ExternalFfmpegBox.IsEnabled = x264;
    }

    private void OnKindChanged(object sender, RoutedEventArgs e)
    {
        // BurnPanel can still be null if the radio buttons raise this while the window's XAML is
        // still loading.
        if (BurnPanel is not null) BurnPanel.IsEnabled = BurnChoice.IsChecked == true;
    }

    private void OnBrowse(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = Loc.L("选择导出视频的保存位置"),
            FileName = Path.GetFileName(OutputBox.Text),
            Filter = "MP4|*.mp4|MKV|*.mkv|MOV|*.mov",
            AddExtension = true,
            OverwritePrompt = false,
        };
        // The dialog starts in the current output folder only when that folder exists.
        if (Path.GetDirectoryName(OutputBox.Text) is { Length: > 0 } dir && Directory.Exists(dir)) dialog.InitialDirectory = dir;
        if (dialog.ShowDialog(this) == true) OutputBox.Text = dialog.FileName;
    }

    private void OnBrowseFfmpeg(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = Loc.L("选择 ffmpeg.exe"), Filter = "ffmpeg.exe|ffmpeg.exe|*.exe|*.exe" };
        if (dialog.ShowDialog(this) == true) ExternalFfmpegBox.Text = dialog.FileName;
    }

    private async void OnOk(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = "";
        var output = OutputBox.Text.Trim();
        // The output must be a rooted path whose folder exists. For example, "out.mp4" alone is
        // rejected because it is not rooted.
        if (output.Length == 0 || !Path.IsPathRooted(output) || Path.GetDirectoryName(output) is not { Length: > 0 } dir || !Directory.Exists(dir))
        {
            ErrorText.Text = Loc.L("请选一个存在的文件夹作为保存位置。");
            return;
        }
        var fastStart = FastStartBox.IsChecked == true;
        if (MuxChoice.IsChecked == true)
        {
            // A mux neither reads nor saves the burn settings. The window stays open if the view
            // model returns null.
            if (vm.EnqueueMux(output, fastStart) is not null) DialogResult = true;
            return;
        }

        var kind = Picked(EncoderBox, saved.Kind);
        var data = saved with
        {
            Kind = kind,
            RateControl = Picked(RateControlBox, BurnRateControl.Quality),
            Crf = int.TryParse(CrfBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var crf)
                ? Math.Clamp(crf, BurnEncoding.MinCrf, BurnEncoding.MaxCrf) : saved.Crf,
            Preset = Picked(PresetBox, saved.Preset),
            ExternalFfmpeg = string.IsNullOrWhiteSpace(ExternalFfmpegBox.Text) ? null : ExternalFfmpegBox.Text.Trim(),
        };
        // The settings are saved before ffmpeg is searched for, so they are kept even if no usable
        // x264 is found.
        store.Save(data);

        // x264 runs in an ffmpeg of the user's own: the chosen one first, else one on PATH.
        string? external = null;
        if (kind == BurnEncoderKind.X264)
        {
            // OK is disabled during the search so that a second click cannot start another export
            // while the first one is waiting.
            OkButton.IsEnabled = false;
            var found = await ExternalFfmpeg.FindAsync(data.ExternalFfmpeg, FfmpegPaths.Locate(AppContext.BaseDirectory)?.FfmpegExe);
            OkButton.IsEnabled = true;
            if (found is not { Usable: true })
            {
                ErrorText.Text = Loc.L("找不到可用的 x264 编码器。可选功能需要你自行安装 FFmpeg（第三方，GPL），下载地址请自行到官网获取。");
                return;
            }
            external = found.Path;
        }

        // 0 means no height limit and is passed on as null.
        var maxHeight = Picked(HeightBox, 0);
        var queued = vm.EnqueueBurn(output, maxHeight > 0 ? maxHeight : null,
            Picked(VideoModeBox, BitrateMode.Auto), Kbps(VideoKbpsBox, BitrateModes.MinVideoKbps, BitrateModes.MaxVideoKbps),
            Picked(AudioModeBox, BitrateMode.Auto), Kbps(AudioKbpsBox, BitrateModes.MinAudioKbps, BitrateModes.MaxAudioKbps),
            fastStart,
            new BurnEncoding(data.Kind, data.RateControl, data.Crf, data.Preset) { ExternalFfmpeg = external });
        // If the view model returns null, the window stays open so the user can change the
        // settings.
        if (queued is not null) DialogResult = true;
    }

    /// <summary>
    /// Text that does not parse counts as the minimum, and the result is clamped to min..max. For
    /// example, "abc" gives min, and a value above max gives max.
    /// </summary>
    private static int Kbps(TextBox box, int min, int max) =>
        Math.Clamp(int.TryParse(box.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : min, min, max);
}
