/*
 * Text box and password box handlers: edit notifications, key downs and IME composition, posted
 * to the native side as an edit control's would be.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace WPFC {
  public static class WPFCTextBox {
    private const uint WM_KEYDOWN = 0x100;
    private const uint WM_IME_STARTCOMPOSITION = 0x10D;
    private const uint WM_IME_ENDCOMPOSITION = 0x10E;
    private const uint WM_IME_COMPOSITION = 0x10F;
    private const uint EN_SETFOCUS = 0x100;
    private const uint EN_KILLFOCUS = 0x200;
    private const uint EN_CHANGE = 0x300;
    private const uint EN_MAXTEXT = 0x501;

    /// <summary>
    /// Posts WM_KEYDOWN with the virtual-key code as wParam and the control ID as lParam.
    /// </summary>
    public static void OnKeyDown(object sender, KeyEventArgs e) {
      Key key = (e.Key == Key.System) ? e.SystemKey : e.Key;
      WPFCHelper.PostNotification(sender, WM_KEYDOWN, (uint) KeyInterop.VirtualKeyFromKey(key), WPFCHelper.GetID(sender));
    }

    public static void OnPasswordKeyDown(object sender, KeyEventArgs e) {
      OnKeyDown(sender, e);
    }

    public static void OnGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) {
      WPFCHelper.PostCommand(sender, EN_SETFOCUS);
    }

    public static void OnPasswordGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) {
      WPFCHelper.PostCommand(sender, EN_SETFOCUS);
    }

    /// <summary>
    /// Keeps the focus in the box while the window's AllowControlKillFocus is false; otherwise
    /// posts EN_KILLFOCUS.
    /// </summary>
    public static void OnPreviewLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) {
      WPFCWindow window = Window.GetWindow((DependencyObject) sender) as WPFCWindow;
      if (window != null && !window.AllowControlKillFocus)
        e.Handled = true;
      else
        WPFCHelper.PostCommand(sender, EN_KILLFOCUS);
    }

    public static void OnPasswordLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) {
      WPFCHelper.PostCommand(sender, EN_KILLFOCUS);
    }

    public static void OnTextChanged(object sender, TextChangedEventArgs e) {
      WPFCHelper.PostCommand(sender, EN_CHANGE);
    }

    public static void OnPasswordChanged(object sender, RoutedEventArgs e) {
      WPFCHelper.PostCommand(sender, EN_CHANGE);
    }

    /// <summary>
    /// Cancels a paste that would make the text longer than MaxLength and posts EN_MAXTEXT.
    /// </summary>
    public static void CheckPastedSize(object sender, DataObjectPastingEventArgs e) {
      TextBox textBox = sender as TextBox;
      string pasted = e.DataObject.GetData(DataFormats.UnicodeText, true) as string;
      if (textBox.MaxLength > 0 && pasted != null &&
          textBox.Text.Length - textBox.SelectionLength + pasted.Length > textBox.MaxLength) {
        e.CancelCommand();
        WPFCHelper.PostCommand(sender, EN_MAXTEXT);
      }
    }

    /// <summary>
    /// The box's tag marks it as composing until OnPreviewTextInput ends the composition.
    /// </summary>
    public static void OnTextCompInputStart(object sender, TextCompositionEventArgs e) {
      ((WPFCTag) ((TextBox) sender).Tag).SetUserData("Composing");
      WPFCHelper.PostNotification(sender, WM_IME_STARTCOMPOSITION, (uint) WPFCHelper.GetID(sender), 0);
    }

    public static void OnSelectionChanged(object sender, RoutedEventArgs e) {
      if (Equals(((WPFCTag) ((TextBox) sender).Tag).GetUserData(), "Composing"))
        WPFCHelper.PostNotification(sender, WM_IME_COMPOSITION, (uint) WPFCHelper.GetID(sender), 0);
    }

    public static void OnPreviewTextInput(object sender, TextCompositionEventArgs e) {
      WPFCTag tag = (WPFCTag) ((TextBox) sender).Tag;
      if (Equals(tag.GetUserData(), "Composing")) {
        tag.SetUserData(null);
        WPFCHelper.PostNotification(sender, WM_IME_ENDCOMPOSITION, (uint) WPFCHelper.GetID(sender), 0);
      }
    }
  }
}
