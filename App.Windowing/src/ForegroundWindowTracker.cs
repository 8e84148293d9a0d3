/*
 * Keeps a tab list of the top-level windows belonging to whichever application owns the foreground
 * window, and moves, sizes, minimizes, closes and activates those windows on request. InstallHook
 * registers one WinEvent callback; OnWinEvent filters events to the tracked windows or processes
 * and calls ScheduleRefresh, which coalesces bursts into a single dispatcher call to Refresh.
 * Refresh rebuilds trackedWindows, CurrentApp and SelectedWindow together and reports them through
 * the windowChanged subscribers. The window-manipulation methods act on the native window and then
 * either schedule a refresh or refresh the single entry they changed.
 */
using System.Windows.Threading;
using Localization;

using Log = OfficeTabs.Core.Log;
using OfficeApp = OfficeTabs.Core.OfficeApp;
using TrackedApp = OfficeTabs.Core.TrackedApp;

namespace App.Windowing;

/// <summary>
/// Maintains a single tab strip across matching Office windows.
/// </summary>
internal sealed class ForegroundWindowTracker
{
    private const uint EVENT_SYSTEM_FOREGROUND = 0x0003;
    private const uint EVENT_SYSTEM_MINIMIZESTART = 0x0016;
    private const uint EVENT_SYSTEM_MINIMIZEEND = 0x0017;
    private const uint EVENT_OBJECT_CREATE = 0x8000;
    private const uint EVENT_OBJECT_DESTROY = 0x8001;
    private const uint EVENT_OBJECT_SHOW = 0x8002;
    private const uint EVENT_OBJECT_HIDE = 0x8003;
    private const uint EVENT_OBJECT_LOCATIONCHANGE = 0x800B;
    private const uint EVENT_OBJECT_NAMECHANGE = 0x800C;
    private const uint WINEVENT_SKIPOWNPROCESS = 0x0002;
    private const uint GA_ROOT = 2;
    private const uint GW_OWNER = 4;
    private const int GWL_STYLE = -16;
    private const int GWL_EXSTYLE = -20;

    /// <summary>
    /// Read once when the type is initialized, so changing the environment variable later has no
    /// effect on a running process.
    /// </summary>
    public static readonly bool DebugLogging = Environment.GetEnvironmentVariable(StringTable.GetText209()) == StringTable.GetText88();
    /// <summary>
    /// Class names rejected by IsTopLevelAppWindow, which is only consulted for applications that
    /// are not Office apps.
    /// </summary>
    private static readonly HashSet<string> excludedClassNames = new() { StringTable.GetText210(), StringTable.GetText211(), StringTable.GetText212(), StringTable.GetText213(), StringTable.GetText214() };
    /// <summary>
    /// Defaults to accepting every app, so tabs appear for any foreground application until
    /// SetAppFilter narrows it.
    /// </summary>
    private Func<TrackedApp, bool> appFilter = app => true;
    /// <summary>
    /// Captured on the constructing thread; ScheduleRefresh queues every refresh onto it, so the
    /// tracker must be created on the thread that runs the UI message loop.
    /// </summary>
    private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
    /// <summary>
    /// Cache keyed by process id; GetProcessName clears it wholesale once it holds more than 256
    /// entries.
    /// </summary>
    private readonly Dictionary<uint, string> processNames = [];
    /// <summary>
    /// Keyed by process name with case-insensitive comparison, so every process sharing a name
    /// shares one cached description.
    /// </summary>
    private readonly Dictionary<string, string> processDescriptions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Refresh replaces this list with a new one, while MoveToIndex reorders it in place and passes
    /// the same instance to subscribers.
    /// </summary>
    private List<WindowEntry> trackedWindows = [];
    private Action<TrackedApp?, IReadOnlyList<WindowEntry>, WindowEntry?>? windowChanged;
    /// <summary>
    /// Held in a field so the delegate handed to native code stays reachable for as long as the
    /// hook is installed.
    /// </summary>
    private NativeMethods.WinEventProc? winEventProc;
    /// <summary>
    /// Zero means no hook is installed.
    /// </summary>
    private nint hookHandle;
    /// <summary>
    /// True from the moment a refresh is queued until OnRefreshScheduled starts running it.
    /// </summary>
    private bool refreshPending;

