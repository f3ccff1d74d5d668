/*
 * Edits the stored credentials of one translation provider, chosen when the window is built. The
 * window loads saved credentials from the view model and shows only the rows that provider needs:
 * base URL for the custom endpoint, APP ID for Baidu, and a model dropdown when a catalogue
 * exists. It checks the input and writes it back through vm.SaveCredentials. Providers that need
 * no API key switch to an offline mode instead, which hides the form and either hosts a local
 * model list or probes the local translation service. The saved field is shared state:
 * RefreshSaved summarises it, OnSave reuses its key when the key box is blank, and OnClearSaved
 * resets it.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Galvilia.Core.BreezeWhisper;
using Galvilia.Core.LocalAI;
using Galvilia.App.Services;
using Galvilia.App.ViewModels;
using Galvilia.Core.Localization;
using Galvilia.Core.Translation;

namespace Galvilia.App.Views;

/// <summary>
/// The per-provider credential editor. Which provider is worked on was fixed when it was
/// opened; saving here does not switch the active engine.
/// </summary>
public partial class TranslationSettingsWindow : Window
{
    /// <summary>
    /// Sentinel values stored in ComboBoxItem.Tag, so ChosenModel and UpdateCustomModelVisibility
    /// can tell the default and custom entries apart from real model names.
    /// </summary>
    private const string DefaultItem = "__default__";
    private const string CustomItem = "__custom__";

    private readonly SubtitleViewModel vm;
    private readonly TranslationProviderId provider;
    /// <summary>
    /// Not readonly, because OnClearSaved replaces it with Empty after a successful delete.
    /// </summary>
    private TranslationCredentials saved;

    public TranslationSettingsWindow(SubtitleViewModel vm, TranslationProviderId provider, Window? owner)
    {
        InitializeComponent();
        this.vm = vm;
        this.provider = provider;
        // Loaded first, since the rows filled in below are populated from it.
        saved = vm.LoadCredentials(provider);

        // An owner that is not yet loaded is skipped, and the window centres on screen instead.
        if (owner != null && owner.IsLoaded) Owner = owner;
        else WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ThemeService.Attach(this);

        ProviderTitle.Text = Loc.Lf("{0} 的 API 设置", TranslationProviders.DisplayName(provider));
        ProviderNote.Text = TranslationProviders.SignupNote(provider);
        SignupLink.ToolTip = Loc.Lf("用浏览器打开 {0}", TranslationProviders.SignupUrl(provider));

        bool isBaidu = provider == TranslationProviderId.Baidu;
        bool isCustom = provider == TranslationProviderId.CustomOpenAICompatible;
        // A provider counts as having a model catalogue exactly when DefaultModel returns
        // non-null.
        bool hasCatalogue = TranslationProviders.DefaultModel(provider) != null;

        SetRow(BaseUrlLabel, BaseUrlBox, isCustom);
        SetRow(AppIdLabel, AppIdBox, isBaidu);
        KeyLabel.Text = isBaidu ? Loc.L("密钥") : "API Key";
        AutomationProperties.SetName(KeyBox, KeyLabel.Text);
        bool hasModelRow = hasCatalogue || isCustom;
        ModelLabel.Visibility = hasModelRow ? Visibility.Visible : Visibility.Collapsed;
        ((FrameworkElement)ModelBox.Parent).Visibility = hasModelRow ? Visibility.Visible : Visibility.Collapsed;
        ModelBox.Visibility = hasCatalogue ? Visibility.Visible : Visibility.Collapsed;
        if (isCustom) CustomModelBox.Margin = new Thickness(0);   // it *is* the row here

        BaseUrlBox.Text = saved.BaseUrl;
        AppIdBox.Text = saved.AppId;
        if (hasCatalogue)
        {
            // OpenAI gets its own list, and every other catalogue provider gets GeminiModels.
            var models = provider == TranslationProviderId.OpenAI
                ? TranslationProviders.OpenAIModels : TranslationProviders.GeminiModels;
            ModelBox.Items.Add(new ComboBoxItem { Content = Loc.Lf("默认（{0}）", TranslationProviders.DefaultModel(provider)!), Tag = DefaultItem });
            foreach (var m in models) ModelBox.Items.Add(new ComboBoxItem { Content = m, Tag = m });
            ModelBox.Items.Add(new ComboBoxItem { Content = Loc.L("自定义…"), Tag = CustomItem });

            // Example: a saved model of "" selects the default entry, a listed name selects that
            // entry, and an unlisted name selects the custom entry with the text box prefilled.
            string tag = saved.Model.Length == 0 ? DefaultItem
                : models.Contains(saved.Model) ? saved.Model : CustomItem;
            // First cannot fail here, because each tag that can be chosen above was added as an
            // item.
            ModelBox.SelectedItem = ModelBox.Items.Cast<ComboBoxItem>().First(i => (string)i.Tag == tag);
            CustomModelBox.Text = tag == CustomItem ? saved.Model : "";
        }
        else CustomModelBox.Text = saved.Model;
        // This runs after the selection is set, so the custom box's visibility matches the chosen
        // entry.
        UpdateCustomModelVisibility();
        RefreshSaved();

        // Focus goes to the first visible field: base URL for the custom provider, APP ID for
        // Baidu, otherwise the key.
        if (!TranslationProviders.RequiresApiKey(provider)) ShowOfflineMode();
        else Loaded += (_, _) => (isCustom ? BaseUrlBox : isBaidu ? (UIElement)AppIdBox : KeyBox).Focus();
    }

    /// <summary>
    /// Offline mode has no credentials and no custom model: the form collapses entirely and
    /// the window shows the local model, or a check of the local translation service.
    /// </summary>
    private void ShowOfflineMode()
    {
        Title = TranslationProviders.DisplayName(provider);
        ProviderTitle.Text = TranslationProviders.DisplayName(provider);
        SignupLink.Visibility = FieldsBorder.Visibility
            = StorageNote.Visibility = SaveButton.Visibility = Visibility.Collapsed;
        CancelButton.Content = Loc.L("关闭");
        CancelButton.IsDefault = true;     // nothing to save: Enter just closes now
        // Without BreezeWhisper, the window hosts a list holding only HyMT2 and returns before the
        // probe panel is shown.
        if (!LocalAIBackend.UsesBreezeWhisper)
        {
            // Without BreezeWhisper: one model row to manage.
            ModelHost.Content = new LocalModelManageList([LocalModelId.HyMT2], false);
            ModelHost.Visibility = Visibility.Visible;
            return;
        }
        OfflinePanel.Visibility = Visibility.Visible;
        // The probe starts by itself once the window is loaded.
        Loaded += (_, _) => OnProbe(this, new());
    }

    private async void OnProbe(object sender, RoutedEventArgs e)
    {
        // Disabled for the whole probe so a second click cannot start an overlapping request.
        ProbeButton.IsEnabled = false;
        ProbeResult.Foreground = ThemeService.Brush("TextSecondary");
        ProbeResult.Text = Loc.L("检测中…（BreezeWhisper 没开着的话会打开它，最多等一分钟）");
        bool ok = false;
        string text;
        try
        {
            // The client is disposed when the try block exits, on success or on error.
            using var client = BreezeWhisperService.CreateClient();
            text = await HyMT2TranslationAdapter.ProbeAsync(client);
            ok = true;
        }
        catch (TranslationException ex) { text = ex.Message; }
        catch (Exception ex)
        {
            AppLog.Write("translation", "hymt2 probe failed: " + ex);
            text = Loc.L("检测时出错了：") + ex.Message;
        }
        AppLog.Write("translation", $"hymt2 probe: ok={ok} {text}");
        // If the window closed during the await, the result is only logged and no control is
        // touched.
        if (!IsLoaded) return;
        ProbeResult.Foreground = ThemeService.Brush(ok ? "Success" : "Danger");
        ProbeResult.Text = text;
        ProbeButton.IsEnabled = true;
    }

    private static void SetRow(UIElement label, UIElement field, bool visible)
        => label.Visibility = field.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

    private void RefreshSaved()
    {
        bool any = saved.ApiKey.Length > 0;
        SavedKeyText.Text = any
            ? Loc.Lf("已保存：{0}。留空则保持不变。", TranslationCredentials.Mask(saved.ApiKey))
            : Loc.L("还没有保存。");
        // The clear button shows whenever saved differs from Empty, not only when a key is stored.
        ClearKeyButton.Visibility = saved != TranslationCredentials.Empty ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Any edit to the key hides the previous error message.
    /// </summary>
    private void OnKeyChanged(object sender, RoutedEventArgs e) => ErrorText.Visibility = Visibility.Collapsed;

    private void OnModelChoiceChanged(object sender, SelectionChangedEventArgs e) => UpdateCustomModelVisibility();

    private void UpdateCustomModelVisibility()
    {
        if (ModelBox.Visibility != Visibility.Visible)
        {
            CustomModelBox.Visibility = Visibility.Visible;   // no catalogue: the custom box is the model row
            return;
        }
        CustomModelBox.Visibility = (ModelBox.SelectedItem as ComboBoxItem)?.Tag as string == CustomItem
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>The model the form currently describes. "" = use the provider's catalogue default.</summary>
    private string ChosenModel()
    {
        // Without a catalogue, the free-text box is the only source; otherwise the default entry
        // or no selection yields "".
        if (ModelBox.Visibility != Visibility.Visible) return CustomModelBox.Text.Trim();
        return ((ModelBox.SelectedItem as ComboBoxItem)?.Tag as string) switch
        {
            DefaultItem or null => "",
            CustomItem => CustomModelBox.Text.Trim(),
            string name => name,
        };
    }

    /// <summary>
    /// Checks run in order: base URL format, a non-empty custom model, the provider's required
    /// fields, then the store write. The first failure shows an error and keeps the window open,
    /// and only full success sets DialogResult.
    /// </summary>
    private void OnSave(object sender, RoutedEventArgs e)
    {
        // A blank key keeps whatever is saved.
        string key = KeyBox.Password.Trim();
        // Fields that do not apply to this provider are forced to "", so leftover text in hidden
        // boxes is never stored.
        var entered = new TranslationCredentials(
            ApiKey: key.Length > 0 ? key : saved.ApiKey,
            AppId: provider == TranslationProviderId.Baidu ? AppIdBox.Text.Trim() : "",
            BaseUrl: provider == TranslationProviderId.CustomOpenAICompatible ? BaseUrlBox.Text.Trim() : "",
            Model: ChosenModel());

        // A blank base URL skips this format check and is caught by HasRequiredCredentials below;
        // a host name without an http or https scheme fails here.
        if (provider == TranslationProviderId.CustomOpenAICompatible && entered.BaseUrl.Length > 0
            && !(Uri.TryCreate(entered.BaseUrl, UriKind.Absolute, out var baseUri)
                 && (baseUri.Scheme == Uri.UriSchemeHttp || baseUri.Scheme == Uri.UriSchemeHttps)))
        {
            ShowError(Loc.L("Base URL 要是完整的网址，以 http:// 或 https:// 开头。"));
            return;
        }
        // Catches the custom entry chosen with an empty box, which ChosenModel would otherwise
        // turn into "" and so the default model.
        if (ModelBox.Visibility == Visibility.Visible
            && (ModelBox.SelectedItem as ComboBoxItem)?.Tag as string == CustomItem
            && entered.Model.Length == 0)
        {
            ShowError(Loc.L("请填写模型名，或选「默认」。"));
            return;
        }

        if (!TranslationProviders.HasRequiredCredentials(provider, entered))
        {
            string missing = provider switch
            {
                TranslationProviderId.Baidu => Loc.L("百度翻译要填 APP ID 和密钥两项。"),
                TranslationProviderId.CustomOpenAICompatible => Loc.L("自定义接口要填全 Base URL、API Key 和模型名三项。"),
                _ => Loc.L("请填写 API Key。"),
            };
            ShowError(missing);
            return;
        }
        // A failed write shows the view model's error text.
        if (!vm.SaveCredentials(provider, entered))
        {
            ShowError(Loc.L("没能保存：") + vm.CredentialStoreError);
            return;
        }
        DialogResult = true;
    }

    private void OnClearSaved(object sender, RoutedEventArgs e)
    {
        // Nothing is deleted unless the user confirms.
        if (!ThemedDialog.Confirm(
                Loc.Lf("删掉本机保存的「{0}」凭据？删掉后要翻译得重新填。", TranslationProviders.DisplayName(provider)),
                Loc.L("删除已保存的凭据")))
        {
            return;
        }
        if (!vm.SaveCredentials(provider, TranslationCredentials.Empty))
        {
            ShowError(Loc.L("没能删除：") + vm.CredentialStoreError);
            return;
        }
        // Reset only after the store accepts Empty, so RefreshSaved then hides the clear button
        // and reports nothing saved.
        saved = TranslationCredentials.Empty;
        KeyBox.Clear();
        BaseUrlBox.Text = AppIdBox.Text = CustomModelBox.Text = "";
        RefreshSaved();
    }

    private void OnSignup(object sender, RoutedEventArgs e)
    {
        string url = TranslationProviders.SignupUrl(provider);
        try
        {
            // UseShellExecute lets the shell open the URL in the default browser; on failure the
            // URL is shown so it can be visited by hand.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AppLog.Write("translation", $"open signup page failed {url}: {ex.Message}");
            ShowError(Loc.Lf("没能打开浏览器，请手动访问：{0}", url));
        }
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }
}
