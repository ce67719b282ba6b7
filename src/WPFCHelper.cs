/*
 * Tree searches, image set-up and the one notification helper that the control handler classes
 * post through.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WPFC {
  public static class WPFCHelper {
    private const uint WM_COMMAND = 273;

    /// <summary>
    /// The native handle stored in o's WPFCTag; null when o is no FrameworkElement, has no
    /// WPFCTag or no handle.
    /// </summary>
    public static unsafe HWND__* GetObjectHwnd(object o) {
      FrameworkElement element = o as FrameworkElement;
      WPFCTag tag = (element != null) ? element.Tag as WPFCTag : null;
      return (tag != null) ? tag.GetHwnd() : null;
    }

    /// <summary>
    /// Depth-first search of the visual tree for a FrameworkElement with that Name; the logical
    /// tree is searched when the visual tree has none (before the window is shown).
    /// </summary>
    public static object GetObject(DependencyObject parent, string name) {
      object found = FindVisualChild(parent, name);
      return (found != null) ? found : GetObjectEx(parent, name);
    }

    private static object FindVisualChild(DependencyObject parent, string name) {
      for (int index = 0; index < VisualTreeHelper.GetChildrenCount(parent); ++index) {
        DependencyObject child = VisualTreeHelper.GetChild(parent, index);
        FrameworkElement element = child as FrameworkElement;
        if (element != null && element.Name == name)
          return element;
        object found = FindVisualChild(child, name);
        if (found != null)
          return found;
      }
      return null;
    }

    /// <summary>
    /// Depth-first search of the logical tree for a FrameworkElement with that Name.
    /// </summary>
    public static object GetObjectEx(DependencyObject parent, string name) {
      return FindLogicalChild(parent, element => element.Name == name);
    }

    /// <summary>
    /// Depth-first search of the logical tree for a FrameworkElement whose WPFCTag ID is nTag.
    /// </summary>
    public static object GetObjectEx(DependencyObject parent, int nTag) {
      return FindLogicalChild(parent, element => element.Tag is WPFCTag && ((WPFCTag) element.Tag).GetID() == nTag);
    }

    /// <summary>
    /// The first FrameworkElement below parent in the logical tree that match accepts, or null.
    /// </summary>
    public static FrameworkElement FindLogicalChild(DependencyObject parent, Predicate<FrameworkElement> match) {
      foreach (object child in LogicalTreeHelper.GetChildren(parent)) {
        FrameworkElement element = child as FrameworkElement;
        if (element == null)
          continue;
        if (match(element))
          return element;
        FrameworkElement found = FindLogicalChild(element, match);
        if (found != null)
          return found;
      }
      return null;
    }

    /// <summary>
    /// The nearest ancestor of that type: through the visual parent, or the logical parent while
    /// there is no visual one yet. Null when there is none.
    /// </summary>
    public static DependencyObject FindVisualParent(DependencyObject child, Type type) {
      DependencyObject parent = child;
      do {
        DependencyObject visualParent = (parent is Visual) ? VisualTreeHelper.GetParent(parent) : null;
        parent = (visualParent != null) ? visualParent : LogicalTreeHelper.GetParent(parent);
      } while (parent != null && !type.IsInstanceOfType(parent));
      return parent;
    }

    /// <summary>
    /// Gives an image of a bitmap its pixel size where no Width or Height is set, and keeps it on
    /// whole pixels so that DPI scaling does not blur it.
    /// </summary>
    public static void SetImageObjectWithImage(Image image) {
      BitmapSource bitmap = image.Source as BitmapSource;
      if (bitmap != null) {
        if (double.IsNaN(image.Width))
          image.Width = bitmap.PixelWidth;
        if (double.IsNaN(image.Height))
          image.Height = bitmap.PixelHeight;
      }
      image.UseLayoutRounding = true;
      RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.NearestNeighbor);
    }

    /// <summary>
    /// The control's WPFCTag ID, or 0.
    /// </summary>
    public static int GetID(object control) {
      FrameworkElement element = control as FrameworkElement;
      WPFCTag tag = (element != null) ? element.Tag as WPFCTag : null;
      return (tag != null) ? tag.GetID() : 0;
    }

    /// <summary>
    /// Posts WM_COMMAND with wParam = (code &lt;&lt; 16) | ID and lParam = the control's native
    /// handle (0 when it has none).
    /// </summary>
    public static unsafe void PostCommand(object control, uint code) {
      PostCommand(control, code, (int) GetObjectHwnd(control));
    }

    public static void PostCommand(object control, uint code, int lParam) {
      PostNotification(control, WM_COMMAND, (code << 16) | ((uint) GetID(control) & 0xFFFF), lParam);
    }

    /// <summary>
    /// Posts a message for the control through its WPFCWindow, so that a control with its own
    /// native handle reaches that handle's parent; nothing when the control is in no WPFCWindow.
    /// </summary>
    public static void PostNotification(object control, uint message, uint wParam, int lParam) {
      WPFCWindow window = Window.GetWindow((DependencyObject) control) as WPFCWindow;
      if (window != null)
        window.DispatchMessage(message, wParam, lParam, true, control);
    }
  }
}
