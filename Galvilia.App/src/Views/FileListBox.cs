/*
 * A list box that replaces Shift-click in Extended mode so the range runs from an anchor it tracks
 * itself. A click without Shift moves the anchor, and SetAnchor lets callers set it directly.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Galvilia.App.Views;

public sealed class FileListBox : ListBox
{
    object? anchor;

    public void SetAnchor(object? item)
    {
        anchor = item;
    }

    protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        var mods = Keyboard.Modifiers;
        if (SelectionMode is not SelectionMode.Extended
            || ItemsControl.ContainerFromElement(this, (DependencyObject)e.OriginalSource) is not ListBoxItem container)
        {
            base.OnPreviewMouseLeftButtonDown(e);
            return;
        }
        var item = ItemContainerGenerator.ItemFromContainer(container);

        // Without Shift, or before any anchor exists, the built-in handling runs. Only a click
        // without Shift moves the anchor.
        if (!mods.HasFlag(ModifierKeys.Shift) || anchor is null)
        {
            if (!mods.HasFlag(ModifierKeys.Shift)) anchor = item;
            base.OnPreviewMouseLeftButtonDown(e);
            return;
        }

        var add = mods.HasFlag(ModifierKeys.Control);
        var a = Items.IndexOf(anchor);
        var b = Items.IndexOf(item);
        List<object> range;
        if (a < 0)
        {
            // 上次选的被从列表里删了，锚点就地。
            range = [item];
            anchor = item;
        }
        else
        {
            range = [];
            // The range covers both ends in either direction: anchor at 5 and click at 2 selects
            // items 2 to 5.
            for (var i = Math.Min(a, b); i <= Math.Max(a, b); i++)
                range.Add(Items[i]);
        }

        // With Ctrl also held, the range is appended to the current selection, skipping items
        // already selected; otherwise it replaces the selection.
        var selection = add
            ? SelectedItems.Cast<object>().Concat(range.Where(p => !SelectedItems.Contains(p))).ToList()
            : range;
        SetSelectedItems(selection);
        container.Focus();
        // Marking the event handled stops the base list box from applying its own selection on
        // top.
        e.Handled = true;
    }
}
