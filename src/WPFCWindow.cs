/*
 * Hosts WPF dialog content for a native owner window. Control events are wired by walking the
 * logical tree, and window events are turned into Win32 messages sent or posted to a native
 * handle. Default and cancel buttons, the last focused element and registered accelerator keys are
 * cached in fields that the search, focus and key methods share. Closing goes through one flag,
 * mCloseByCommand: CloseWindow clears it around Close(), and OnClosing and OnClosed read it to
 * choose between cancelling the close or letting it finish. Defining DEBUG keeps the Debug.Assert
 * calls compiled in whatever the build configuration.
 */
#define DEBUG

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Automation;

namespace WPFC {
  public partial class WPFCWindow : Window {

    /// <summary>
    /// Win32 message numbers and the IDCANCEL command ID; DispatchMessage forwards them to the
    /// native side.
    /// </summary>
    private const uint WM_PAINT = 15;
    private const uint WM_CLOSE = 16;
    private const uint WM_SHOWWINDOW = 24;
    private const uint WM_COMMAND = 273;
    private const uint IDCANCEL = 2;
    private const uint TCN_SELCHANGE = 0xFDD9;
    /// <summary>
    /// Bit tested in WPFCTag.GetStyle() by InitializeControls; when it is set, a TextBox keeps its
    /// selection highlighted while unfocused.
    /// </summary>
    private const uint STYLE_SHOW_INACTIVE_SELECTION = 256;

    /// <summary>
    /// U1 marshals these flags as one-byte booleans for native callers rather than the four-byte
    /// default; the accessors below carry the same attribute on their return value and parameter.
    /// </summary>
    [MarshalAs(UnmanagedType.U1)]
    private bool mContextHelp;

    public bool ContextHelp {
      [return:MarshalAs(UnmanagedType.U1)]
      get {
        return this.mContextHelp;
      }
      [param:MarshalAs(UnmanagedType.U1)]
      set {
        this.mContextHelp = value;
      }
    }

    [MarshalAs(UnmanagedType.U1)]
    private bool mCloseButton;

    public bool CloseButton {
      [return:MarshalAs(UnmanagedType.U1)]
      get {
        return this.mCloseButton;
      }
      [param:MarshalAs(UnmanagedType.U1)]
      set {
        this.mCloseButton = value;
      }
    }

    [MarshalAs(UnmanagedType.U1)]
    private bool mSystemMenu;

    public bool SystemMenu {
      [return:MarshalAs(UnmanagedType.U1)]
      get {
        return this.mSystemMenu;
      }
      [param:MarshalAs(UnmanagedType.U1)]
      set {
        this.mSystemMenu = value;
      }
    }

    [MarshalAs(UnmanagedType.U1)]
    private bool mTabWindow;

    public bool TabWindow {
      [return:MarshalAs(UnmanagedType.U1)]
      get {
        return this.mTabWindow;
      }
      [param:MarshalAs(UnmanagedType.U1)]
      set {
        this.mTabWindow = value;
      }
    }

    [MarshalAs(UnmanagedType.U1)]
    private bool mPanelWindow;

    public bool PanelWindow {
      [return:MarshalAs(UnmanagedType.U1)]
      get {
        return this.mPanelWindow;
      }
      [param:MarshalAs(UnmanagedType.U1)]
      set {
        this.mPanelWindow = value;
      }
    }

    [MarshalAs(UnmanagedType.U1)]
    private bool mIsModal;

    public bool IsModal {
      [return:MarshalAs(UnmanagedType.U1)]
      get {
        return this.mIsModal;
      }
      [param:MarshalAs(UnmanagedType.U1)]
      set {
        this.mIsModal = value;
      }
    }

    [MarshalAs(UnmanagedType.U1)]
    private bool mAllowControlKillFocus;

    public bool AllowControlKillFocus {
      [return:MarshalAs(UnmanagedType.U1)]
      get {
        return this.mAllowControlKillFocus;
      }
      [param:MarshalAs(UnmanagedType.U1)]
      set {
        this.mAllowControlKillFocus = value;
      }
    }

    private UIElement mNextFocusObject;

    /// <summary>
    /// When set, GetFocusedObject returns this element without querying the focus scope.
    /// </summary>
    public UIElement NextFocusObject {
      get {
        return this.mNextFocusObject;
      }
      set {
        this.mNextFocusObject = value;
      }
    }

    [MarshalAs(UnmanagedType.U1)]
    private bool mIsOpen;

    /// <summary>
    /// OnLoaded sets this to true and CloseWindow sets it to false; CloseWindow only calls Close()
    /// while it is true.
    /// </summary>
    public bool IsOpen {
      [return:MarshalAs(UnmanagedType.U1)]
      get {
        return this.mIsOpen;
      }
      [param:MarshalAs(UnmanagedType.U1)]
      set {
        this.mIsOpen = value;
      }
    }

    #region Private Members
    Grid mGrid;
    TabControl mTabControl;
    WPFCCanvas mCanvas;
    /// <summary>
    /// Last known focused element: SetFocusedObject and OnClosed store it, and GetFocusedObject
    /// uses it when the grid's focus scope reports nothing.
    /// </summary>
    UIElement mFocusedObject;
    /// <summary>
    /// Set by MoveAndResize; when true, OnLoaded keeps the explicit position instead of centring on
    /// the owner.
    /// </summary>
    bool mMovedAndResized;
    /// <summary>
    /// True when a close comes from the user or the system, which OnClosing cancels and forwards to
    /// the native side; false only while CloseWindow is closing the window itself.
    /// </summary>
    bool mCloseByCommand;
    bool mUseCustomWindowIcon;
    Delegate mRefreshDelegate;
    /// <summary>
    /// Native window that receives messages from DispatchMessage when no object handle overrides
    /// it.
    /// </summary>
    unsafe HWND__* mDelegateHwnd;
    int mCancelObjectID;
    /// <summary>
    /// Cached by InitializeControls from IsCancel/IsDefault buttons and by the SetDefaultButton
    /// overloads; the Get*Button methods read these before searching.
    /// </summary>
    Button mCancelButton;
    Button mDefaultButton;
    /// <summary>
    /// Registrations are value copies. Duplicates are kept, and GetAcceleratorCmd returns the first
    /// match in registration order.
    /// </summary>
    readonly Collection<RegisteredAcceleratorKey> mAccKeys = new Collection<RegisteredAcceleratorKey>();

