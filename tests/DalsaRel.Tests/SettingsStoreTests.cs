/*
 * Checks SettingsStore.Load and Save against hand-written settings files in the per-test settings
 * folder. Load merges the default preset catalogue into the saved list. It also upgrades lists
 * saved under an older defaultsVersion and sets an unreadable file aside. Save writes JSON that
 * Load reads back with the same values.
 */
using DalsaRel.Core;

namespace DalsaRel.Tests;

/// <summary>Loading settings: new defaults merged, old ones upgraded, a corrupt file set aside.</summary>
public class SettingsStoreTests : TestMedia
{
    /// <summary>
    /// Overwrites the settings.json that TestMedia wrote, so Load sees only this text.
    /// </summary>
    private static void Write(string json) => File.WriteAllText(SettingsStore.FilePath, json);

    private static List<string> Ids(AppSettings s) => s.Presets.Select(p => p.Id).ToList();

    [Fact]
    public void Load_MergesNewDefaultsInPlace_KeepsUsersOwn_AndRemovedStayGone()
    {
        Write("""
            { "language": "en", "defaultsVersion": 4, "removedDefaultPresets": ["gif"],
              "presets": [ { "id": "mp4-h264", "name": "Mine" }, { "id": "my-own", "name": "Own" } ] }
            """);
        var ids = Ids(SettingsStore.Load());

        // New defaults follow the default before them; one whose predecessor is gone goes last.
        Assert.Equal(["mp4-h264", "mp4-hevc", "audio-mp3", "my-own", "rot-right"], ids.Take(5));
        Assert.DoesNotContain("gif", ids);
        // The two saved presets plus every default except gif add up to the catalogue size,
        // because my-own takes the place that gif left.
        Assert.Equal(DefaultPresets.Create().Count, ids.Count);
        // A default that the user renamed keeps the user's name.
        Assert.Equal("Mine", SettingsStore.Load().Presets[0].Name);
    }

    [Fact]
    public void Load_UpgradesOldDefaults_ToTheCatalogue()
    {
        Write("""
            { "language": "en", "defaultsVersion": 2,
              "presets": [ { "id": "my-own", "name": "Own" },
                           { "id": "audio-mp3", "name": "MP3 audio", "group": "Old", "showInContextMenu": false } ] }
            """);
        var settings = SettingsStore.Load();

        // An older defaultsVersion is raised to 4 on load.
        Assert.Equal(4, settings.DefaultsVersion);
        // The user's own preset moves behind the catalogue, which is restored in its full order.
        Assert.Equal("my-own", settings.Presets[^1].Id);
        var mp3 = settings.Presets.Single(p => p.Id == "audio-mp3");
        // Group and ShowInContextMenu of an old default are reset to the catalogue's values.
        Assert.Equal(("", true), (mp3.Group, mp3.ShowInContextMenu));
        Assert.Equal(Ids(new AppSettings { Presets = DefaultPresets.Create() }), Ids(settings).SkipLast(1));
    }

    [Fact]
    public void Load_SetsACorruptFileAside_AndStartsFromDefaults()
    {
        Write("{ not json");
        var settings = SettingsStore.Load();

        Assert.Equal(DefaultPresets.Create().Count, settings.Presets.Count);
        // The unreadable text is kept unchanged in a .dañado file beside the settings file.
        Assert.Equal("{ not json", File.ReadAllText(SettingsStore.FilePath + ".dañado"));
    }

    [Fact]
    public void Save_WritesNamesTheInstallerReads_AndLoadsBack()
    {
        var settings = SettingsStore.Load();
        settings.Language = "es";
        settings.OutputLocation = OutputLocation.CustomFolder;
        SettingsStore.Save(settings);

        var json = File.ReadAllText(SettingsStore.FilePath);
        Assert.Matches("\"language\"\\s*:\\s*\"es\"", json);
        // The enum is written by name, not by number.
        Assert.Contains("\"CustomFolder\"", json);
        Assert.Equal(OutputLocation.CustomFolder, SettingsStore.Load().OutputLocation);
        // Preset names follow the saved language when loaded.
        Assert.Equal("Imagen PNG", SettingsStore.Load().Presets.Single(p => p.Id == "img-png").Name);
    }
}
