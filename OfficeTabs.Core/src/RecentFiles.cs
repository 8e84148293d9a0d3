namespace OfficeTabs.Core;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

/// <summary>Recent-files list building.</summary>
public static class RecentFiles
{
    /// <summary>Recently opened files, newest first.
    ///
    /// <paramref name="own"/> merges over <paramref name="seeds"/> by the more
    /// recent time (an own touch adds entries or freshens seed ones; seeds
    /// absent from own stay).
    ///
    /// With <paramref name="app"/> set, entries are matched by its extensions.
    /// Otherwise, with <paramref name="appKey"/> set, seed entries stay and own
    /// entries are kept when <paramref name="apps"/> records that app as the
    /// opener. Entries are filtered by <paramref name="query"/> and
    /// <paramref name="exists"/>.</summary>
    public static List<string> List(Dictionary<string, double> own, Dictionary<string, double> seeds,
        string query, Func<string, bool> exists, OfficeApp? app = null,
        string? appKey = null, Dictionary<string, string>? apps = null)
    {
        // Case-insensitive so paths differing only in case merge into one entry; own is keyed
        // however its caller built it.
        var merged = new Dictionary<string, double>(seeds, StringComparer.OrdinalIgnoreCase);
        foreach (var (path, time) in own)
            merged[path] = Math.Max(time, merged.TryGetValue(path, out var seed) ? seed : 0);
        // Trimmed; an all-space query matches everything.
        string q = query.Trim();
        // The app filter wins over appKey. Seed-membership is checked against seeds, not merged,
        // so own-only entries need an apps record naming appKey.
        return merged
            .Where(kv => app != null
                ? app.Extensions.Contains(Path.GetExtension(kv.Key).TrimStart('.'))
                : (appKey == null || seeds.ContainsKey(kv.Key)
                    || (apps != null && apps.TryGetValue(kv.Key, out var who) && who == appKey)))
            .Where(kv => q.Length == 0 || kv.Key.Contains(q, StringComparison.OrdinalIgnoreCase))
            .Where(kv => exists(kv.Key))
            .OrderByDescending(kv => kv.Value)
            .Select(kv => kv.Key)
            .ToList();
    }
}