    /// <summary>
    /// Gets the predicate used to decide which tracked apps should show tabs.
    /// </summary>
    public Func<TrackedApp, bool> GetAppFilter() => appFilter;

    /// <summary>
    /// Sets the predicate used to decide which tracked apps should show tabs.
    /// </summary>
    public void SetAppFilter(Func<TrackedApp, bool> filter) => appFilter = filter;

    /// <summary>
    /// Gets the currently selected tracked application.
    /// </summary>
    public TrackedApp? CurrentApp { get; private set; }

    /// <summary>
    /// Gets the visible window references in tab order.
    /// </summary>
    public IReadOnlyList<WindowEntry> GetTrackedWindows() => trackedWindows;

    /// <summary>
    /// Gets the selected window reference.
    /// </summary>
    public WindowEntry? SelectedWindow { get; private set; }

    /// <summary>
    /// Subscribes to changes of the active app, tab order, or selected window.
    /// </summary>
    public void AddWindowChanged(Action<TrackedApp?, IReadOnlyList<WindowEntry>, WindowEntry?> handler) => windowChanged += handler;

    /// <summary>
    /// Unsubscribes from changes of the active app, tab order, or selected window.
    /// </summary>
    public void RemoveWindowChanged(Action<TrackedApp?, IReadOnlyList<WindowEntry>, WindowEntry?> handler) => windowChanged -= handler;

    /// <summary>
    /// Installs foreground and location hooks.
    /// </summary>
    public void InstallHook()
    {
        winEventProc = OnWinEvent;
        // The range covers every event code from foreground change up to name change, so
        // OnWinEvent must discard the ones it does not handle. Events raised by this process are
        // skipped.
        hookHandle = NativeMethods.SetWinEventHook(EVENT_SYSTEM_FOREGROUND, EVENT_OBJECT_NAMECHANGE, nint.Zero, winEventProc, 0, 0, WINEVENT_SKIPOWNPROCESS);
        if (hookHandle == 0)
        {
            Log.Write(StringTable.GetText198());
        }
        // Runs even when hook installation failed, so the tab state still reflects the current
        // foreground window once.
        Refresh();
    }

    /// <summary>
    /// Removes installed hooks.
    /// </summary>
    public void UninstallHook()
    {
        if (hookHandle != 0)
        {
            NativeMethods.UnhookWinEvent(hookHandle);
        }

        hookHandle = 0;
    }

    private void OnWinEvent(nint hook, uint eventType, nint hwnd, int idObject, int idChild, uint eventThread, uint eventTime)
    {
        // Nonzero object or child ids describe a part of a window, such as a caret or scroll bar,
        // rather than the window itself.
        if (idObject != 0 || idChild != 0)
        {
            return;
        }

        switch (eventType)
        {
            case EVENT_SYSTEM_FOREGROUND:
            case EVENT_SYSTEM_MINIMIZESTART:
            case EVENT_SYSTEM_MINIMIZEEND:
            case EVENT_OBJECT_CREATE:
            case EVENT_OBJECT_DESTROY:
            case EVENT_OBJECT_SHOW:
            case EVENT_OBJECT_HIDE:
                // Foreground changes always trigger a rescan. Lifecycle events from other windows
                // count only when the handle is already a tab or belongs to a process that owns a
                // tab, so a newly created window of the tracked app is picked up.
                if (eventType == EVENT_SYSTEM_FOREGROUND || IsTrackedHandle(hwnd) || IsTrackedProcess(hwnd))
                {
                    ScheduleRefresh();
                }
                break;
            case EVENT_OBJECT_LOCATIONCHANGE:
            case EVENT_OBJECT_NAMECHANGE:
                // Moves and title changes happen very often, so they are only followed for windows
                // that are already tabs.
                if (IsTrackedHandle(hwnd))
                {
                    ScheduleRefresh();
                }
                break;
        }
    }

    private bool IsTrackedHandle(nint hwnd) => trackedWindows.Any(window => window.Handle() == hwnd);

    private bool IsTrackedProcess(nint hwnd)
    {
        // While no app is selected, Refresh has also emptied trackedWindows, so no process can
        // match.
        if (CurrentApp is null)
        {
            return false;
        }

        NativeMethods.GetWindowThreadProcessId(hwnd, out uint processId);
        // A window that no longer exists yields process id 0, which is rejected here.
        return processId != 0 && trackedWindows.Any(window => window.ProcessId() == processId);
    }

