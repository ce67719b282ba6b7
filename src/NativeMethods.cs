/*
 * The native side of WPFC: the opaque window type, the host's object for one dialog, and the
 * user32 calls that WPFCWindow makes, in the forms it calls them.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Input;

namespace WPFC {
  /// <summary>
  /// The opaque native window type that HWND__* points at.
  /// </summary>
  public struct HWND__ {
    public int unused;
  }

  /// <summary>
  /// The native host's object for one dialog: a GCHandle (GCHandle.ToIntPtr) of its WPFCWindow.
  /// The host allocates and fills it, and sets mWindow back to zero when it frees the handle.
  /// </summary>
  public struct WPFObject {
    public IntPtr mWindow;
  }

  public delegate void RefreshDelegate();

  /// <summary>
  /// One RegisterAcceleratorKey registration, compared field by field in GetAcceleratorCmd.
  /// </summary>
  public unsafe struct RegisteredAcceleratorKey {
    public int mModifierKey;
    public Key mAcceleratorKey;
    public int mCommandID;
    public HWND__* mHwnd;
  }

  public static unsafe class NativeMethods {
    private const uint GW_OWNER = 4;
    private const uint WS_CHILD = 0x40000000;

    [DllImport("user32.dll")]
    public static extern HWND__* GetParent(HWND__* hWnd);

    [DllImport("user32.dll")]
    public static extern int IsWindow(HWND__* hWnd);

    [DllImport("user32.dll")]
    public static extern int DestroyWindow(HWND__* hWnd);

    [DllImport("user32.dll")]
    public static extern HWND__* GetFocus();

    [DllImport("user32.dll")]
    public static extern HWND__* SetFocus(HWND__* hWnd);

    [DllImport("user32.dll")]
    private static extern HWND__* GetWindow(HWND__* hWnd, uint uCmd);

    [DllImport("user32.dll", EntryPoint = "PostMessageW")]
    private static extern int PostMessage(HWND__* hWnd, uint msg, UIntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", EntryPoint = "SendMessageW")]
    private static extern IntPtr SendMessage(HWND__* hWnd, uint msg, UIntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern HWND__* CreateWindowExW(uint exStyle, string className, string windowName, uint style,
        int x, int y, int width, int height, HWND__* hParent, IntPtr hMenu, IntPtr hInstance, IntPtr param);

    /// <summary>
    /// WPARAM and LPARAM are pointer-sized; lParam is sign-extended as LPARAM is.
    /// </summary>
    public static int PostMessageW(HWND__* hWnd, uint msg, uint wParam, int lParam) {
      return PostMessage(hWnd, msg, new UIntPtr(wParam), new IntPtr(lParam));
    }

    public static int SendMessageW(HWND__* hWnd, uint msg, uint wParam, int lParam) {
      return (int) SendMessage(hWnd, msg, new UIntPtr(wParam), new IntPtr(lParam)).ToInt64();
    }

    /// <summary>
    /// A hidden STATIC child of hParent whose control ID is id.
    /// </summary>
    public static HWND__* CreateHiddenChild(HWND__* hParent, int id) {
      return CreateWindowExW(0, "STATIC", null, WS_CHILD, 0, 0, 0, 0, hParent, new IntPtr(id), IntPtr.Zero, IntPtr.Zero);
    }

    /// <summary>
    /// True when the running Windows is at least major.minor with at least servicePackMajor.
    /// </summary>
    public static bool IsWindowsVersionOrGreater(int major, int minor, int servicePackMajor) {
      Version version = Environment.OSVersion.Version;
      if (version.Major != major)
        return version.Major > major;
      if (version.Minor != minor)
        return version.Minor > minor;
      return version.MajorRevision >= servicePackMajor;
    }

    /// <summary>
    /// Gives native focus away from a closing window: to hNewFocus when it is nonzero, else to the
    /// window's owner.
    /// </summary>
    public static void ReleaseWindowFocus(HWND__* hwnd, int hNewFocus) {
      if (hNewFocus != 0)
        SetFocus((HWND__*) hNewFocus);
      else
        SetFocus(GetWindow(hwnd, GW_OWNER));
    }

    /// <summary>
    /// The window whose GCHandle p holds; null for a null pointer or an empty handle.
    /// </summary>
    public static WPFCWindow GetWindowFromObject(WPFObject* p) {
      if (p == null || p->mWindow == IntPtr.Zero)
        return null;
      return GCHandle.FromIntPtr(p->mWindow).Target as WPFCWindow;
    }
  }
}
