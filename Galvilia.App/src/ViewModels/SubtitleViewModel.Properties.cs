/*
 * Change hooks for the view model's generated observable properties. Each runs after its property
 * takes a new value and raises change notifications for the display properties derived from it.
 * Hooks for values that affect commands refresh command availability, and the video, display mode,
 * font size, position, font and emphasis hooks also raise AppearanceChanged. The font and language
 * hooks repair an invalid value by assigning a replacement, which runs the same hook again with
 * that value.
 */
namespace Galvilia.App.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;
using Galvilia.Core.Media;
using Galvilia.Core.Subtitles;
using Galvilia.Core.Translation;

public partial class SubtitleViewModel
{
    partial void OnVideoPathChanged(string value)
    {
        // HasVideo and the file-name lines are derived from the path, so they are refreshed
        // together with command availability.
        OnPropertyChanged(nameof(HasVideo));
        OnPropertyChanged(nameof(VideoFileName));
        OnPropertyChanged(nameof(VideoShortLine));
        OnPropertyChanged(nameof(VideoDetailLine));
        RefreshCommands();
    }

    partial void OnVideoChanged(MediaInfo value)
    {
        OnPropertyChanged(nameof(VideoShortLine));
        OnPropertyChanged(nameof(VideoDetailLine));
        RefreshCommands();
        AppearanceChanged?.Invoke();
    }

    partial void OnIsProbingVideoChanged(bool value)
    {
        OnPropertyChanged(nameof(VideoShortLine));
        // Probing only affects whether subtitles can be generated, so only that command is
        // re-evaluated.
        GenerateSubtitlesCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Filter changes are pushed straight into doc.Filter.
    /// </summary>
    partial void OnFilterChanged(CueFilter value) => doc.Filter = value;
    partial void OnIsFocusModeChanged(bool value) => OnPropertyChanged(nameof(FocusText));
    partial void OnIsOverlayVisibleChanged(bool value) => OnPropertyChanged(nameof(OverlayToolTip));
    partial void OnIsDetachedChanged(bool value)
    {
        OnPropertyChanged(nameof(DetachToolTip));
        OnPropertyChanged(nameof(DetachText));
    }

    partial void OnIsActiveTabChanged(bool value) => RefreshCommands();

    // Command bar reconfiguration. Derived entirely here — the view renders it.
    partial void OnCommandCategoryChanged(SubtitleCommandCategory value) => NotifyCommandBar();
    partial void OnCommandStripCollapsedChanged(bool value) => NotifyCommandBar();

    partial void OnDisplayModeChanged(SubtitleExportMode value)
    {
        OnPropertyChanged(nameof(StyleSummary));
        AppearanceChanged?.Invoke();
    }

    partial void OnFontSizeChanged(double value)
    {
        OnPropertyChanged(nameof(FontSizeText));
        OnPropertyChanged(nameof(StyleSummary));
        AppearanceChanged?.Invoke();
    }

    partial void OnVerticalPositionChanged(double value)
    {
        OnPropertyChanged(nameof(PositionText));
        OnPropertyChanged(nameof(StyleSummary));
        AppearanceChanged?.Invoke();
    }

    partial void OnFontChanged(SubtitleFontOption value)
    {
        // A null font is replaced by the catalog's fallback. Assigning Font reruns this hook with
        // the fallback, and that run raises the notifications, so this pass returns early. With no
        // fallback, the null font goes on through the notifications.
        if (value is null)
        {
            var fallback = SubtitleFontCatalog.Resolve(FontOptions, null);
            if (fallback is not null)
            {
                Font = fallback;
                return;
            }
        }

        OnPropertyChanged(nameof(FontSummary));
        OnPropertyChanged(nameof(StyleSummary));
        NotifyKoreanWarning();
        AppearanceChanged?.Invoke();
    }

    partial void OnEmphasisChanged(SubtitleEmphasisStyle value)
    {
        OnPropertyChanged(nameof(EmphasisSummary));
        OnPropertyChanged(nameof(StyleSummary));
        AppearanceChanged?.Invoke();
    }

    partial void OnTranslationProviderChanged(TranslationProviderId value)
    {
        // The language is reset only when a non-LLM provider is chosen while a custom language is
        // active. This happens before the options are rebuilt.
        if (!TranslationProviders.IsLlm(value) && IsCustomLanguage)
        {
            // Ai-only choice; fall back to the default language.
            SelectedLanguageValue = TranslationLanguageCatalog.Default.DisplayName;
        }

        RebuildLanguageOptions();
        RefreshCredentialSummary();
        NotifyTranslationDerived();
    }

    partial void OnSelectedLanguageValueChanged(string value)
    {
        // Headers (NMT availability) are not choosable; snap back to the default.
        var picked = value is null ? null : LanguageOptions.FirstOrDefault(o => o.Value == value);
        // A value not found in LanguageOptions gives a null picked and is accepted. Only null or a
        // header entry snaps back, and that reassignment reruns this hook with the default.
        if (value is null || picked is { IsHeader: true })
        {
            SelectedLanguageValue = TranslationLanguageCatalog.Default.DisplayName;
            return;
        }

        NotifyTranslationDerived();
    }

    partial void OnCustomLanguageChanged(string value) => NotifyTranslationDerived();

    partial void OnScriptModeChanged(ChineseScriptConversion.Mode value) => NotifyTranslationDerived();

    partial void OnIsTranslatingChanged(bool value)
    {
        // While a translation runs or ends, the two translate commands and the API settings
        // command are re-evaluated.
        TranslateAllCommand.NotifyCanExecuteChanged();
        TranslateSelectedCommand.NotifyCanExecuteChanged();
        OpenApiSettingsCommand.NotifyCanExecuteChanged();
    }
}
