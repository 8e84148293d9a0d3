/*
 * Keeps one AppState in memory, read from a JSON file when constructed and written back whole on
 * each save. A missing file gives a fresh state; a failed read or write is logged and never
 * thrown. Callers change state through Update so each change is saved in the same call.
 * DefaultPath picks the file, moving a legacy copy into place first.
 */
namespace OfficeTabs.Core;

using System;
using System.IO;
using System.Text.Json;

/// <summary>Loads and saves the state file as indented JSON.</summary>
public sealed class StateStore
{
    public string Path { get; }
    public AppState State { get; private set; }

    private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { WriteIndented = true };

    public StateStore(string path)
    {
        Path = path;
        try
        {
            // Deserialize returns null for a literal "null" body, so the ?? keeps State non-null.
            State = File.Exists(path)
                ? JsonSerializer.Deserialize<AppState>(File.ReadAllText(path), Options) ?? new AppState()
                : new AppState();
        }
        catch (Exception ex)
        {
            Log.Write("state load failed: " + ex.Message);
            State = new AppState();
        }
    }

    /// <summary>Moves the legacy OfficeTabs file forward once.</summary>
    public static string DefaultPath
    {
        get
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string mtab = System.IO.Path.Combine(appData, "MTab", "state.json");
            string legacy = System.IO.Path.Combine(appData, "OfficeTabs", "state.json");
            // The move runs only when the MTab file is absent, so an existing MTab file is never
            // overwritten by the legacy one.
            if (!File.Exists(mtab) && File.Exists(legacy))
            {
                try
                {
                    Directory.CreateDirectory(System.IO.Path.GetDirectoryName(mtab)!);
                    File.Move(legacy, mtab);
                }
                catch (Exception ex)
                {
                    Log.Write("state migration failed: " + ex.Message);
                    // Returning the legacy path lets the existing state still load after a failed
                    // move.
                    return legacy;
                }
            }
            return mtab;
        }
    }

    public void Update(Action<AppState> change)
    {
        // If change throws, Save is skipped and the exception reaches the caller, but State keeps
        // whatever change already did.
        change(State);
        Save();
    }

    /// <summary>Best-effort: failures are logged, never thrown.</summary>
    public void Save()
    {
        try
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
            // The whole state is rewritten each time, replacing the file's previous content.
            File.WriteAllText(Path, JsonSerializer.Serialize(State, Options));
        }
        catch (Exception ex)
        {
            Log.Write("state save failed: " + ex.Message);
        }
    }
}
