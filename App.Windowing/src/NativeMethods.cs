/*
 * Declares the Win32 and DWM entry points used to watch, list, place and activate top-level
 * windows, plus a few static helpers over them. The helpers hide platform differences:
 * GetWindowLongPtr picks the export that matches the pointer size, GetWindowClassName fills a
 * fixed-size buffer, and GetExtendedFrameBounds asks DWM for the visible frame and falls back to
 * the raw window rect. Rect mirrors the native RECT layout, so the out parameters of GetWindowRect
 * and DwmGetWindowAttribute fill it directly. The class keeps no state.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace App.Windowing;

/// <summary>
/// Win32 calls used to follow and arrange top-level windows.
/// </summary>
internal static class NativeMethods
{
    /// <summary>
    /// Used as the attribute index for DwmGetWindowAttribute. The result is read straight into a
    /// Rect, so that struct's layout must match what this attribute returns.
    /// </summary>
    private const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;

    /// <summary>
    /// Mirrors the native WinEvent callback signature. Native code holds only a function pointer,
    /// so the caller must keep the delegate instance referenced for as long as the hook exists.
    /// </summary>
    public delegate void WinEventProc(nint hook, uint eventType, nint hwnd, int idObject, int idChild, uint eventThread, uint eventTime);

    /// <summary>
    /// Returning true continues the enumeration and returning false stops it.
    /// </summary>
    public delegate bool EnumWindowsProc(nint hWnd, nint lParam);

    /// <summary>
    /// A window rectangle in screen coordinates; Right and Bottom are exclusive.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Rect
    {
        /// <summary>
        /// The field order must stay Left, Top, Right, Bottom, because sequential layout maps it
        /// onto the native RECT.
        /// </summary>
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;

        /// <summary>
        /// Because Right is exclusive, no +1 is needed. For example, Left=10 and Right=110 give a
        /// width of 100.
        /// </summary>
        public readonly int Width() => Right - Left;

        public readonly int Height() => Bottom - Top;
    }

    [DllImport("user32.dll")]
    public static extern nint SetWinEventHook(uint eventMin, uint eventMax, nint hmodWinEventProc, WinEventProc winEventProc, uint idProcess, uint idThread, uint flags);

    [DllImport("user32.dll")]
    public static extern bool UnhookWinEvent(nint hook);

    [DllImport("user32.dll")]
    public static extern bool EnumWindows(EnumWindowsProc callback, nint lParam);

    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);

    [DllImport("user32.dll")]
    public static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    public static extern nint GetAncestor(nint hWnd, uint flags);

    [DllImport("user32.dll")]
    public static extern nint GetWindow(nint hWnd, uint command);

    [DllImport("user32.dll")]
    public static extern bool IsWindowVisible(nint hWnd);

    [DllImport("user32.dll")]
    public static extern bool IsIconic(nint hWnd);

    [DllImport("user32.dll")]
    public static extern bool IsZoomed(nint hWnd);

    [DllImport("user32.dll")]
    public static extern bool ShowWindow(nint hWnd, int command);

    [DllImport("user32.dll")]
    public static extern bool SetWindowPos(nint hWnd, nint insertAfter, int x, int y, int cx, int cy, uint flags);

    /// <summary>
    /// Only queues the message and returns without waiting, so the target window handles it later.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern bool PostMessage(nint hWnd, uint message, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    public static extern bool GetWindowRect(nint hWnd, out Rect rect);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int GetWindowTextLength(nint hWnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int GetWindowText(nint hWnd, StringBuilder text, int maxCount);

    /// <summary>
    /// Private because callers go through ActivateWindow, which drops the bool result.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint hWnd, StringBuilder className, int maxCount);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr64(nint hWnd, int index);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong32(nint hWnd, int index);

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint hWnd, int attribute, out Rect value, int size);

    /// <summary>
    /// GetWindowLongPtr is exported by 64-bit user32 only; 32-bit processes read the same value
    /// through GetWindowLong.
    /// </summary>
    public static nint GetWindowLongPtr(nint hWnd, int index) =>
        nint.Size == 8 ? GetWindowLongPtr64(hWnd, index) : GetWindowLong32(hWnd, index);

    /// <summary>
    /// Window class names are at most 256 characters.
    /// </summary>
    public static string GetWindowClassName(nint hWnd)
    {
        var className = new StringBuilder(256);
        // Passing Capacity as maxCount bounds the write to the buffer, so a longer name is
        // truncated instead of overrunning it.
        GetClassName(hWnd, className, className.Capacity);
        return className.ToString();
    }

    /// <summary>
    /// The visible frame, without the invisible resize border. Falls back to GetWindowRect when
    /// DWM cannot answer.
    /// </summary>
    public static Rect GetExtendedFrameBounds(nint hWnd)
    {
        // A nonzero HRESULT means DWM could not supply the bounds. Marshal.SizeOf gives 16 bytes,
        // the size of the four ints in Rect.
        if (DwmGetWindowAttribute(hWnd, DWMWA_EXTENDED_FRAME_BOUNDS, out Rect bounds, Marshal.SizeOf<Rect>()) != 0)
        {
            // With this fallback the result equals GetWindowRect, so the border offsets that
            // callers compute from the two rects come out as 0.
            GetWindowRect(hWnd, out bounds);
        }

        return bounds;
    }

    /// <summary>
    /// Brings the window to the front and gives it the keyboard focus.
    /// </summary>
    public static void ActivateWindow(nint hWnd) => SetForegroundWindow(hWnd);
}