    #endregion

    #region Constructors and Destructor

    /// <summary>
    /// Only stores defaults; no controls, handles or handlers are touched here.
    /// </summary>
    public unsafe WPFCWindow( [MarshalAs(UnmanagedType.U1)] bool useCustomIcon) {
      // Default properties
      ContextHelp = true;
      CloseButton = true;
      SystemMenu = false;
      TabWindow = false;
      PanelWindow = false;
      IsModal = false;
      AllowControlKillFocus = true;
      this.NextFocusObject = null;
      this.IsOpen = false;

      // Initialize members
      mGrid = null;
      mTabControl = null;
      mCanvas = null;
      mFocusedObject = null;
      mMovedAndResized = false;
      mCloseByCommand = true;
      mUseCustomWindowIcon = useCustomIcon;
      mRefreshDelegate = null;
      mDelegateHwnd = null;
      // Starts at IDCANCEL; SetCancelObjectID and GetCancelObjectID only store and return it.
      mCancelObjectID = (int) IDCANCEL;
      mCancelButton = null;
      mDefaultButton = null;
    }
    #endregion

    #region Public Methods

    /// <summary>
    /// The start that the host calls after the constructor: stores the delegate window and the
    /// content grid, makes the native window the owner, tags and wires every control, and
    /// subscribes the window's own Loaded and KeyDown handlers.
    /// </summary>
    public unsafe void InitializeWindow(HWND__* hDelegateHwnd, Grid grid) {
      mDelegateHwnd = hDelegateHwnd;
      mGrid = grid;
      Tag = new WPFCTag(this);
      new System.Windows.Interop.WindowInteropHelper(this).Owner = new IntPtr(hDelegateHwnd);
      mTabControl = WPFCHelper.FindLogicalChild(grid, element => element is TabControl) as TabControl;
      Content = grid;
      InitializeControls(this);
      Loaded += OnLoaded;
      KeyDown += OnKeyDown;
    }

    /// <summary>
    /// Closes from code rather than by user command, so OnClosing lets the close proceed instead of
    /// cancelling it. If the window is not open, only the flags are reset.
    /// </summary>
    public void CloseWindow([MarshalAs(UnmanagedType.U1)] bool result) {
      mCloseByCommand = false;
      if (IsOpen) {
        // DialogResult is overwritten with result only when it already has a value; a null
        // DialogResult stays null.
        if (this.DialogResult != null)
          this.DialogResult = result;
        Close();
      }
      // Restored after Close() returns so that later user closes are again cancelled and
      // forwarded; OnClosed has already done the same.
      mCloseByCommand = true;
      IsOpen = false;
    }

    /// <summary>
    /// Returns 0 when no valid target window exists. Otherwise it returns PostMessageW's success
    /// value (nonzero when queued) when post is true, or SendMessageW's result, which waits for the
    /// native handler.
    /// </summary>
    public unsafe int DispatchMessage(uint message, uint wParam, int lParam, [MarshalAs(UnmanagedType.U1)] bool post, object @object) {
      HWND__* hwnd = GetDelegateHwnd();
      if (@object != null) {
        HWND__* hObjectWnd = WPFCHelper.GetObjectHwnd(@object);
        // If the object has its own native handle, the message goes to that handle's parent
        // instead of the delegate window.
        if (hObjectWnd != null)
          hwnd = NativeMethods.GetParent(hObjectWnd);
      }
      // IsWindow screens out handles whose window has already been destroyed.
      if (hwnd != null && NativeMethods.IsWindow(hwnd) != 0) {
        if (post)
          return NativeMethods.PostMessageW(hwnd, message, wParam, lParam);
        return NativeMethods.SendMessageW(hwnd, message, wParam, lParam);
      }
      return 0;
    }

    public unsafe HWND__* GetDelegateHwnd() {
      // Asserts that a delegate handle exists; because of the DEBUG define, a null handle triggers
      // the assert in any build.
      Debug.Assert(this.mDelegateHwnd != null);
      return this.mDelegateHwnd;
    }

    #region Object and Hwnd Mapping

    /// <summary>
    /// Helper function to map all necessary WPF Object and Window Object
    /// Map containership and create windows if it's necessary
    /// </summary>
    public unsafe void MapObjectToHwnd(object @object, HWND__* hNativeParent) {
      // Pre-order walk: each FrameworkElement child gets its native handle before its own children
      // are visited. Non-FrameworkElement children are skipped together with their subtrees.
      // @object must be a DependencyObject or the cast throws.
      if (@object != null) {
        foreach (object obj in LogicalTreeHelper.GetChildren((DependencyObject) @object)) {
          if (obj is FrameworkElement) {
            CreateNativeControlHwnd(obj as FrameworkElement, hNativeParent);
            this.MapObjectToHwnd(obj, hNativeParent);
          }
        }
      }
    }

    /// <summary>
    /// Helper function to destroy all necessary WPF Object and Window Object
    /// </summary>
    public unsafe void DestroyHwndByObject(object @object, HWND__* hNativeParent) {
      if (@object != null) {
        foreach(object obj in LogicalTreeHelper.GetChildren((DependencyObject) @object)) {
          if (obj is FrameworkElement) {
            // Post-order walk: descendants are destroyed before the element that contains them,
            // the reverse of MapObjectToHwnd.
            this.DestroyHwndByObject(obj, hNativeParent);
            DestroyNativeControlHwnd(obj as FrameworkElement, hNativeParent);
          }
        }
      }
    }

