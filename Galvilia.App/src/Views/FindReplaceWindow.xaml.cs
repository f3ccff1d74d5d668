/*
 * A single modeless find-and-replace window over a subtitle view model. ShowOrActivate creates it
 * once and reuses it until it closes. Refresh rebuilds the match list from the query, the scope
 * radio buttons and the case and whole-word boxes, then reveals the first match and sets the
 * status. Find Next cycles through that list, while Replace and Replace All pass the work to the
 * view model. The window closes itself when the view model's document is replaced.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Galvilia.App.Services;
using Galvilia.App.ViewModels;
using Galvilia.Core.Localization;
using Galvilia.Core.Subtitles;

namespace Galvilia.App.Views;

public partial class FindReplaceWindow : Window
{
    /// <summary>
    /// Cleared in the Closed handler, so the next ShowOrActivate builds a fresh window.
    /// </summary>
    static FindReplaceWindow? instance;
    readonly SubtitleViewModel vm;
    readonly List<RadioButton> scopeButtons = [];
    IReadOnlyList<FindReplaceMatch> matches = Array.Empty<FindReplaceMatch>();
    int currentIndex;
    /// <summary>
    /// Stops Refresh from running on criteria events raised while the constructor is still building
    /// controls. The first real search runs from Loaded.
    /// </summary>
    bool loading = true;
    /// <summary>
    /// Kept so OnLanguageChanged can render the current status again in the new language.
    /// </summary>
    LocText? status;

    FindReplaceWindow(SubtitleViewModel vm, Window owner)
    {
        InitializeComponent();
        this.vm = vm;

        foreach (var scope in FindReplaceScopes.All)
        {
            var b = new RadioButton
            {
                Content = FindReplaceScopes.DisplayName(scope),
                GroupName = "Scope",
                Style = (Style)FindResource("Segment"),
                IsChecked = scope == FindReplaceScope.AllLines,
                Tag = scope,
            };
            AutomationProperties.SetName(b, FindReplaceScopes.DisplayName(scope));
            AutomationProperties.SetAutomationId(b, "Scope_" + scope);
            b.Checked += OnCriteriaChanged;
            scopeButtons.Add(b);
            ScopeChoices.Children.Add(b);
        }

        Owner = owner;
        // Places the window near the owner's right edge. An 800-wide owner at Left 100 puts it at
        // 430; an owner narrower than 470 puts it at the owner's left edge.
        Left = owner.Left + Math.Max(0, owner.ActualWidth - 470);
        Top = owner.Top + 120;
        ThemeService.Attach(this);

        vm.DocumentReplaced += Close;
        LanguageService.Changed += OnLanguageChanged;
        Closed += (_, _) =>
        {
            vm.DocumentReplaced -= Close;
            LanguageService.Changed -= OnLanguageChanged;
            instance = null;
        };

        loading = false;
        Loaded += (_, _) =>
        {
            QueryBox.Focus();
            Refresh();
        };
    }

    public static void ShowOrActivate(SubtitleViewModel vm, Window owner)
    {
        instance ??= new FindReplaceWindow(vm, owner);
        instance.Show();
        instance.Activate();
        instance.QueryBox.Focus();
        instance.QueryBox.SelectAll();
    }

    void OnLanguageChanged()
    {
        foreach (var b in scopeButtons)
        {
            var scope = (FindReplaceScope)b.Tag;
            b.Content = FindReplaceScopes.DisplayName(scope);
            AutomationProperties.SetName(b, FindReplaceScopes.DisplayName(scope));
        }
        StatusText.Text = status?.ToString() ?? "";
    }

    void ShowStatus(LocText? text)
    {
        status = text;
        StatusText.Text = text?.ToString() ?? "";
    }

    FindReplaceScope Scope
        => scopeButtons.FirstOrDefault(b => b.IsChecked == true)?.Tag is FindReplaceScope s ? s : FindReplaceScope.AllLines;

    bool CaseSensitive => CaseBox.IsChecked == true;

    bool WholeWord => WholeWordBox.IsChecked == true;

    void OnCriteriaChanged(object sender, RoutedEventArgs e)
    {
        if (!loading) Refresh();
    }

    void Refresh(LocText? replacedMessage = null)
    {
        matches = vm.Document.FindMatches(QueryBox.Text, Scope, CaseSensitive, WholeWord);
        // Every refresh restarts at the first match, so after Replace the match shown is the first
        // one remaining.
        currentIndex = 0;
        if (replacedMessage is not null)
            ShowStatus(replacedMessage);
        else if (QueryBox.Text.Length == 0)
            ShowStatus(null);
        else
            ShowStatus(matches.Count == 0
                ? LocText.L("未找到匹配项")
                : LocText.Lf("共 {0} 处匹配，当前第 1 处", matches.Count));

        FindNextButton.IsEnabled = ReplaceButton.IsEnabled = matches.Count > 0;
        ReplaceAllButton.IsEnabled = QueryBox.Text.Length > 0;

        if (matches.Count > 0)
            vm.RevealMatch(matches[0]);
    }

    void OnFindNext(object sender, RoutedEventArgs e)
    {
        if (matches.Count == 0) return;
        // Wraps around: with 3 matches, pressing Find Next on the third goes back to the first.
        currentIndex = (currentIndex + 1) % matches.Count;
        ShowStatus(LocText.Lf("共 {0} 处匹配，当前第 {1} 处", matches.Count, currentIndex + 1));
        vm.RevealMatch(matches[currentIndex]);
    }

    void OnReplace(object sender, RoutedEventArgs e)
    {
        if (matches.Count == 0) return;
        vm.ReplaceMatch(matches[currentIndex],
            QueryBox.Text, ReplacementBox.Text, CaseSensitive, WholeWord);
        Refresh();
    }

    void OnReplaceAll(object sender, RoutedEventArgs e)
    {
        var count = vm.ReplaceAll(
            QueryBox.Text, ReplacementBox.Text, Scope, CaseSensitive, WholeWord);
        // Replace All does not search again. The match list is emptied, and Find Next and Replace
        // stay disabled until the next Refresh.
        matches = [];
        FindNextButton.IsEnabled = ReplaceButton.IsEnabled = false;
        ShowStatus(count == 0
            ? LocText.L("未找到匹配项，没有替换")
            : LocText.Lf("已替换 {0} 处", count));
    }

    void OnClose(object sender, RoutedEventArgs e) => Close();
}
