/*
 * Checks the settings filter, the recent-file cap and how StateStore saves, loads and relocates
 * its JSON state.
 */
using OfficeTabs.Core;
using Xunit;

namespace OfficeTabs.Tests;

public class PersistenceTests
{
    [Fact]
    public void Follows_HidesAnyCaseDisabledFamiliesAndOtherAppsWithoutAllApps()
    {
        var settings = new Settings { AllApps = false, HiddenApps = { "EXCEL" } };
        // With no entry left for word, IsEnabled still reports true.
        settings.Apps.Remove("word");
        settings.Apps["powerpoint"] = false;
        var notepad = new TrackedApp("notepad", "Notepad", null);

        Assert.True(settings.IsEnabled(OfficeApp.Word));
        Assert.True(settings.Follows(TrackedApp.From(OfficeApp.Word)));
        // EXCEL in upper case still hides the excel family.
        Assert.False(settings.Follows(TrackedApp.From(OfficeApp.Excel)));
        Assert.False(settings.Follows(TrackedApp.From(OfficeApp.PowerPoint)));
        // With AllApps off, an app outside the Office families is not followed.
        Assert.False(settings.Follows(notepad));
        settings.AllApps = true;
        Assert.True(settings.Follows(notepad));
    }

    [Fact]
    public void TouchRecent_KeepsNewest300AndDropsTheirApps()
    {
        var state = new AppState();
        // Entries get times 1000 down to 700, so f300 at 700 is the oldest of 301.
        for (int i = 0; i <= 300; i++) state.TouchRecent($"/f{i}.docx", "word", 1000 - i);

        Assert.Equal(300, state.Recent.Count);
        Assert.False(state.Recent.ContainsKey("/f300.docx"));
        Assert.False(state.RecentApp.ContainsKey("/f300.docx"));
        // Its app entry is dropped together with it, leaving the two maps the same size.
        Assert.Equal(300, state.RecentApp.Count);
    }

    [Fact]
    public void StateStore_UpdateSavesIndentedJsonThatANewStoreReads()
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "MTab", "state.json");
        // Update saves to disk, creating the missing MTab folder.
        new StateStore(path).Update(s => s.Tags["/a.docx"] = "red");

        // Keys are written in lower case and indented by two spaces.
        Assert.Contains("\n  \"tags\": {", File.ReadAllText(path).ReplaceLineEndings("\n"));
        Assert.Equal("red", new StateStore(path).State.Tags["/a.docx"]);
    }

    [Fact]
    public void StateStore_CorruptFileGivesDefaultsAndLogs()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        Log.Path = Path.Combine(dir, "test.log");
        File.WriteAllText(Path.Combine(dir, "state.json"), "{ not json");

        var store = new StateStore(Path.Combine(dir, "state.json"));

        Assert.Empty(store.State.Tags);
        // A file that fails to parse gives default state, with AllApps on.
        Assert.True(store.State.Settings.AllApps);
        Assert.Contains("state load failed", File.ReadAllText(Log.Path));
    }

    [Fact]
    public void DefaultPath_MovesLegacyStateForwardOnceAndNeverOverExisting()
    {
        string config = Directory.CreateTempSubdirectory().FullName;
        string? saved = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // The variable is process-wide, so it is restored in finally.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        try
        {
            string legacy = Path.Combine(config, "OfficeTabs", "state.json");
            Directory.CreateDirectory(Path.GetDirectoryName(legacy)!);
            File.WriteAllText(legacy, "old");

            // Reading DefaultPath moves the legacy file as a side effect.
            string path = StateStore.DefaultPath;
            Assert.Equal(Path.Combine(config, "MTab", "state.json"), path);
            Assert.Equal("old", File.ReadAllText(path));
            Assert.False(File.Exists(legacy));

            File.WriteAllText(legacy, "older");
            // Since the new file already exists, the legacy file is left in place and nothing is
            // overwritten.
            Assert.Equal(path, StateStore.DefaultPath);
            Assert.Equal("old", File.ReadAllText(path));
            Assert.True(File.Exists(legacy));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", saved);
        }
    }
}