    #endregion Object and Hwnd Mapping

    /// <summary>
    /// true gives CanResizeWithGrip and false gives NoResize. InitializeControls reads ResizeMode
    /// when it sizes TextBoxes, so the mode in effect at that moment decides their layout.
    /// </summary>
    public void SetResizable([MarshalAs(UnmanagedType.U1)] bool bValue) {
      ResizeMode res = ResizeMode.NoResize;
      if (bValue)
        res = ResizeMode.CanResizeWithGrip;
      this.ResizeMode = res;
    }

    /// <summary>
    /// Helper function that helps to search WPFEngine methods
    /// Find a control via key or WPFObjectControl's methods
    /// GetObject made by actual WPF API FindName
    /// </summary>
    public Object GetObject(String name) {
      // FindName covers names in this window's namescope. On a miss, the helper search is chosen
      // by whether the visual tree has children yet: WPFCHelper.GetObject when it does,
      // GetObjectEx when it does not.
      Object retObj = this.FindName(name);
      if (retObj == null) {
        if (VisualTreeHelper.GetChildrenCount(this) > 0) {
          retObj = WPFCHelper.GetObject(this, name);
        } else {
          retObj = WPFCHelper.GetObjectEx(this, name);
        }
      }
      return retObj;
    }

    /// <summary>
    /// Helper function that helps to search WPFEngine methods
    /// Find a control via Tag/WPFObjectControl's methods
    /// Takes tabIndex parameter
    /// </summary>
    public Object GetObject(int nTag, int tabItemIndex) {
      // Returns null unless TabWindow is true, mTabControl exists and the item at tabItemIndex is
      // a TabItem; the tag search is limited to that tab.
      Object retObj = null;
      if (TabWindow) {
        if (mTabControl != null) {
          TabItem tabItem = mTabControl.Items.GetItemAt(tabItemIndex) as TabItem;
          if (tabItem != null)
            retObj = WPFCHelper.GetObjectEx(tabItem, nTag);
        }
      }
      return retObj;
    }

    /// <summary>
    /// Helper function that helps to search WPFEngine methods
    /// Find a control via Tag/WPFObjectControl's methods
    /// </summary>
    public Object GetObject(int nTag) {
      // Searches the whole window by tag, regardless of TabWindow.
      return WPFCHelper.GetObjectEx(this, nTag);
    }

    /// <summary>
    /// Helper function that helps to search WPFEngine methods
    /// Using Keyboard Manager will be return the last focused control...
    /// </summary>
    public UIElement GetFocusedObject() {
      UIElement element;
      // Order of precedence: NextFocusObject, then the focused element of mGrid's focus scope,
      // then mFocusedObject. A focused element that is not a UIElement comes back as null.
      if (this.NextFocusObject != null)
        element = this.NextFocusObject;
      else {
        // mGrid is marked as a focus scope so that GetFocusedElement has a scope to answer for.
        FocusManager.SetIsFocusScope(this.mGrid, true);
        IInputElement focused = FocusManager.GetFocusedElement(this.mGrid);
        if (focused == null)
          focused = this.mFocusedObject;
        element = focused as UIElement;
      }
      return element;
    }

    /// <summary>
    /// Helper function that helps to search WPFEngine methods
    /// Using Keyboard Manager will be set the first focused control...
    /// </summary>
    public void SetFocusedObject(UIElement newFocus) {
      // A null argument is ignored. Otherwise logical focus in the grid scope, the cached
      // mFocusedObject and keyboard focus are all moved to newFocus.
      if (newFocus != null) {
        FocusManager.SetIsFocusScope(this.mGrid, true);
        FocusManager.SetFocusedElement(this.mGrid, newFocus);
        newFocus.InvalidateArrange();
        this.mFocusedObject = newFocus;
        Keyboard.Focus(newFocus);
      }
    }

    /// <summary>
    /// Helper function that helps to search WPFEngine methods
    /// Find a button control via loop recurrence
    /// Will be used by GetDefaultButton, GetCancelButton
    /// </summary>
    public Button GetButton(object parent, string propertyName) {
      Button found = null;
      DependencyObject parentObject = (DependencyObject) parent;
      // Depth-first search of the visual tree first; each child is tested, then searched
      // recursively before its next sibling. Only "IsDefault" and "IsCancel" can match, via
      // ButtonWithProperty; any other name finds nothing.
      for (int index = 0; index < VisualTreeHelper.GetChildrenCount(parentObject); ++index) {
        DependencyObject child = VisualTreeHelper.GetChild(parentObject, index);
        if (child != null) {
          FrameworkElement frameworkElement = child as FrameworkElement;
          if (frameworkElement != null && this.ButtonWithProperty(frameworkElement as Button, propertyName))
            return frameworkElement as Button;
        }
        found = this.GetButton(child, propertyName);
        if (found != null)
          return found;
      }
      // Logical-tree pass, reached only when the visual search found nothing. It still finds
      // buttons whose visual tree has not been built yet.
      foreach (object logicalChild in LogicalTreeHelper.GetChildren(parentObject))
      {
        Button childButton;
        if (logicalChild != null && logicalChild is FrameworkElement)
        {
          Button result;
          if ((childButton = logicalChild as Button) != null)
          {
            if (!this.ButtonWithProperty(childButton, propertyName))
              continue;
            result = childButton;
          }
          else
          {
            result = this.GetButton(logicalChild, propertyName);
            if (result == null)
              continue;
          }
          return result;
        }
      }
      return found;
    }

