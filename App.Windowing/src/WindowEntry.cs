using System.Text;
using TrackedApp = OfficeTabs.Core.TrackedApp;

namespace App.Windowing;

/// <summary>
/// One top-level window shown as a tab. The window state is what the last Refresh read.
/// </summary>
internal sealed class WindowEntry
{
    private readonly nint handle;
    private readonly TrackedApp app;
    private readonly uint processId;
    private string title = "";
    private NativeMethods.Rect bounds;
    private bool isVisible;
    private bool isMaximized;
    private bool isMinimized;

    public WindowEntry(nint handle, TrackedApp app, uint processId)
    {
        this.handle = handle;
        this.app = app;
        this.processId = processId;
    }

    /// <summary>
    /// Gets or sets the document path used when COM has none for this window.
    /// </summary>
    public string Tag { get; set; } = "";

    public nint Handle() => handle;

    public TrackedApp App() => app;

    public uint ProcessId() => processId;

    public string Title() => title;

    /// <summary>
    /// Gets the visible frame bounds.
    /// </summary>
    public NativeMethods.Rect Bounds() => bounds;

    /// <summary>
    /// Gets whether the window is shown and not minimized.
    /// </summary>
    public bool IsVisible() => isVisible;

    public bool IsMaximized() => isMaximized;

    public bool IsMinimized() => isMinimized;

    /// <summary>
    /// Reads the title, frame bounds and show state of the window.
    /// </summary>
    public void Refresh()
    {
        var text = new StringBuilder(NativeMethods.GetWindowTextLength(handle) + 1);
        NativeMethods.GetWindowText(handle, text, text.Capacity);
        title = text.ToString();
        bounds = NativeMethods.GetExtendedFrameBounds(handle);
        isMinimized = NativeMethods.IsIconic(handle);
        isMaximized = NativeMethods.IsZoomed(handle);
        isVisible = NativeMethods.IsWindowVisible(handle) && !isMinimized;
    }
}
