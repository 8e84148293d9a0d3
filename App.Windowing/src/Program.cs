using System.IO;
using System.Windows.Threading;
using OfficeTabs.Core;

namespace App.Windowing;

/// <summary>
/// Starts the tab strip once the licence check passes.
/// </summary>
internal static class Program
{
    /// <summary>
    /// With EMAIL, activates by email; with EMAIL KEY, activates with the key; with none, re-checks
    /// the stored licence.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        var store = new StateStore(StateStore.DefaultPath);
        var license = new LicenseManager(Path.GetDirectoryName(store.Path)!);
        string? error = args.Length switch
        {
            0 => null,
            1 => license.ActivateLicense(args[0]).GetAwaiter().GetResult(),
            _ => license.ActivateWithKey(args[1], args[0]).GetAwaiter().GetResult(),
        };
        if (args.Length == 0)
        {
            license.RevalidateAsync().GetAwaiter().GetResult();
        }

        if (error != null)
        {
            Console.Error.WriteLine(error);
        }

        Console.WriteLine(license.DescribeStatus());
        if (!license.HasActiveLicense())
        {
            Console.WriteLine(LicenseManager.ActivationUrl);
            return 1;
        }

        var tracker = new ForegroundWindowTracker();
        tracker.SetAppFilter(store.State.Settings.Follows);
        // One line per change: the tab labels in order, the selected one marked with '*'.
        tracker.AddWindowChanged((app, windows, selected) => Console.WriteLine(string.Join(" | ", windows.Select(window =>
            (window == selected ? "*" : "") + TabLabel.Label(window.Title(), OfficeAppLocator.GetDocumentPath(window))))));
        tracker.InstallHook();
        Dispatcher.Run();
        return 0;
    }
}