    /// <summary>
    /// Helper function that helps to search WPFEngine methods
    /// Easy way to find a default button. Checking initialized button member first..
    /// </summary>
    public Button GetDefaultButton(object parent) {
      // A cached default button wins; otherwise the first IsDefault button found from parent is
      // returned without being cached.
      return (mDefaultButton != null) ? mDefaultButton : GetButton(parent, "IsDefault");
    }

    /// <summary>
    /// Helper function that helps to search WPFEngine methods
    /// Easy way to find a cancel button. Checking initialized button member first..
    /// </summary>
    public Button GetCancelButton(object parent) {
      // Returns only the button cached by InitializeControls from IsCancel, or null; no tree
      // search is done.
      return mCancelButton;
    }

    /// <summary>
    /// Helper function that helps to search WPFEngine methods
    /// Easy way to set a default button..
    /// </summary>
    public void SetDefaultButton(Button btn, [MarshalAs(UnmanagedType.U1)] bool isDefault) {
      Debug.Assert(btn != null);
      // Making btn default first clears IsDefault on the cached default, so only one button is
      // flagged through this path. Clearing it drops the cache only when btn is the cached button.
      // btn must not be null.
      if (isDefault) {
        if (mDefaultButton != null)
          mDefaultButton.IsDefault = false;
        mDefaultButton = btn;
      } else if (mDefaultButton == btn)
        mDefaultButton = null;
      btn.IsDefault = isDefault;
    }

    /// <summary>
    /// Helper function that helps to search WPFEngine methods
    /// Easy way to set a default button by Object ID.
    /// </summary>
    public void SetDefaultButton(int nID) {
      // The current default is found in the cache or, failing that, by searching the whole window,
      // and has IsDefault cleared before the new ID is looked up.
      Button oldDefault = this.GetDefaultButton(this);
      if (oldDefault != null)
        oldDefault.IsDefault = false;
      // If nID does not resolve to a Button, the method returns without marking a new default.
      Button newDefault = this.GetObject(nID) as Button;
      if (newDefault == null)
        return;
      newDefault.IsDefault = true;
      this.mDefaultButton = newDefault;
    }

    public void SetCancelObjectID(int nID) {
      mCancelObjectID = nID;
    }
    public int GetCancelObjectID() {
      return mCancelObjectID;
    }
    /// <summary>
    /// Helper function that helps to search WPFEngine methods
    /// Easy way to replace controls
    /// </summary>
    public void ReplaceControl(Control oldControl, Control newControl) {
      // Inserting at the old control's index before removing it keeps the new control in the same
      // position in the grid's child order. oldControl must be a direct child of mGrid.
      this.mGrid.Children.Insert(this.mGrid.Children.IndexOf(oldControl), newControl);
      this.mGrid.Children.Remove(oldControl);
    }

    /// <summary>
    /// Move(10, 20) becomes MoveAndResize(10, 20, -1, -1), which sets only Left and Top.
    /// </summary>
    public void Move(double left, double top) {
      MoveAndResize(left, top, -1, -1);
    }

    public void Resize(double width, double height) {
      MoveAndResize(-1, -1, width, height);
    }

    public void MoveAndResize(double left, double top, double width, double height) {
      // Exactly -1 means "leave unchanged" for position, so other negative coordinates are still
      // applied; for size, any negative value is skipped.
      if (left != -1)
        Left = left;
      if (top != -1)
        Top = top;
      if (width >= 0)
        Width = width;
      if (height >= 0)
        Height = height;
      // Recorded so that OnLoaded does not clear Left/Top and recentre the window; Manual startup
      // location makes WPF honour the explicit coordinates.
      mMovedAndResized = true;
      WindowStartupLocation = WindowStartupLocation.Manual;
    }

    #region Drawing Area
    //
    // Drawing Area Method
    //
    public WPFCCanvas DrawingCanvas() {
      // Created lazily on the first call and added to mGrid; later calls return the same canvas
      // until DeleteDrawingCanvas clears it.
      if (mCanvas == null) {
        mCanvas = new WPFCCanvas();
        mGrid.Children.Add(mCanvas);
      }

      return mCanvas;
    }

    /// <summary>
    /// Disposes the canvas, which takes it off mGrid, and drops the reference; the next
    /// DrawingCanvas call creates a new canvas and adds it to mGrid.
    /// </summary>
    public void DeleteDrawingCanvas() {
      if (mCanvas != null) {
        mCanvas.Dispose();
        mCanvas = null;
      }
    }

    public void DrawImage(int x, int y, Image image) {
      WPFCCanvas drawingCanvas = this.DrawingCanvas();
      // Places the image's top-left corner at (x, y) in canvas coordinates. The image must not
      // already have a parent panel.
      Canvas.SetLeft(image, x);
      Canvas.SetTop(image, y);
      drawingCanvas.Children.Add(image);
    }

    #endregion

    #region Native Window Methods

    public TabControl GetTabControl() {
      return mTabControl;
    }

    /// <summary>
    /// The delegate is created once and reused. BeginInvoke queues it at Render priority on the
    /// element's dispatcher and returns immediately.
    /// </summary>
    public void RedrawObject(UIElement @object) {
      if (mRefreshDelegate == null)
        mRefreshDelegate = new RefreshDelegate(RedrawDispatchProc);
      @object.Dispatcher.BeginInvoke(DispatcherPriority.Render, mRefreshDelegate);
    }

    public void RedrawDispatchProc() {
    }

    /// <summary>
    /// key is a Win32 virtual-key code converted to a WPF Key. modifier must use ModifierKeys bit
    /// values, because GetAcceleratorCmd compares it exactly with GetCurrentModifier. For example,
    /// Ctrl+Shift is 2|4 = 6.
    /// </summary>
    public virtual unsafe void RegisterAcceleratorKey(int modifier, int key, int cmd, HWND__* hwnd) {
      RegisteredAcceleratorKey acckey;
      acckey.mModifierKey = modifier;
      acckey.mAcceleratorKey = KeyInterop.KeyFromVirtualKey(key);
      acckey.mCommandID = cmd;
      acckey.mHwnd = hwnd;
      this.mAccKeys.Add(acckey);
    }

