using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace WinSnapper.Helpers;

public static class ControlHelpers
{
    /// <summary>
    /// Every descendant of type T in the visual tree, depth first.
    /// </summary>
    public static IEnumerable<T> FindVisualChildren<T>(DependencyObject parent) where T : DependencyObject
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T match)
                yield return match;

            foreach (var descendant in FindVisualChildren<T>(child))
                yield return descendant;
        }
    }

    /// <summary>
    /// Shows the dialog modally over its owner and returns when it closes.
    /// </summary>
    public static void ShowOwnerDialog(Window dialog, Window owner)
    {
        dialog.Owner = owner;
        dialog.ShowDialog();
    }
}
