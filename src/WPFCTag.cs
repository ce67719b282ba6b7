/*
 * The Tag that InitializeControls and InitializeWindow give every element: the control ID, style
 * bits and label target read from the element's earlier Tag, plus user data and the element's
 * native child window.
 */
using System;
using System.Globalization;
using System.Windows;

namespace WPFC {
  public unsafe class WPFCTag {
    int mID;
    uint mStyle;
    string mLabelTargetName;
    object mUserData;
    HWND__* mHwnd;

    /// <summary>
    /// Reads the element's earlier Tag as "ID[,STYLE[,LABELTARGETNAME]]". A missing or non-numeric
    /// ID or STYLE is 0 and a missing or empty name is null, so "PhantomGrid" or no Tag gives ID 0.
    /// </summary>
    public WPFCTag(FrameworkElement element) {
      string[] parts = Convert.ToString(element.Tag, CultureInfo.InvariantCulture).Split(',');
      int.TryParse(parts[0], out mID);
      if (parts.Length > 1)
        uint.TryParse(parts[1], out mStyle);
      if (parts.Length > 2 && parts[2].Trim().Length > 0)
        mLabelTargetName = parts[2].Trim();
    }

    /// <summary>
    /// The control ID that WPFCWindow.GetObject(int) matches and that notifications carry.
    /// </summary>
    public int GetID() {
      return mID;
    }

    public uint GetStyle() {
      return mStyle;
    }

    /// <summary>
    /// The Name of the element that a Label labels, or null.
    /// </summary>
    public string GetLabelTargetName() {
      return mLabelTargetName;
    }

    public object GetUserData() {
      return mUserData;
    }

    public void SetUserData(object userData) {
      mUserData = userData;
    }

    /// <summary>
    /// The native child window that WPFCWindow.CreateNativeControlHwnd made for the element.
    /// </summary>
    public HWND__* GetHwnd() {
      return mHwnd;
    }

    public void SetHwnd(HWND__* hwnd) {
      mHwnd = hwnd;
    }
  }
}