    #endregion

    /// <summary>
    /// Does nothing when there is no tab control. Each enable adds one more subscription, so
    /// enabling twice runs OnTabSelectionChanged twice per change until it is disabled twice.
    /// </summary>
    public void EnableTabSelectionChangedEvent([MarshalAs(UnmanagedType.U1)] bool enable) {
      if (this.mTabControl != null) {
        if (enable)
          this.mTabControl.SelectionChanged += OnTabSelectionChanged;
        else
          this.mTabControl.SelectionChanged -= OnTabSelectionChanged;
      }
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsClosedBySysCommand() {
      // Reads true during a user or system close and false while CloseWindow is closing the
      // window.
      return mCloseByCommand;
    }

    /// <summary>
    /// Resolves the managed window for a native object pointer through
    /// NativeMethods.GetWindowFromObject.
    /// </summary>
    public static unsafe WPFCWindow FromPtr(void* pWPFObject) {
      return NativeMethods.GetWindowFromObject((WPFObject*)pWPFObject);
    }
    #endregion

    #region Event Methods
    protected override void OnRender(DrawingContext drawingContext) {
      base.OnRender(drawingContext);
      // Every WPF render posts WM_PAINT to the delegate window without waiting for it to be
      // handled.
      this.DispatchMessage(WM_PAINT, 0, 0, true, null);
    }

    protected override void OnClosing(CancelEventArgs e) {
      // User- or system-initiated close: the WPF close is always cancelled, and the native side is
      // asked to close through a posted message.
      if (mCloseByCommand) {
        // Cancel is set before base.OnClosing, so Closing event handlers receive it already
        // cancelled and can still override it.
        e.Cancel = true;
        base.OnClosing(e);
        // Modal dialogs and dialogs with a cancel button get WM_COMMAND with IDCANCEL (wParam 2),
        // the same as pressing Cancel; other windows get WM_CLOSE.
        if (IsModal || GetCancelButton(this) != null) {
          // In this case, the dialog has cancel button. Send it as the command
          WPFCTag tag = Tag as WPFCTag;
          // An "IDCANCELSent" marker in the tag's user data means the cancel command was already
          // sent. The marker is cleared and nothing is posted, so the command is not sent twice.
          if (tag != null && Equals(tag.GetUserData(), "IDCANCELSent"))
            tag.SetUserData("");
          else
            DispatchMessage(WM_COMMAND, IDCANCEL, 0, true, null);
        } else
          DispatchMessage(WM_CLOSE, 0, 0, true, null);
      } else {
        base.OnClosing(e);
        // Close requested through CloseWindow: the close proceeds. Modal windows skip the focus
        // handling below.
        if (IsModal)
          return;
        IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        unsafe {
          HWND__* hWindow = (HWND__*) hwnd.ToPointer();
          // If this window has native focus it is released through ReleaseWindowFocus; otherwise
          // focus is set again on whichever window currently holds it.
          HWND__* hFocus = NativeMethods.GetFocus();
          if (hWindow == hFocus)
            NativeMethods.ReleaseWindowFocus(hWindow, 0);
          else
            NativeMethods.SetFocus(hFocus);
        }
      }
    }

    protected override void OnClosed(EventArgs e) {
      base.OnClosed(e);
      // The focused element is saved so that GetFocusedObject can fall back to it after the window
      // has closed.
      mFocusedObject = GetFocusedObject();
      // Only a CloseWindow close posts WM_CLOSE here. A user close already posted WM_CLOSE or
      // IDCANCEL from OnClosing.
      if (!mCloseByCommand)
        DispatchMessage(WM_CLOSE, 0, 0, true, null);
      mCloseByCommand = true;
    }

    #region Initializer

    /// <summary>
    /// Walks the logical tree recursively. Each FrameworkElement gets a WPFCTag and handlers chosen
    /// by its exact runtime type. Password boxes directly under the current node are wrapped
    /// afterwards. Only tag creation is guarded, so running this twice on the same tree attaches
    /// the handlers again.
    /// </summary>
    private void InitializeControls(Object @object) {
      DependencyObject obj = @object as DependencyObject;
      List<PasswordBox> passwordList = null;
      foreach(object control in LogicalTreeHelper.GetChildren(obj))
      {
        if (control != null && control is FrameworkElement)
        {
          FrameworkElement element = control as FrameworkElement;
          #region Common Handlers
          // Any existing Tag that is not a WPFCTag is replaced. After this block every
          // FrameworkElement has a WPFCTag, which the TextBox branch relies on.
          if (element != null && element.Tag is WPFCTag == false) {
            WPFCTag tag = new WPFCTag(element);
            element.Tag = tag;
            // The label's target comes from the name stored in its tag, searched from the current
            // parent, or else from its existing Target. The target then gets LabeledBy so that UI
            // Automation clients read the label for it.
            if (element.GetType() == typeof(Label)) {
              // In order to maintain tab order bridge...
              Label lbl = element as Label;
              UIElement parentControl = null;
              if (tag.GetLabelTargetName() != null) {
                parentControl = WPFCHelper.GetObject(obj, tag.GetLabelTargetName()) as UIElement;
                lbl.Target = parentControl;
              } else
                parentControl = lbl.Target;
              if (parentControl != null)
                parentControl.SetValue(AutomationProperties.LabeledByProperty, lbl);
            }
          }
          #endregion

         // Exact type comparisons, so subclasses of these controls get none of the type-specific
         // handlers below.
         if (control.GetType() == typeof(Button) || control.GetType() == typeof(CheckBox) ||
                ( control.GetType() == typeof(RadioButton) )){
            ButtonBase buttonBase = control as ButtonBase;
            if (buttonBase != null) {
              buttonBase.Click += new RoutedEventHandler(WPFCButton.OnClick);
              if (control.GetType() != typeof(CheckBox) && control.GetType() != typeof(RadioButton)) {
                // Cached while walking; when several buttons carry IsCancel or IsDefault, the last
                // one visited wins.
                if (((Button)buttonBase).IsCancel)
                  mCancelButton = ((Button)buttonBase);
                if (((Button)buttonBase).IsDefault)
                  mDefaultButton = ((Button)buttonBase);
              } else {
                // Center align the check-box controls
                buttonBase.VerticalContentAlignment = VerticalAlignment.Center;
              }
            }
          } else if (control.GetType() == typeof(PasswordBox)) {
            PasswordBox password = control as PasswordBox;
            if (password != null) {
              if (passwordList == null)
                passwordList = new List<PasswordBox>();
              passwordList.Add(password);
              password.VerticalContentAlignment = VerticalAlignment.Center;
              password.PasswordChanged += new RoutedEventHandler(WPFCTextBox.OnPasswordChanged);
              password.KeyDown += new KeyEventHandler(WPFCTextBox.OnPasswordKeyDown);
              password.GotKeyboardFocus += new KeyboardFocusChangedEventHandler(WPFCTextBox.OnPasswordGotKeyboardFocus);
              password.LostKeyboardFocus += new KeyboardFocusChangedEventHandler(WPFCTextBox.OnPasswordLostKeyboardFocus);
            }
          } else if (control.GetType() == typeof(TextBox)) {
            TextBox textBox = control as TextBox;
            if (textBox != null) {
              bool bCenterContent = false;
              double fSize = 16.0;
              // Height of one text line at a 16-unit font size. For a font whose LineSpacing is
              // 1.2 this gives 19.2, so the threshold below is 28.8.
              double fSingleLineHeight = textBox.FontFamily.LineSpacing * fSize;
              // Boxes shorter than 1.5 lines are centred vertically: in a fixed-size window, or in
              // a resizable window when they do not stretch. An unset Height is NaN, which
              // compares false, so auto-height boxes get padding instead. Other resize modes such
              // as CanMinimize always take the padding branch.
              if ((textBox.Height < fSingleLineHeight * 1.5) && (ResizeMode == ResizeMode.NoResize)) {
                bCenterContent = true;
              } else if ((ResizeMode == ResizeMode.CanResize || ResizeMode == ResizeMode.CanResizeWithGrip) &&
                  (textBox.VerticalAlignment != VerticalAlignment.Stretch && textBox.Height < (fSingleLineHeight * 1.5))) {
                bCenterContent = true;
              }
              if (bCenterContent)
                textBox.VerticalContentAlignment = VerticalAlignment.Center;
              else {              
                // Windows 6.2 or later gets 4 units of vertical padding; earlier versions get 3.
                if (NativeMethods.IsWindowsVersionOrGreater(6, 2, 0))
                  textBox.Padding = new Thickness(0, 4, 0, 4);
                else
                  textBox.Padding = new Thickness(0, 3, 0, 3);
              }
              textBox.KeyDown += new KeyEventHandler(WPFCTextBox.OnKeyDown);
              textBox.GotKeyboardFocus += new KeyboardFocusChangedEventHandler(WPFCTextBox.OnGotKeyboardFocus);
              textBox.PreviewLostKeyboardFocus += new KeyboardFocusChangedEventHandler(WPFCTextBox.OnPreviewLostKeyboardFocus);
              textBox.TextChanged += new TextChangedEventHandler(WPFCTextBox.OnTextChanged);
              // The below three are reg-work for IME used in Japanese,Chinese,Korean
              textBox.SelectionChanged += new RoutedEventHandler(WPFCTextBox.OnSelectionChanged);
              TextCompositionManager.AddPreviewTextInputHandler(
                      textBox,
                      new TextCompositionEventHandler(WPFCTextBox.OnPreviewTextInput));
              TextCompositionManager.AddTextInputStartHandler(
                      textBox,
                      new TextCompositionEventHandler(WPFCTextBox.OnTextCompInputStart));
              DataObject.AddPastingHandler(textBox, new DataObjectPastingEventHandler(WPFCTextBox.CheckPastedSize));
              // Replacing the Style discards any style set earlier on this box. The new trigger
              // keeps the normal text colour and the system highlight brush on the selection while
              // the box is unfocused.
              if (((textBox.Tag as WPFCTag).GetStyle() & STYLE_SHOW_INACTIVE_SELECTION) != 0 && !textBox.IsInactiveSelectionHighlightEnabled) {
                textBox.IsInactiveSelectionHighlightEnabled = true;
                Trigger trigger = new Trigger();
                trigger.Property = TextBox.IsFocusedProperty;
                trigger.Value = false;
                Setter foregroundSetter = new Setter(Control.ForegroundProperty, System.Windows.SystemColors.ControlTextBrush);
                trigger.Setters.Add(foregroundSetter);
                Setter changeHighlightColorWhenNotFocusedSetter = new Setter(TextBoxBase.SelectionBrushProperty, System.Windows.SystemColors.HighlightBrush);
                trigger.Setters.Add(changeHighlightColorWhenNotFocusedSetter);
                Style style = new Style(typeof(TextBox));
                style.Triggers.Add(trigger);
                textBox.SetValue(TextBox.StyleProperty, style);
              }
            }
          } else if (control.GetType() == typeof(ComboBox)) {
            ComboBox combo = control as ComboBox;
            if (combo != null) {
              combo.SelectionChanged += new SelectionChangedEventHandler(WPFCComboBox.OnSelectionChanged);
              combo.GotFocus += new RoutedEventHandler(WPFCComboBox.OnGotFocus);
              combo.LostFocus += new RoutedEventHandler(WPFCComboBox.OnLostFocus);
              // handledEventsToo = true, so this handler runs even after the ComboBox or its
              // template has marked the mouse-down handled.
              combo.AddHandler(ComboBox.PreviewMouseDownEvent, new MouseButtonEventHandler(WPFCComboBox.OnPreviewMouseDown), true);
              combo.PreviewKeyDown += new KeyEventHandler(WPFCComboBox.OnPreviewKeyDown);
              combo.DropDownOpened += new EventHandler(WPFCComboBox.OnDropDownOpened);
              combo.DropDownClosed += new EventHandler(WPFCComboBox.OnDropDownClosed);
              combo.GotMouseCapture += new MouseEventHandler(WPFCComboBox.OnGotMouseCapture);
              // Only editable, writable combos get TextChanged, which bubbles up from the inner
              // text box.
              if (combo.IsEditable && !combo.IsReadOnly)
                combo.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(WPFCComboBox.OnTextChanged));
              // Only items that are ComboBoxItem instances when this runs get the mouse-up
              // handler; plain data items and items added later get none.
              foreach(object item in combo.Items)
              {
                if (item.GetType() == typeof(ComboBoxItem))
                  (item as ComboBoxItem).AddHandler(ComboBoxItem.PreviewMouseUpEvent, new RoutedEventHandler(WPFCComboBox.ComboBoxItem_MouseUp), true);
              }
              // Replacing the Style discards any existing one; while the combo is disabled, its
              // text uses the system gray-text brush.
              Trigger trigger = new Trigger();
              trigger.Property = ComboBox.IsEnabledProperty;
              trigger.Value = false;
              Setter foregroundSetter = new Setter(Control.ForegroundProperty, System.Windows.SystemColors.GrayTextBrush);
              trigger.Setters.Add(foregroundSetter);
              Style style = new Style(typeof(ComboBox));
              style.Triggers.Add(trigger);
              combo.SetValue(FrameworkElement.StyleProperty, style);
            }
          } else if (control.GetType() == typeof(ListView)) {
            ListView listView = control as ListView;
            if (listView != null) {
              listView.SelectionChanged += new SelectionChangedEventHandler(WPFCListView.OnSelectionChanged);
              listView.AddHandler(ListView.PreviewMouseDownEvent, new MouseButtonEventHandler(WPFCListView.OnPreviewMouseDown), true);
              listView.AddHandler(ListView.MouseDownEvent, new MouseButtonEventHandler(WPFCListView.OnMouseDown), true);
              listView.AddHandler(ListView.MouseUpEvent, new MouseButtonEventHandler(WPFCListView.OnMouseUp), true);
              listView.PreviewKeyDown += new KeyEventHandler(WPFCListView.OnPreviewKeyDown);
              listView.Loaded += WPFCListView.OnListViewLoaded;
              listView.GotKeyboardFocus += new KeyboardFocusChangedEventHandler(WPFCListView.OnGotKeyboardFocus);
              listView.SizeChanged += new SizeChangedEventHandler(WPFCListView.OnSizeChanged);
              // Click bubbles from every ButtonBase inside the list, including column headers, so
              // OnColumnHeaderClick receives all of them.
              listView.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(WPFCListView.OnColumnHeaderClick));
              // Layout rounding and nearest-neighbour scaling keep row edges and bitmaps on whole
              // pixels.
              listView.UseLayoutRounding = true;
              listView.SetValue(RenderOptions.BitmapScalingModeProperty, BitmapScalingMode.NearestNeighbor);
            }
          } else if (control.GetType() == typeof(Image)) {
            // To resolve high-dpi issue
            WPFCHelper.SetImageObjectWithImage(control as Image);
          } else if (control.GetType() == typeof(ListBox)) {
            ListBox listBox = control as ListBox;
            if (listBox != null) {
              listBox.SelectionChanged += new SelectionChangedEventHandler(WPFCListBox.OnSelectionChanged);
              listBox.AddHandler(Control.MouseDoubleClickEvent, new MouseButtonEventHandler(WPFCListBox.OnMouseDoubleClick), true);
            }
          }
          // Recurses into every FrameworkElement, including the types handled above, so nested
          // panels and templated content are initialised too.
          InitializeControls(control);
        }
      }

