/*
 * Reacts to changes of generated observable properties: moves the focus flag between items,
 * refilters the visible list on search, saves the subfolder choice, and refreshes import controls
 * while scanning.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvilia.App.Localization;
using Galvilia.App.Services;
using Galvilia.Core;
using Galvilia.Core.Convert;
using Galvilia.Core.Presentation;
using Microsoft.Win32;

namespace Galvilia.App.ViewModels
{
    public partial class ConvertViewModel : LocalizedObservable
    {
        /// <summary>
        /// Clears the old item's flag before setting the new one's; either side may be null.
        /// </summary>
        partial void OnFocusedChanged(MediaItemViewModel? oldValue, MediaItemViewModel? newValue)
        {
            if (oldValue != null)
            {
                oldValue.IsFocused = false;
            }
            if (newValue != null)
            {
                newValue.IsFocused = true;
            }
            ShowFocused();
        }

        partial void OnSearchTextChanged(string value)
        {
            // Re-runs the view's filter against the new text.
            VisibleItems.Refresh();
        }

        partial void OnIncludeSubfoldersChanged(bool value)
        {
            ImportSettings.SaveIncludeSubfolders(value);
        }

        partial void OnIsScanningChanged(bool value)
        {
            OnPropertyChanged(nameof(ImportButtonText));
            // Makes bound pick buttons re-query whether they can run when scanning starts or
            // stops.
            PickFilesCommand.NotifyCanExecuteChanged();
            PickFoldersCommand.NotifyCanExecuteChanged();
        }
    }
}
