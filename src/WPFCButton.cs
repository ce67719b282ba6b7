/*
 * Click handler for the buttons, check boxes and radio buttons that InitializeControls wires.
 */
using System.Windows;
using System.Windows.Controls;

namespace WPFC {
  public static class WPFCButton {
    private const uint BN_CLICKED = 0;

    /// <summary>
    /// Posts BN_CLICKED. A cancel button in a modal window first marks the window's tag, so that
    /// the close WPF then starts does not post IDCANCEL a second time (see OnClosing).
    /// </summary>
    public static void OnClick(object sender, RoutedEventArgs e) {
      Button button = sender as Button;
      if (button != null && button.IsCancel) {
        WPFCWindow window = Window.GetWindow(button) as WPFCWindow;
        if (window != null && window.IsModal)
          (window.Tag as WPFCTag).SetUserData("IDCANCELSent");
      }
      WPFCHelper.PostCommand(sender, BN_CLICKED);
    }
  }
}