      // The list is local to this call, so only password boxes that are direct logical children of
      // obj are wrapped here. Each is moved into a new Grid that takes over its margin, alignment
      // and size and paints the window background behind it.
      if (passwordList != null) {
        // Bridging to align the top & left of password-field
        foreach(PasswordBox passwordBox in passwordList) {
          Grid grid = WPFCHelper.FindVisualParent(passwordBox, typeof(Grid)) as Grid;
          // The "PhantomGrid" tag marks wrapper grids, so a box whose nearest Grid is already a
          // wrapper is left alone.
          if (grid != null && grid.Tag != "PhantomGrid") {
            Grid newParentGrid = new Grid();
            newParentGrid.Tag = "PhantomGrid";
            newParentGrid.Margin = passwordBox.Margin;
            newParentGrid.HorizontalAlignment = passwordBox.HorizontalAlignment;
            newParentGrid.VerticalAlignment = passwordBox.VerticalAlignment;
            newParentGrid.Height = passwordBox.Height;
            newParentGrid.Width = passwordBox.Width;
            newParentGrid.Background = System.Windows.SystemColors.WindowBrush;

            // The box now fills its wrapper, which holds the original margin and alignment; it
            // goes back in at the same child index to keep its position in the order.
            passwordBox.Margin = new Thickness(0, 0, 0, 0);
            passwordBox.HorizontalAlignment = HorizontalAlignment.Stretch;
            passwordBox.VerticalAlignment = VerticalAlignment.Stretch;
            int oldIndex = grid.Children.IndexOf(passwordBox);
            grid.Children.Remove(passwordBox);
            grid.Children.Insert(oldIndex, newParentGrid);
            newParentGrid.Children.Add(passwordBox);

            // Might need to use framework's visibility to manipulate
            // In case of specifying visibility from the framework with transparent color
            System.Windows.Data.Binding bindObject = new System.Windows.Data.Binding();
            // Binding the wrapper's Visibility to the password box hides or collapses the
            // wrapper's background whenever the box itself is hidden.
            bindObject.Source = passwordBox;
            bindObject.Path = new PropertyPath(Grid.VisibilityProperty);
            newParentGrid.SetBinding(Grid.VisibilityProperty, bindObject);
          }
        }
      }
    }

