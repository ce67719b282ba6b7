/*
 * List view handlers: LBN_* notifications, the context menu, key downs and column clicks, and a
 * grid view whose last column fills the list's width.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace WPFC {
  public static class WPFCListView {
    private const uint WM_CONTEXTMENU = 0x7B;
    private const uint LBN_SELCHANGE = 1;
    private const uint LBN_DBLCLK = 2;
    private const uint LBN_SETFOCUS = 4;
    private const uint LVN_COLUMNCLICK = 0xFF94;

    /// <summary>
    /// Posts LBN_SELCHANGE for the list's own selection, not for selectors inside its items.
    /// </summary>
    public static void OnSelectionChanged(object sender, SelectionChangedEventArgs e) {
      if (e.OriginalSource == sender)
        WPFCHelper.PostCommand(sender, LBN_SELCHANGE);
    }

    public static void OnMouseDown(object sender, MouseButtonEventArgs e) {
      if (e.ClickCount == 2)
        WPFCHelper.PostCommand(sender, LBN_DBLCLK);
    }

    public static void OnPreviewMouseDown(object sender, MouseButtonEventArgs e) {
      ListView listView = (ListView) sender;
      if (!listView.IsKeyboardFocusWithin)
        listView.Focus();
    }

    /// <summary>
    /// Posts LBN_SETFOCUS only when focus comes from outside the list.
    /// </summary>
    public static void OnGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) {
      Visual oldFocus = e.OldFocus as Visual;
      if (oldFocus == null || !((ListView) sender).IsAncestorOf(oldFocus))
        WPFCHelper.PostCommand(sender, LBN_SETFOCUS);
    }

    /// <summary>
    /// A right-button release posts WM_CONTEXTMENU with the control ID and the screen point.
    /// </summary>
    public static void OnMouseUp(object sender, MouseButtonEventArgs e) {
      if (e.ChangedButton != MouseButton.Right)
        return;
      ListView listView = (ListView) sender;
      Point point = listView.PointToScreen(e.GetPosition(listView));
      WPFCHelper.PostNotification(sender, WM_CONTEXTMENU, (uint) WPFCHelper.GetID(sender), ((int) point.Y << 16) | ((int) point.X & 0xFFFF));
    }

    public static void OnPreviewKeyDown(object sender, KeyEventArgs e) {
      WPFCTextBox.OnKeyDown(sender, e);
    }

    public static void OnListViewLoaded(object sender, RoutedEventArgs e) {
      FitLastColumn((ListView) sender);
    }

    public static void OnSizeChanged(object sender, SizeChangedEventArgs e) {
      FitLastColumn((ListView) sender);
    }

    /// <summary>
    /// Posts LVN_COLUMNCLICK with the clicked column's index as lParam.
    /// </summary>
    public static void OnColumnHeaderClick(object sender, RoutedEventArgs e) {
      GridViewColumnHeader header = e.OriginalSource as GridViewColumnHeader;
      GridView gridView = ((ListView) sender).View as GridView;
      if (header != null && header.Column != null && gridView != null)
        WPFCHelper.PostCommand(sender, LVN_COLUMNCLICK, gridView.Columns.IndexOf(header.Column));
    }

    /// <summary>
    /// Widens or narrows a grid view's last column so that the columns fill the list's width,
    /// less its border and a vertical scroll bar.
    /// </summary>
    private static void FitLastColumn(ListView listView) {
      GridView gridView = listView.View as GridView;
      if (gridView == null || gridView.Columns.Count == 0)
        return;
      double width = listView.ActualWidth - listView.BorderThickness.Left - listView.BorderThickness.Right -
          SystemParameters.VerticalScrollBarWidth;
      for (int index = 0; index < gridView.Columns.Count - 1; ++index)
        width -= gridView.Columns[index].ActualWidth;
      if (width > 0)
        gridView.Columns[gridView.Columns.Count - 1].Width = width;
    }
  }
}
