using System;
using System.Runtime.InteropServices;

namespace WinSnapper.Helpers;

public static class DisplayScalingHelper
{
    /// <summary>
    /// The window's DPI over 96, so 96 DPI gives 1 and 144 gives 1.5.
    /// </summary>
    public static float GetCurrentDisplayScale(IntPtr hwnd)
    {
        return GetDpiForWindow(hwnd) / 96f;
    }

    [DllImport("user32")]
    private static extern uint GetDpiForWindow(IntPtr hwnd);
}