    /// <summary>
    /// Gives an element with a nonzero ID and no live native window a hidden STATIC child of
    /// hNativeParent whose control ID is the element's ID, stored in the element's WPFCTag.
    /// </summary>
    private unsafe void CreateNativeControlHwnd(FrameworkElement element, HWND__* hNativeParent) {
      WPFCTag tag = element.Tag as WPFCTag;
      if (tag != null && tag.GetID() != 0 && (tag.GetHwnd() == null || NativeMethods.IsWindow(tag.GetHwnd()) == 0))
        tag.SetHwnd(NativeMethods.CreateHiddenChild(hNativeParent, tag.GetID()));
    }

    /// <summary>
    /// Destroys the element's native window if it has one; elements without a handle are skipped.
    /// </summary>
    private unsafe void DestroyNativeControlHwnd(FrameworkElement element, HWND__* hNativeParent) {
      HWND__* elementHwnd = WPFCHelper.GetObjectHwnd(element);
      if (elementHwnd != null)
        NativeMethods.DestroyWindow(elementHwnd);
    }

    #endregion

    #region Window and Controller Events

    /// <summary>
    /// WPFEngine Event Controller
    /// Will be catch the events and distribute to control each ones...
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e) {
      // MinWidth/MinHeight still at their defaults (below 1) are raised to the first laid-out
      // size, so the user cannot shrink the window below it.
      if (this.ActualWidth > 0 && this.MinWidth < 1)
        this.MinWidth = this.ActualWidth;
      if (this.ActualHeight > 0 && this.MinHeight < 1)
        this.MinHeight = this.ActualHeight;
      // Sent rather than posted, so the native side handles WM_SHOWWINDOW (wParam 1) before
      // loading continues.
      this.DispatchMessage(WM_SHOWWINDOW, 1, 0, false, null);

      // If the window was not moved or resized, center it on its owner.
      if (!this.mMovedAndResized) {
        // Clearing Left/Top and choosing CenterOwner replace any position that MoveAndResize did
        // not set.
        this.ClearValue(System.Windows.Window.LeftProperty);
        this.ClearValue(System.Windows.Window.TopProperty);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
      }

      // From here on, user closes are cancelled and forwarded, and CloseWindow is allowed to call
      // Close().
      mCloseByCommand = true;
      IsOpen = true;
    }

    private void OnKeyDown(object sender, System.Windows.Input.KeyEventArgs e) {
      // A registered accelerator key posts its command as WM_COMMAND and is not handled further.
      Key key = (e.Key == Key.System) ? e.SystemKey : e.Key;
      int cmd;
      unsafe {
        cmd = GetAcceleratorCmd(GetDelegateHwnd(), GetCurrentModifier(), key);
      }
      if (cmd != 0) {
        this.DispatchMessage(WM_COMMAND, (uint) cmd, 0, true, null);
        e.Handled = true;
      }
    }

    /// <summary>
    /// Posts WM_COMMAND TCN_SELCHANGE with the new index for the tab control's own selection
    /// changes only, not for selectors inside its tabs.
    /// </summary>
    private void OnTabSelectionChanged(object sender, SelectionChangedEventArgs e) {
      if (e.OriginalSource == mTabControl)
        WPFCHelper.PostCommand(mTabControl, TCN_SELCHANGE, mTabControl.SelectedIndex);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    private bool ButtonWithProperty(Button btn, string propName) {
      // Only the names "IsDefault" and "IsCancel" are recognised; a null button or any other name
      // gives false.
      if (btn != null) {
        if (propName =="IsDefault" && btn.IsDefault)
          return true;
        else if (propName == "IsCancel" && btn.IsCancel)
          return true;
      }
      return false;
    }

    private int GetCurrentModifier() {
      // Combines ModifierKeys bits from the live key state, with either left or right key
      // counting: Alt 1, Control 2, Shift 4, Windows 8. Ctrl+Alt held gives 3.
      int modifier = (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl) ? (int) ModifierKeys.Control : 0);
      modifier |= (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt) ? (int) ModifierKeys.Alt : 0);
      modifier |= (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift) ? (int) ModifierKeys.Shift : 0);
      modifier |= (Keyboard.IsKeyDown(Key.LWin) || Keyboard.IsKeyDown(Key.RWin) ? (int) ModifierKeys.Windows : 0);
      return modifier;
    }

    private unsafe int GetAcceleratorCmd(HWND__* hwnd, int modifier, Key key) {
      // Linear scan that requires an exact match of key, window handle and full modifier set. The
      // first registration found wins, and 0 means no match, so a command ID of 0 cannot be told
      // apart from no match.
      for(int idx = 0; idx < this.mAccKeys.Count; ++idx)
      {
        RegisteredAcceleratorKey acckey = this.mAccKeys[idx];
        if (acckey.mAcceleratorKey == key && acckey.mHwnd == hwnd && acckey.mModifierKey == modifier)
          return acckey.mCommandID;
      }
      return 0;
    }

    #endregion

    #endregion
  }
}
