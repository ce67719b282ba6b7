/*
 * Combo box handlers, posted to the native side as a combo box control's CBN_* notifications.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace WPFC {
  public static class WPFCComboBox {
    private const uint CBN_SELCHANGE = 1;
    private const uint CBN_DBLCLK = 2;
    private const uint CBN_SETFOCUS = 3;
    private const uint CBN_KILLFOCUS = 4;
    private const uint CBN_EDITCHANGE = 5;
    private const uint CBN_DROPDOWN = 7;
    private const uint CBN_CLOSEUP = 8;
    private const uint CBN_SELENDOK = 9;
    private const uint CBN_SELENDCANCEL = 10;

    public static void OnSelectionChanged(object sender, SelectionChangedEventArgs e) {
      WPFCHelper.PostCommand(sender, CBN_SELCHANGE);
    }

    public static void OnPreviewMouseDown(object sender, MouseButtonEventArgs e) {
      if (e.ClickCount == 2)
        WPFCHelper.PostCommand(sender, CBN_DBLCLK);
    }

    /// <summary>
    /// Posts CBN_SETFOCUS only when focus comes from outside the combo; the combo's tag marks that
    /// focus is within it, so that focus moving inside the combo posts nothing.
    /// </summary>
    public static void OnGotFocus(object sender, RoutedEventArgs e) {
      WPFCTag tag = (WPFCTag) ((ComboBox) sender).Tag;
      if (!Equals(tag.GetUserData(), "Focused")) {
        tag.SetUserData("Focused");
        WPFCHelper.PostCommand(sender, CBN_SETFOCUS);
      }
    }

    /// <summary>
    /// Posts CBN_KILLFOCUS only when focus has left the combo.
    /// </summary>
    public static void OnLostFocus(object sender, RoutedEventArgs e) {
      WPFCTag tag = (WPFCTag) ((ComboBox) sender).Tag;
      if (!((ComboBox) sender).IsKeyboardFocusWithin && Equals(tag.GetUserData(), "Focused")) {
        tag.SetUserData(null);
        WPFCHelper.PostCommand(sender, CBN_KILLFOCUS);
      }
    }

    public static void OnTextChanged(object sender, TextChangedEventArgs e) {
      WPFCHelper.PostCommand(sender, CBN_EDITCHANGE);
    }

    public static void OnDropDownOpened(object sender, EventArgs e) {
      WPFCHelper.PostCommand(sender, CBN_DROPDOWN);
    }

    public static void OnDropDownClosed(object sender, EventArgs e) {
      WPFCHelper.PostCommand(sender, CBN_CLOSEUP);
    }

    /// <summary>
    /// Posts CBN_SELENDOK for the combo that holds the clicked item.
    /// </summary>
    public static void ComboBoxItem_MouseUp(object sender, RoutedEventArgs e) {
      ItemsControl combo = ItemsControl.ItemsControlFromItemContainer((DependencyObject) sender);
      if (combo != null)
        WPFCHelper.PostCommand(combo, CBN_SELENDOK);
    }

    /// <summary>
    /// While the drop-down is open, Enter posts CBN_SELENDOK and Escape CBN_SELENDCANCEL.
    /// </summary>
    public static void OnPreviewKeyDown(object sender, KeyEventArgs e) {
      if (!((ComboBox) sender).IsDropDownOpen)
        return;
      if (e.Key == Key.Enter)
        WPFCHelper.PostCommand(sender, CBN_SELENDOK);
      else if (e.Key == Key.Escape)
        WPFCHelper.PostCommand(sender, CBN_SELENDCANCEL);
    }

    public static void OnGotMouseCapture(object sender, MouseEventArgs e) {
      ComboBox combo = (ComboBox) sender;
      if (!combo.IsKeyboardFocusWithin)
        combo.Focus();
    }
  }
}
