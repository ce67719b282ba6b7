/*
 * The drawing area that WPFCWindow.DrawingCanvas adds to the window's grid.
 */
using System;
using System.Windows.Controls;

namespace WPFC {
  public class WPFCCanvas : Canvas, IDisposable {
    /// <summary>
    /// Clears the drawing and takes the canvas off its parent panel.
    /// </summary>
    public void Dispose() {
      this.Children.Clear();
      Panel parent = this.Parent as Panel;
      if (parent != null)
        parent.Children.Remove(this);
    }
  }
}
