/*
 * Provides commands that flip the full-screen, focus-mode and preview-settings flags, plus a
 * helper that keeps a group of preview choices mutually exclusive. The picked choice is left as it
 * is, and the caller's action runs only after the others are cleared.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows.Threading;
using System.Collections.Generic;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.Input;
using Galvilia.App.Localization;
using Galvilia.Core.Localization;
using Galvilia.App.Services;
using Galvilia.Core.Presentation;
using Galvilia.Core.Subtitles;
using Galvilia.Core.Translation;
using SubtitleCue = Galvilia.Core.Subtitles.SubtitleCue;

namespace Galvilia.App.ViewModels;

public partial class SubtitleViewModel
{
    [RelayCommand(CanExecute = nameof(HasVideo))]
    private void ToggleFullScreen() => IsFullScreen = !IsFullScreen;

    [RelayCommand]
    private void ToggleFocusMode() => IsFocusMode = !IsFocusMode;

    [RelayCommand]
    private void TogglePreviewSettings() => IsPreviewSettingsOpen = !IsPreviewSettingsOpen;

    // Deselects the other choices of the group, then applies the pick.
    private static void PickPreviewChoice(IReadOnlyList<PreviewChoice> group, PreviewChoice picked, Action apply)
    {
        // Choices are compared by reference, so a distinct choice with equal content is still
        // deselected.
        foreach (var choice in group)
        {
            if (!ReferenceEquals(choice, picked))
                choice.IsSelected = false;
        }
        // apply runs last, so it sees every other choice in the group already cleared.
        apply();
    }
}
