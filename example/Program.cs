/*
 * The native host's part, and no more: an HwndSource stands for the host's native window. Its hook
 * prints the messages that the dialog sends it and answers IDOK, IDCANCEL and WM_CLOSE by closing
 * the dialog. Runs on Windows only.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using WPFC;

namespace Example {
  /// <summary>
  /// Runs a WPFCWindow as a modal dialog whose native owner is a bare HwndSource window, and logs
  /// the messages the dialog posts to that window. Main parses the XAML, ties the window to the
  /// host handle through a GCHandle kept in unmanaged memory, and shows the dialog. The host hook
  /// reads that same handle back to close the dialog on OK, Cancel or WM_CLOSE. After ShowDialog
  /// returns, Main tears down in order: the window's handle mapping, then the host, then the
  /// GCHandle and its memory.
  /// </summary>
  public static unsafe class Program {
    private const int WM_CLOSE = 0x10;
    private const int WM_COMMAND = 0x111;
    private const int IDOK = 1;
    private const int IDCANCEL = 2;

    /// <summary>
    /// Only these messages are printed; the hook ignores the rest.
    /// </summary>
    static readonly Dictionary<int, string> mMessageNames = new Dictionary<int, string> {
      { 0x0F, "WM_PAINT" }, { WM_CLOSE, "WM_CLOSE" }, { 0x18, "WM_SHOWWINDOW" }, { 0x7B, "WM_CONTEXTMENU" },
      { 0x100, "WM_KEYDOWN" }, { 0x10D, "WM_IME_STARTCOMPOSITION" }, { 0x10E, "WM_IME_ENDCOMPOSITION" },
      { 0x10F, "WM_IME_COMPOSITION" }, { WM_COMMAND, "WM_COMMAND" }
    };

    /// <summary>
    /// The host's object for the dialog: a GCHandle of its WPFCWindow.
    /// </summary>
    static WPFObject* mObject;

    /// <summary>
    /// Each Tag reads as ID[,STYLE[,LABELTARGETNAME]]: '1001,256' gives ID 1001 and style 256, and
    /// '0,0,nameBox' makes the label target nameBox. The button IDs 1 and 2 equal IDOK and
    /// IDCANCEL, so the host hook recognises their clicks.
    /// </summary>
    const string Content = @"
<Grid xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
      xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
      xmlns:sys='clr-namespace:System;assembly=mscorlib' Width='380' Height='300'>
  <TabControl Tag='1000' Margin='8,8,8,44'>
    <TabItem Header='Edit'>
      <Grid>
        <StackPanel Margin='8'>
          <Label Content='_Name' Tag='0,0,nameBox' />
          <TextBox x:Name='nameBox' Tag='1001,256' MaxLength='20' />
          <CheckBox Content='Check box' Tag='1002' />
          <RadioButton Content='Radio button' Tag='1003' />
          <ComboBox Tag='1004' IsEditable='True'>
            <ComboBoxItem Content='One' />
            <ComboBoxItem Content='Two' />
          </ComboBox>
        </StackPanel>
        <PasswordBox Tag='1005' Height='24' Margin='8' VerticalAlignment='Bottom' />
      </Grid>
    </TabItem>
    <TabItem Header='Lists'>
      <StackPanel Margin='8'>
        <ListView Tag='1006' Height='80'>
          <ListView.View>
            <GridView>
              <GridViewColumn Header='Name' DisplayMemberBinding='{Binding}' />
              <GridViewColumn Header='Length' DisplayMemberBinding='{Binding Length}' />
            </GridView>
          </ListView.View>
          <sys:String>Alpha</sys:String>
          <sys:String>Beta</sys:String>
        </ListView>
        <ListBox Tag='1007' Height='60'>
          <ListBoxItem Content='First' />
          <ListBoxItem Content='Second' />
        </ListBox>
        <Image Tag='1008' />
      </StackPanel>
    </TabItem>
  </TabControl>
  <StackPanel Orientation='Horizontal' HorizontalAlignment='Right' VerticalAlignment='Bottom' Margin='8'>
    <Button Content='OK' Tag='1' IsDefault='True' Width='75' Margin='0,0,8,0' />
    <Button Content='Cancel' Tag='2' IsCancel='True' Width='75' />
  </StackPanel>
</Grid>";

    [STAThread]
    public static void Main() {
      HwndSource host = new HwndSource(new HwndSourceParameters("WPFC example host"));
      host.AddHook(OnHostMessage);
      // The host handle becomes the dialog's native parent and the target of its posted messages.
      HWND__* hwnd = (HWND__*) host.Handle.ToPointer();

      WPFCWindow window = new WPFCWindow(false);
      window.IsModal = true;
      window.TabWindow = true;
      // The GCHandle keeps the window reachable from unmanaged memory until Main frees it after
      // the dialog ends.
      mObject = (WPFObject*) Marshal.AllocHGlobal(sizeof(WPFObject));
      mObject->mWindow = GCHandle.ToIntPtr(GCHandle.Alloc(window));

      window.InitializeWindow(hwnd, (Grid) XamlReader.Parse(Content));
      // Runs after InitializeWindow and is undone by DestroyHwndByObject once the dialog closes.
      window.MapObjectToHwnd(window, hwnd);
      // Ctrl+S posts WM_COMMAND 40001.
      window.RegisterAcceleratorKey((int) ModifierKeys.Control, KeyInterop.VirtualKeyFromKey(Key.S), 40001, hwnd);
      window.EnableTabSelectionChangedEvent(true);
      window.ShowDialog();

      window.DestroyHwndByObject(window, hwnd);
      host.Dispose();
      // Frees the handle and zeroes mWindow before the memory itself is released.
      GCHandle.FromIntPtr(mObject->mWindow).Free();
      mObject->mWindow = IntPtr.Zero;
      Marshal.FreeHGlobal((IntPtr) mObject);
    }

    /// <summary>
    /// Prints each message of interest as the host gets it, with wParam split into the notification
    /// code (high word) and the ID (low word).
    /// </summary>
    static IntPtr OnHostMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) {
      string name;
      // Returning with handled still false leaves the message to the host's default handling.
      if (!mMessageNames.TryGetValue(msg, out name))
        return IntPtr.Zero;
      // OK's click posts wParam (0 << 16) | 1 = 1, which equals IDOK only because BN_CLICKED is 0;
      // a nonzero notification code never matches.
      int w = (int) wParam.ToInt64();
      Console.WriteLine("{0}: code 0x{1:X4}, ID {2}, lParam {3}", name, (w >> 16) & 0xFFFF, w & 0xFFFF, lParam.ToInt64());
      WPFCWindow window = WPFCWindow.FromPtr(mObject);
      // WM_CLOSE closes the dialog as a cancel, since only the OK command makes w == IDOK. The
      // Ctrl+S command 40001 is printed but closes nothing.
      if (window != null && (msg == WM_CLOSE || (msg == WM_COMMAND && (w == IDOK || w == IDCANCEL)))) {
        window.CloseWindow(w == IDOK);
        handled = true;
      }
      return IntPtr.Zero;
    }
  }
}
