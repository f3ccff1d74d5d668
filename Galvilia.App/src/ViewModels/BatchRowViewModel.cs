/*
 * Holds the display state of one file row in a batch table and reports checkbox toggles to the
 * owning batch view model by key. IsChecked is hand-written so that user changes reach the owner's
 * SetChecked, while SetCheckedSilently lets the owner update the row without calling back.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Galvilia.App.ViewModels;

/// <summary>ViewModel для строки файла в таблице batch-пакета группы субтитров ([BatchSubtitleViewModel]).</summary>
public sealed partial class BatchRowViewModel : ObservableObject
{
    private readonly BatchSubtitleViewModel batch;

    public BatchRowViewModel(BatchSubtitleViewModel owner, string key)
    {
        batch = owner;
        Key = key;
        // Non-nullable strings start empty so bindings never see null.
        fileName = "";
        orientationText = "";
        orientationTone = "muted";
        stageText = "";
        stageTone = "neutral";
        stageToolTip = "";
        badges = [];
        progressText = "";
    }

    public string Key { get; }

    public bool IsChecked
    {
        get => isChecked;
        set
        {
            // The equal-value guard skips redundant notifications and avoids calling the owner
            // when nothing changed.
            if (isChecked == value) return;
            isChecked = value;
            OnPropertyChanged();
            batch.SetChecked(Key, value);
        }
    }
    private bool isChecked;

    [ObservableProperty] private string fileName;
    [ObservableProperty] private string? subLine;

    public bool HasProgress => ProgressText.Length > 0;
    [ObservableProperty] private string orientationText;
    [ObservableProperty] private string orientationTone;

    [ObservableProperty] private string stageText;
    [ObservableProperty] private string stageTone;
    [ObservableProperty] private string stageToolTip;

    [ObservableProperty] private string failureDetail = "";

    [ObservableProperty] private IReadOnlyList<BatchBadge> badges;

    [ObservableProperty] private bool isFailed;

    [ObservableProperty] private double? progress;
    [ObservableProperty] private string progressText;

    [ObservableProperty] private bool isPreviewing;

    /// <summary>
    /// HasProgress has no backing field, so its notification is raised here; ProgressText going
    /// from "" to "3/10" flips it to true.
    /// </summary>
    partial void OnProgressTextChanged(string value) => OnPropertyChanged(nameof(HasProgress));

    /// <summary>Тихая синхронизация галки снаружи — без <see cref="BatchSubtitleViewModel.SetChecked"/>.</summary>
    internal void SetCheckedSilently(bool value)
    {
        if (isChecked == value) return;
        // Writing the field rather than the property skips SetChecked, so syncing from the owner
        // cannot loop back into it.
        isChecked = value;
        OnPropertyChanged(nameof(IsChecked));
    }
}