    private string GetProcessName(uint processId)
    {
        if (processNames.TryGetValue(processId, out string? name))
        {
            return name;
        }

        try
        {
            name = System.Diagnostics.Process.GetProcessById((int)processId).ProcessName;
        }
        catch
        {
            // The fallback text is cached like a real name, so a failed lookup is not retried for
            // that id until the cache is cleared.
            name = StringTable.GetText66();
        }

        if (processNames.Count > 256)
        {
            processNames.Clear();
        }

        processNames[processId] = name;
        return name;
    }

    private string GetProcessDescription(uint processId, string processName)
    {
        if (processDescriptions.TryGetValue(processName, out string? description))
        {
            return description;
        }

        try
        {
            description = System.Diagnostics.Process.GetProcessById((int)processId).MainModule?.FileVersionInfo.FileDescription;
        }
        catch
        {
            description = null;
        }

        // A missing or blank file description falls back to the process name, so the result is
        // never null.
        description = string.IsNullOrWhiteSpace(description) ? processName : description;
        processDescriptions[processName] = description;
        return description;
    }

    private static bool IsTopLevelAppWindow(nint hwnd)
    {
        long style = NativeMethods.GetWindowLongPtr(hwnd, GWL_STYLE).ToInt64();
        long exStyle = NativeMethods.GetWindowLongPtr(hwnd, GWL_EXSTYLE).ToInt64();
        // Both bits of the 0xC00000 style mask must be set, and any window with the 0x80
        // extended-style bit is rejected.
        if ((style & 0xC00000) != 0xC00000 || (exStyle & 0x80) != 0)
        {
            return false;
        }

        return !excludedClassNames.Contains(NativeMethods.GetWindowClassName(hwnd));
    }

