/*
 * List box handlers, posted to the native side as a list box control's LBN_* notifications.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace WPFC {
  public static class WPFCListBox {
    private const uint LBN_SELCHANGE = 1;
    private const uint LBN_DBLCLK = 2;

    public static void OnSelectionChanged(object sender, SelectionChangedEventArgs e) {
      WPFCHelper.PostCommand(sender, LBN_SELCHANGE);
    }

    public static void OnMouseDoubleClick(object sender, MouseButtonEventArgs e) {
      WPFCHelper.PostCommand(sender, LBN_DBLCLK);
    }
  }
}
