namespace OfficeTabs.Core;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// User settings, stored in the shared state file (MTab/state.json under
/// %APPDATA%). An older copy may exist at the legacy OfficeTabs path; see
/// <see cref="StateStore.DefaultPath"/>.
/// </summary>
public sealed class Settings
{
    [JsonPropertyName("launchAtLogin")] public bool LaunchAtLogin { get; set; } = false;
    /// <summary>
    /// No initializer, so a missing value deserializes to 0.
    /// </summary>
    [JsonPropertyName("autoSaveMinutes")] public int AutoSaveMinutes { get; set; }
    /// <summary>Per-app enable, keyed by <see cref="OfficeApp.Key"/>. Missing
    /// key counts as on (newly added apps tab by default).</summary>
    [JsonPropertyName("apps")] public Dictionary<string, bool> Apps { get; set; }
        = OfficeApp.All.ToDictionary(a => a.Key, _ => true);
    /// <summary>Follow every frontmost app, not just the built-in Office
    /// family. Default on: MTab tabs whatever the user works in.</summary>
    [JsonPropertyName("allApps")] public bool AllApps { get; set; } = true;
    /// <summary>Keys of apps the user has hidden from the tab bar.</summary>
    [JsonPropertyName("hiddenApps")] public List<string> HiddenApps { get; set; } = new List<string>();
    /// <summary>
    /// A missing key in an older state file keeps this default of true, because System.Text.Json
    /// leaves initialized properties alone when absent.
    /// </summary>
    [JsonPropertyName("autoUpdateCheck")] public bool AutoUpdateCheck { get; set; } = true;
    /// <summary>EULA version the user accepted; empty means not accepted.</summary>
    [JsonPropertyName("acceptedEulaVersion")] public string AcceptedEulaVersion { get; set; } = "";

    /// <summary>
    /// Absent keys count as enabled, so families added after the state file was written start on.
    /// </summary>
    public bool IsEnabled(OfficeApp app) =>
        Apps.TryGetValue(app.Key, out var v) ? v : true;

    /// <summary>Whether a tab for this subject should exist: not hidden, and
    /// either its Office family is enabled or, for other apps, all apps are
    /// followed.</summary>
    public bool Follows(TrackedApp app) =>
        !HiddenApps.Contains(app.Key, StringComparer.OrdinalIgnoreCase)
        && (app.Office != null ? IsEnabled(app.Office) : AllApps);
}

/// <summary>The whole content of the state file. <c>RecentApp</c> maps each
/// <c>Recent</c> key to the app that opened it.</summary>
public sealed class AppState
{
    [JsonPropertyName("tags")] public Dictionary<string, string> Tags { get; set; } = new Dictionary<string, string>();
    [JsonPropertyName("groups")] public Dictionary<string, List<string>> Groups { get; set; } = new Dictionary<string, List<string>>();
    [JsonPropertyName("settings")] public Settings Settings { get; set; } = new Settings();
    /// <summary>The app's own recent-opens log: path to unix open time.</summary>
    [JsonPropertyName("recent")] public Dictionary<string, double> Recent { get; set; } = new Dictionary<string, double>();
    [JsonPropertyName("recentApp")] public Dictionary<string, string> RecentApp { get; set; } = new Dictionary<string, string>();

    /// <summary>Record an open. The newest <c>maxRecent</c> paths (300),
    /// by open time, are kept.</summary>
    public void TouchRecent(string path, string? app = null, double? now = null)
    {
        // Unix seconds as a double; callers may pass now to make ordering deterministic.
        Recent[path] = now ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (app != null) RecentApp[path] = app;
        // Pruning runs only past 300, so at most one entry is usually dropped per call.
        const int maxRecent = 300;
        if (Recent.Count > maxRecent)
        {
            // Materialized with ToList before removing, since the dictionary cannot change while
            // OrderBy enumerates it. Equal times drop in unspecified order.
            foreach (var key in Recent.OrderBy(kv => kv.Value).Take(Recent.Count - maxRecent).Select(kv => kv.Key).ToList())
            {
                Recent.Remove(key);
                // Keeps RecentApp in step so it never holds paths Recent has dropped.
                RecentApp.Remove(key);
            }
        }
    }
}