    /// <summary>
    /// Queues a recomputation of tracked windows on the dispatcher.
    /// </summary>
    public void ScheduleRefresh()
    {
        // Further calls before the queued refresh runs are dropped, so a burst of events produces
        // one Refresh.
        if (refreshPending)
        {
            return;
        }

        refreshPending = true;
        dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(OnRefreshScheduled));
    }

    /// <summary>
    /// Recomputes tracked windows and selects the matching tab state.
    /// </summary>
    public void Refresh()
    {
        // The root ancestor is used so a focused child window resolves to its top-level window,
        // matching the handles collected by EnumWindows.
        nint foregroundHandle = NativeMethods.GetAncestor(NativeMethods.GetForegroundWindow(), GA_ROOT);
        NativeMethods.GetWindowThreadProcessId(foregroundHandle, out uint processId);

        // Prevent the panel itself from triggering a rescan
        if (processId == Environment.ProcessId)
        {
            return;
        }

        string processName = processId == 0 ? StringTable.GetText66() : GetProcessName(processId);
        // Known Office executables map to an OfficeApp; any other process becomes a generic
        // TrackedApp with a lowercased key and its file description.
        OfficeApp? officeApp = processName.Length == 0 ? null : OfficeApp.FromProcessName(processName);
        TrackedApp? trackedApp = officeApp is not null ? TrackedApp.From(officeApp)
            : processName.Length == 0 ? null : new TrackedApp(processName.ToLowerInvariant(), GetProcessDescription(processId, processName), null);
        if (trackedApp is null || !GetAppFilter()(trackedApp))
        {
            if (DebugLogging)
            {
                Log.Write($"{StringTable.GetText199()}{foregroundHandle}{StringTable.GetText200()}{processId}{StringTable.GetText201()}{processName}{StringTable.GetText202()}");
            }

            // With no app, or a filtered-out app, all state is cleared and subscribers receive
            // null, an empty list and no selection.
            CurrentApp = null;
            trackedWindows = [];
            SelectedWindow = null;
            windowChanged?.Invoke(null, trackedWindows, null);
            return;
        }

        var processIds = new HashSet<uint>();
        try
        {
            // Collects every process with the same name, so windows spread across several
            // instances of one application share a single tab strip.
            foreach (System.Diagnostics.Process item in System.Diagnostics.Process.GetProcessesByName(officeApp?.ProcessName ?? processName))
            {
                processIds.Add((uint)item.Id);
            }
        }
        catch
        {
        }

        // Added after the lookup so the foreground process is still included when enumeration
        // throws or misses it.
        processIds.Add(processId);

        // Reusing the previous entry objects keeps tab identity stable across refreshes. Handles
        // are unique keys because EnumWindows reports each window once.
        Dictionary<nint, WindowEntry> existingByHandle = trackedWindows.ToDictionary(window => window.Handle());
        var candidates = new List<WindowEntry>();

        // Walk top-level desktop windows in Z-order.
        NativeMethods.EnumWindows((hWnd, _) =>
        {
            NativeMethods.GetWindowThreadProcessId(hWnd, out uint windowProcessId);
            // Windows of other processes, hidden windows and owned windows such as dialogs never
            // become tabs.
            if (!processIds.Contains(windowProcessId) || !NativeMethods.IsWindowVisible(hWnd) || NativeMethods.GetWindow(hWnd, GW_OWNER) != nint.Zero)
            {
                return true;
            }

            // Office apps are matched by their main window class; other apps fall back to the
            // caption and class heuristics of IsTopLevelAppWindow.
            if (officeApp is not null ? NativeMethods.GetWindowClassName(hWnd) != officeApp.WindowClass : !IsTopLevelAppWindow(hWnd))
            {
                return true;
            }

            WindowEntry entry = existingByHandle.TryGetValue(hWnd, out WindowEntry? existing) ? existing : new WindowEntry(hWnd, trackedApp, windowProcessId);
            entry.Refresh();
            // Untitled windows and windows narrower than 200 pixels are skipped.
            if (entry.Title().Length == 0 || entry.Bounds().Width() < 200)
            {
                return true;
            }

            candidates.Add(entry);
            return true;
        }, nint.Zero);

        // Surviving tabs keep their previous order and new windows are appended in Z-order.
        // Example: previous tabs A, B and candidates found as C, B, A give A, B, C.
        List<WindowEntry> orderedCandidates = trackedWindows.Where(candidates.Contains).ToList();
        orderedCandidates.AddRange(candidates.Where(candidate => !orderedCandidates.Contains(candidate)));

        CurrentApp = trackedApp;
        trackedWindows = orderedCandidates;
        // The foreground window is preferred. Otherwise the first visible entry is chosen, so
        // SelectedWindow is null only when no tab is visible.
        SelectedWindow = orderedCandidates.FirstOrDefault(window => window.Handle() == foregroundHandle) ?? orderedCandidates.FirstOrDefault(window => window.IsVisible());
        if (DebugLogging)
        {
            Log.Write($"{StringTable.GetText203()}{trackedApp.Key}{StringTable.GetText13()}{orderedCandidates.Count}{StringTable.GetText204()}{SelectedWindow?.Title()}{StringTable.GetText145()}{SelectedWindow?.Bounds()}{StringTable.GetText205()}{SelectedWindow?.IsVisible()}{StringTable.GetText206()}{SelectedWindow?.IsMaximized()}");
        }

        windowChanged?.Invoke(trackedApp, orderedCandidates, SelectedWindow);
    }

    /// <summary>
    /// Activates a window, optionally placing it like another window first.
    /// </summary>
    public void ArrangeWindow(WindowEntry window, WindowEntry? alignTo = null)
    {
        if (alignTo is not null && alignTo.Handle() != window.Handle())
        {
            // When the reference window is minimized, the target is shown with command 3 instead
            // of copying a minimized rectangle.
            if (alignTo.IsMinimized())
            {
                NativeMethods.ShowWindow(window.Handle(), 3);
            }
            else
            {
                // Both rectangles are raw outer bounds, so the target takes exactly the reference
                // window's outer position and size.
                NativeMethods.GetWindowRect(alignTo.Handle(), out NativeMethods.Rect alignBounds);
                if (NativeMethods.IsIconic(window.Handle()) || NativeMethods.IsZoomed(window.Handle()))
                {
                    NativeMethods.ShowWindow(window.Handle(), 9);
                }

                NativeMethods.SetWindowPos(window.Handle(), nint.Zero, alignBounds.Left, alignBounds.Top, alignBounds.Width(), alignBounds.Height(), 20u);
            }
        }

        // Checked again after alignment because the target may still be minimized, including when
        // alignTo is null or the same window.
        if (NativeMethods.IsIconic(window.Handle()))
        {
            NativeMethods.ShowWindow(window.Handle(), 9);
        }

        NativeMethods.ActivateWindow(window.Handle());
        // Activation also raises a foreground event; the pending flag makes both requests collapse
        // into one refresh.
        ScheduleRefresh();
    }

    /// <summary>
    /// Moves a window to the requested position in tab order.
    /// </summary>
    public void MoveToIndex(WindowEntry window, int targetIndex)
    {
        int index = trackedWindows.IndexOf(window);
        // Windows not in the list are ignored and subscribers are not notified.
        if (index >= 0)
        {
            trackedWindows.RemoveAt(index);
            // The index is clamped after removal. Example: moving A to index 5 in A, B, C leaves
            // B, C with count 2, so A is inserted at 2 giving B, C, A.
            trackedWindows.Insert(Math.Clamp(targetIndex, 0, trackedWindows.Count), window);
            Log.Write(StringTable.GetText207() + string.Join(StringTable.GetText208(), trackedWindows.Select(a => a.Title())));
            // Only the tab order changes, not the desktop Z-order, and the next Refresh keeps this
            // order because it preserves the previous sequence.
            windowChanged?.Invoke(CurrentApp, trackedWindows, SelectedWindow);
        }
    }

    /// <summary>
    /// Moves a window so its visible frame starts at the given point without changing its size.
    /// </summary>
    public void OffsetWindow(WindowEntry window, int x, int y)
    {
        NativeMethods.GetWindowRect(window.Handle(), out NativeMethods.Rect rawWindowBounds);
        NativeMethods.Rect systemWindowBounds = NativeMethods.GetExtendedFrameBounds(window.Handle());
        // The extended frame bounds can start inside the raw rectangle because of the invisible
        // border, so the requested point is shifted by that inset. Example: raw left 100 and frame
        // left 107 give inset 7, so x = 0 places the raw left at -7.
        NativeMethods.SetWindowPos(window.Handle(), nint.Zero, x - (systemWindowBounds.Left - rawWindowBounds.Left), y - (systemWindowBounds.Top - rawWindowBounds.Top), 0, 0, 21u);
        window.Refresh();
    }

    /// <summary>
    /// Minimizes a window through the system command path.
    /// </summary>
    public void MinimizeWindow(WindowEntry window)
    {
        // Posted rather than sent, so the window minimizes asynchronously and the scheduled
        // refresh may run before it does.
        NativeMethods.PostMessage(window.Handle(), 274u, 61472, nint.Zero);
        ScheduleRefresh();
    }

    /// <summary>
    /// Restores a window into the requested outer bounds.
    /// </summary>
    public void ApplyBounds(WindowEntry window, NativeMethods.Rect target)
    {
        if (NativeMethods.IsZoomed(window.Handle()))
        {
            // Measurements are taken after this call so the insets belong to the state that
            // SetWindowPos will then position.
            NativeMethods.ShowWindow(window.Handle(), 9);
        }

        NativeMethods.GetWindowRect(window.Handle(), out NativeMethods.Rect rawWindowBounds);
        NativeMethods.Rect systemWindowBounds = NativeMethods.GetExtendedFrameBounds(window.Handle());
        int x = target.Left - (systemWindowBounds.Left - rawWindowBounds.Left);
        int y = target.Top - (systemWindowBounds.Top - rawWindowBounds.Top);
        // The target is treated as the visible frame and widened by the invisible borders.
        // Example: raw width 800 and frame width 786 add 14, so a target width of 1000 gives cx =
        // 1014.
        int cx = target.Width() + (rawWindowBounds.Width() - systemWindowBounds.Width());
        int cy = target.Height() + (rawWindowBounds.Height() - systemWindowBounds.Height());
        NativeMethods.SetWindowPos(window.Handle(), nint.Zero, x, y, cx, cy, 20u);
        window.Refresh();
    }

    /// <summary>
    /// Asks a window to close.
    /// </summary>
    public void CloseWindow(WindowEntry window)
    {
        // The window may prompt or refuse; the tab disappears only when a later refresh no longer
        // finds it.
        NativeMethods.PostMessage(window.Handle(), 16u, nint.Zero, nint.Zero);
        ScheduleRefresh();
    }

    private void OnRefreshScheduled()
    {
        // Cleared before Refresh runs, so events raised during the refresh can queue another one.
        refreshPending = false;
        Refresh();
    }
}
