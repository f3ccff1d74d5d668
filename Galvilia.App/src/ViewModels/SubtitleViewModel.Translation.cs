/*
 * Holds the workspace's translation state: provider and script-mode choices, the target-language
 * picker, credential loading and saving with a summary line, and the translate commands. Most
 * derived properties depend on TranslationProvider, ScriptMode, SelectedLanguageValue and
 * CustomLanguage. NotifyTranslationDerived raises them all at once and re-queries both translate
 * commands. InitTranslation builds the language list and credential summary and subscribes to
 * local-model changes. TranslateAll and TranslateSelected both end in RunTranslationAsync, where a
 * null selection means every cue.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows.Threading;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using Galvilia.Core.LocalAI;
using Galvilia.App.Localization;
using Galvilia.Core.Localization;
using Galvilia.App.Services;
using Galvilia.App.Views;
using Galvilia.Core.Subtitles;
using Galvilia.Core.Translation;
using SubtitleCue = Galvilia.Core.Subtitles.SubtitleCue;

namespace Galvilia.App.ViewModels;

/// <summary>Translation state and machinery of the subtitle workspace (Module: Subtitles).</summary>
public partial class SubtitleViewModel
{
    /// <summary>
    /// The translator is created on first use and cached in the translator field. The lambda reads
    /// Endpoints each time an adapter is created for a provider id, not when the translator is
    /// built.
    /// </summary>
    private SubtitleTranslator Translator =>
        translator ??= new SubtitleTranslator(id => TranslationAdapterFactory.Create(id, Endpoints), 3, null);

    /// <summary>
    /// Both choice lists are built once, when the view model is constructed.
    /// </summary>
    public IReadOnlyList<Choice<TranslationProviderId>> ProviderChoices { get; } =
        NamedChoice.From(TranslationProviders.All, TranslationProviders.DisplayName, TranslationProviders.Kind);

    public IReadOnlyList<Choice<ChineseScriptConversion.Mode>> ScriptModeChoices { get; } =
        NamedChoice.From(ChineseScriptConversion.Modes, ChineseScriptConversion.DisplayName, ChineseScriptConversion.Kind);

    /// <summary>Open while the command strip shows the translate tab.</summary>
    public bool IsTranslateTabOpen => CommandCategory == SubtitleCommandCategory.Translate && !CommandStripCollapsed;
    public string? TranslateTabToolTip => IsTranslateTabOpen ? Loc.L("再点一下收起") : null;

    /// <summary>
    /// The label differs only for TranslationProviderId.HyMT2, and then depends on which local
    /// backend is in use. Every other provider shows the API-settings label.
    /// </summary>
    public string ApiSettingsLabel => TranslationProvider == TranslationProviderId.HyMT2
        ? (LocalAIBackend.UsesBreezeWhisper ? Loc.L("检测可用性…") : Loc.L("离线模型…"))
        : Loc.L("API 设置…");
    public string? ApiSettingsToolTip => TranslationProvider == TranslationProviderId.HyMT2
        ? (LocalAIBackend.UsesBreezeWhisper
            ? Loc.L("检查本机 BreezeWhisper 能否离线翻译，没开着会打开它")
            : Loc.L("查看、下载或删除 Hy-MT2 离线翻译模型"))
        : null;

    public bool IsCustomLanguage => SelectedLanguageValue == CustomLanguageValue;

    /// <summary>
    /// A custom language is trimmed, so whitespace-only input gives "". That empty name disables
    /// both translate commands through the length check in CanTranslateAll. A null selection falls
    /// back to the catalog default.
    /// </summary>
    public string TargetLanguageName => IsCustomLanguage
        ? CustomLanguage.Trim()
        : (SelectedLanguageValue ?? TranslationLanguageCatalog.Default.DisplayName);

    /// <summary>
    /// A target the catalog cannot match counts as not Chinese.
    /// </summary>
    public bool IsChineseTarget => TranslationLanguageCatalog.Match(TargetLanguageName)?.IsChinese == true;

    /// <summary>True when the chosen script mode asks for a rewrite the provider cannot do.</summary>
    public bool ScriptModeFallsBack =>
        ScriptMode == ChineseScriptConversion.Mode.Idiomatic &&
        !TranslationProviders.CanRewriteChineseScript(TranslationProvider);

    /// <summary>The ⚠ callout shows only for a Chinese target.</summary>
    public bool ShowScriptModeWarning => IsChineseTarget && ScriptModeFallsBack;

    /// <summary>
    /// When the provider cannot rewrite, the hint names the provider and explains the fallback.
    /// Otherwise it shows the mode's own hint.
    /// </summary>
    public string ScriptModeHint => ScriptModeFallsBack
        ? Loc.Lf("{0} 改不了用词，这一档会按「只转字形」处理。要连用词一起改，请换其他服务商。",
                 TranslationProviders.DisplayName(TranslationProvider))
        : ChineseScriptConversion.Hint(ScriptMode);

    public string TranslateToolTip => Loc.L("翻译全部字幕，结果写进译文栏。已翻过且没改动的句子直接用缓存，不再花钱。");

    private void InitTranslation()
    {
        // The language list is built before the summary is refreshed.
        RebuildLanguageOptions();
        RefreshCredentialSummary();
        // The credential summary shows whether the translation model is downloaded; refresh it when that model changes.
        LocalModelStore.Shared.Changed += id =>
        {
            // Only changes to the HyMT2 model matter here. BeginInvoke queues the refresh on the
            // application dispatcher, and nothing is queued when there is no current Application.
            if (id == LocalModelId.HyMT2)
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(RefreshCredentialSummary));
        };
    }

    private void NotifyTranslationDerived()
    {
        OnPropertyChanged(nameof(IsCustomLanguage));
        OnPropertyChanged(nameof(TargetLanguageName));
        OnPropertyChanged(nameof(IsChineseTarget));
        OnPropertyChanged(nameof(ScriptModeFallsBack));
        OnPropertyChanged(nameof(ScriptModeHint));
        OnPropertyChanged(nameof(ShowScriptModeWarning));
        OnPropertyChanged(nameof(TranslateToolTip));
        OnPropertyChanged(nameof(ApiSettingsLabel));
        OnPropertyChanged(nameof(ApiSettingsToolTip));
        OnPropertyChanged(nameof(TranslateSelectedToolTip));
        // The commands' CanExecute depends on TargetLanguageName, so they are re-queried together
        // with it.
        TranslateAllCommand.NotifyCanExecuteChanged();
        TranslateSelectedCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Frequently used targets first.</summary>
    private void RebuildLanguageOptions()
    {
        // The current pick is saved so it can be restored after the list is rebuilt for the new
        // provider.
        var keep = SelectedLanguageValue;
        var options = new List<LanguageOption>
        {
            new("__h1__", Loc.L("—— 常用 ——"), IsHeader: true),
        };
        // Each option's value is the language's DisplayName. Its label and supported flag depend
        // on the current provider.
        options.AddRange(TranslationLanguageCatalog.Frequent
            .Select(l => new LanguageOption(l.DisplayName, l.PickerLabel(TranslationProvider), false, l.IsSupportedBy(TranslationProvider))));
        options.Add(new LanguageOption("__h2__", Loc.L("—— 其他 ——"), IsHeader: true));
        options.AddRange(TranslationLanguageCatalog.Others
            .Select(l => new LanguageOption(l.DisplayName, l.PickerLabel(TranslationProvider), false, l.IsSupportedBy(TranslationProvider))));
        // The custom entry exists only for LLM providers.
        if (TranslationProviders.IsLlm(TranslationProvider))
            options.Add(new LanguageOption(CustomLanguageValue, Loc.L("自定义…")));

        LanguageOptions = options;
        // The saved pick is restored only if it is still a non-header option. For example,
        // switching to a non-LLM provider while the custom entry was selected falls back to the
        // catalog default.
        SelectedLanguageValue = options.Any(o => o.Value == keep && !o.IsHeader) ? keep : TranslationLanguageCatalog.Default.DisplayName;
        // This is raised even when the value did not change.
        OnPropertyChanged(nameof(SelectedLanguageValue));
    }

    public Galvilia.Core.Translation.TranslationCredentials LoadCredentials(TranslationProviderId provider)
    {
        var loaded = credentialStore.Load(provider);
        // A load error is only logged. Whatever Load returned is still handed back to the caller.
        if (credentialStore.LastError != null)
            AppLog.Write("translation", $"{AppPaths.TranslationKeysFile}: {credentialStore.LastError}");
        return loaded;
    }

    public bool SaveCredentials(TranslationProviderId provider, Galvilia.Core.Translation.TranslationCredentials credentials)
    {
        var saved = credentialStore.Save(provider, credentials);
        // The log records only whether the key and app id are set, never their values. The base
        // URL and model are logged as they are.
        AppLog.Write("translation", saved
            ? $"credentials saved for {TranslationProviders.Key(provider)} (key {(credentials.ApiKey.Length > 0 ? "set" : "empty")}, appId {(credentials.AppId.Length > 0 ? "set" : "empty")}, baseUrl '{credentials.BaseUrl}', model '{credentials.Model}')"
            : $"credentials save failed for {TranslationProviders.Key(provider)}: {credentialStore.LastError}");
        // The summary is refreshed whether or not the save succeeded.
        RefreshCredentialSummary();
        return saved;
    }

    public string? CredentialStoreError => credentialStore.LastError;

    /// <summary>
    /// Names what needs filling in, not just that something does.
    /// </summary>
    private void RefreshCredentialSummary()
    {
        // Providers that need no API key always count as having credentials. The summary then
        // describes the local backend or the model's download state.
        if (!TranslationProviders.RequiresApiKey(TranslationProvider))
        {
            // LocalAI needs no key.
            HasCredentials = true;
            CredentialSummary = LocalAIBackend.UsesBreezeWhisper
                ? Loc.L("本机离线 · 不要 Key · 需要 BreezeWhisper")
                : (LocalModels.IsDownloaded(LocalModelId.HyMT2)
                    ? Loc.L("本机离线 · 不要 Key · 模型已下载")
                    : Loc.Lf("本机离线 · 不要 Key · 首次使用需下载模型（{0}）", LocalModels.FormatBytes(LocalModels.TotalBytes(LocalModelId.HyMT2))));
            return;
        }

        var credentials = LoadCredentials(TranslationProvider);
        HasCredentials = TranslationProviders.HasRequiredCredentials(TranslationProvider, credentials);
        // For LLM providers the summary names the configured model, the provider's default model,
        // or "?" when neither exists.
        var modelTail = TranslationProviders.IsLlm(TranslationProvider)
            ? Loc.L(" · 模型 ") + (credentials.Model is { Length: > 0 } m ? m : TranslationProviders.DefaultModel(TranslationProvider) ?? "?")
            : "";
        // With credentials, the summary shows the masked key. Without them, the text is chosen per
        // provider to say which fields are missing.
        CredentialSummary = HasCredentials
            ? "Key " + TranslationCredentials.Mask(credentials.ApiKey) + modelTail
            : TranslationProvider switch
            {
                TranslationProviderId.Baidu => Loc.L("还没填 APP ID 和密钥"),
                TranslationProviderId.CustomOpenAICompatible => Loc.L("还没填全 Base URL / Key / 模型名"),
                _ => Loc.L("还没填 API Key"),
            };
    }

    [RelayCommand]
    private void OpenApiSettings() => new Views.TranslationSettingsWindow(this, TranslationProvider, OwnerWindow).ShowDialog();

    private bool CanTranslateAll() => HasCues && !IsTranslating && TargetLanguageName.Length > 0;

    [RelayCommand(CanExecute = nameof(CanTranslateAll))]
    private async Task TranslateAll()
    {
        // The guard is repeated because the command can still be executed directly without
        // CanExecute being consulted first.
        if (!CanTranslateAll()) return;
        // A null selection means every cue is translated.
        await RunTranslationAsync(null);
    }

    public string TranslateSelectedLabel => SelectionCount > 0
        ? Loc.Lf("翻译选中（{0}）", SelectionCount)
        : Loc.L("翻译选中");
    public string TranslateSelectedToolTip => HasCues
        ? (SelectionCount > 0
            ? Loc.Lf("只翻译选中的 {0} 条。已翻过且没改动的句子直接用缓存，不再花钱。", SelectionCount)
            : Loc.L("先在列表里选中要翻译的字幕（按住 Ctrl 或 Shift 可多选）"))
        : Loc.L("还没有字幕：先导入 SRT 或生成字幕");

    private bool CanTranslateSelected() => CanTranslateAll() && SelectionCount > 0;

    [RelayCommand(CanExecute = nameof(CanTranslateSelected))]
    private async Task TranslateSelected()
    {
        if (!CanTranslateSelected()) return;
        // The selection is built from all cues and the currently selected ids.
        await RunTranslationAsync(TranslationSelection.From(doc.Cues, doc.SelectedIds));
    }

    /// <summary>Whether a run needs the Hy-MT2 offline translation model.</summary>
    private static bool NeedsHyMT2Model(TranslationRequest request, IReadOnlyList<SubtitleCue> allCues)
    {
        // Only the HyMT2 provider without the alternative local backend can need the model.
        if (request.Provider != TranslationProviderId.HyMT2 || LocalAIBackend.UsesBreezeWhisper)
            return false;
        // The model is needed unless the job is pure script conversion. That requires DirectionFor
        // to find a direction between the cue text and the target, and UsesLocalConversion to
        // accept the script mode and provider. If DirectionFor returns null, the model is needed.
        return !ChineseScriptConversion.DirectionFor(allCues.Select(c => c.Text), request.TargetLanguageName).HasValue
            || !ChineseScriptConversion.UsesLocalConversion(request.ScriptMode, request.Provider);
    }

    private void ShowProgressText(LocText? text)
    {
        // The LocText is kept next to the rendered string that ProgressText shows.
        progressSource = text;
        ProgressText = (string?)text;
    }
}
