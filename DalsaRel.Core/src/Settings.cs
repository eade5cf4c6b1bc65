using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalsaRel.Core;

/// <summary>
/// Where converted files are written. We never overwrite.
/// SameFolder : beside the source (the sibling naming rule decides the name).
/// CustomFolder: one folder for everything, names stay predictable or get numbered.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum OutputLocation
{
    SameFolder,
    CustomFolder,
}

/// <summary>Application-wide configuration. Persisted as JSON. Changes raise PropertyChanged.</summary>
public sealed class AppSettings : INotifyPropertyChanged
{
    private int _maxParallel = 2;
    private GpuVendor _gpu;
    private OutputLocation _outputLocation;
    private string _customOutputFolder = "";
    private bool _closeWhenDone = true;
    private string _ffmpegPath = "";
    private string _language = "";
    private bool _checkUpdates = true;
    private bool _advancedMode;

    /// <summary>
    /// Clamped to 1..16 before the equality check: 0 becomes 1 and 40 becomes 16. A value that
    /// clamps to the current one raises no PropertyChanged.
    /// </summary>
    public int MaxParallel { get => _maxParallel; set => Set(ref _maxParallel, Math.Clamp(value, 1, 16)); }
    public GpuVendor Gpu { get => _gpu; set => Set(ref _gpu, value); }
    public OutputLocation OutputLocation { get => _outputLocation; set => Set(ref _outputLocation, value); }

    /// <summary>
    /// The one folder everything is written into when <see cref="OutputLocation"/> is
    /// CustomFolder. Empty means "ask each time".
    /// </summary>
    public string CustomOutputFolder { get => _customOutputFolder; set => Set(ref _customOutputFolder, value ?? ""); }

    /// <summary>
    /// Close the window once a batch finishes and everything succeeded, so the tool
    /// gets out of the way.
    /// </summary>
    public bool CloseWhenDone { get => _closeWhenDone; set => Set(ref _closeWhenDone, value); }
    /// <summary>
    /// Null is stored as "", so these string properties never return null.
    /// </summary>
    public string FfmpegPath { get => _ffmpegPath; set => Set(ref _ffmpegPath, value ?? ""); }
    public string Language { get => _language; set => Set(ref _language, value ?? ""); }
    public bool CheckUpdates { get => _checkUpdates; set => Set(ref _checkUpdates, value); }

    /// Id of the preset whose arguments the Advanced drawer shows.
    public string LastPresetId { get; set; } = "";

    /// <summary>
    /// Power-user toggle: reveals the Advanced drawer with the ffmpeg arguments of the
    /// active preset, so the main window stays minimal.
    /// </summary>
    public bool AdvancedMode { get => _advancedMode; set => Set(ref _advancedMode, value); }

    public List<Preset> Presets { get; set; } = new();
    public List<string> RemovedDefaultPresets { get; set; } = new();

    /// <summary>
    /// Which version of the built-in preset catalogue these settings were written
    /// against. Older settings get their default presets upgraded on load.
    /// </summary>
    public int DefaultsVersion { get; set; }

    /// <summary>
    /// The last probe of this hardware. The probe is several ffmpeg processes, and the
    /// result barely changes, so it is read here instead of being redone on every launch.
    /// </summary>
    public HardwareCache? HardwareCache { get; set; }

    /// <summary>The output folder a run should use, or null for "ask per file".</summary>
    public string? ResolveOutputFolder()
        => OutputLocation == OutputLocation.CustomFolder && !string.IsNullOrWhiteSpace(CustomOutputFolder)
            ? CustomOutputFolder
            : null;

    public event PropertyChangedEventHandler? PropertyChanged;

    private bool Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        // Equal values return false and raise no PropertyChanged.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        return true;
    }
}

public static class SettingsStore
{
    private static readonly object WriteLock = new();

    public static string Folder
    {
        get
        {
            // A non-empty DALSAREL_HOME replaces the AppData location; unset or empty falls
            // back to it.
            var home = Environment.GetEnvironmentVariable("DALSAREL_HOME");
            return string.IsNullOrEmpty(home)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DalsaRel")
                : home;
        }
    }

    public static string FilePath => Path.Combine(Folder, "settings.json");

    public static AppSettings Load()
    {
        AppSettings? settings = null;
        try
        {
            // A missing file is not an error; defaults are used below.
            if (File.Exists(FilePath))
                settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Json.Options);
        }
        catch (Exception)
        {
            // A corrupt settings file must not stop the app from opening.
            try { File.Copy(FilePath, FilePath + ".dañado", overwrite: true); } catch (Exception) { }
        }
        // Also covers a file whose JSON is the literal null.
        settings ??= new AppSettings();

        // Language is set before the presets are localized at the end of Load.
        Loc.SetLanguage(settings.Language);
        // Merge runs before the upgrade, so defaults inserted here are also renamed and reordered
        // by it.
        MergeDefaultPresets(settings);
        if (settings.DefaultsVersion < DefaultPresets.Version)
        {
            UpgradeDefaultPresets(settings);
            // Bumped here so the upgrade runs once; later loads skip it until the threshold is
            // raised.
            settings.DefaultsVersion = DefaultPresets.Version;
        }
        DefaultPresets.Localize(settings.Presets);
        return settings;
    }

    /// <summary>
    /// Brings an existing user's presets in line with the current catalogue: every preset
    /// whose id the catalogue ships takes the catalogue's name, group and context-menu flag,
    /// and the list is reordered so those presets follow the catalogue's order. Presets the
    /// user created themselves keep their relative order after them.
    /// </summary>
    private static void UpgradeDefaultPresets(AppSettings settings)
    {
        var defaults = DefaultPresets.Create();
        var byId = defaults.ToDictionary(p => p.Id);

        foreach (var preset in settings.Presets)
        {
            // Presets whose id the catalogue does not ship are left untouched.
            if (!byId.TryGetValue(preset.Id, out var fresh)) continue;
            preset.Name = fresh.Name;
            preset.Group = fresh.Group;
            preset.ShowInContextMenu = fresh.ShowInContextMenu;
        }

        // Catalogue presets sort by their catalogue index; others get Count + their current index,
        // so with 10 defaults a user preset at index 2 sorts as 12. That puts every user preset
        // after the catalogue ones. OrderBy is stable, so their relative order is kept.
        var order = defaults.Select((p, i) => (p.Id, i)).ToDictionary(x => x.Id, x => x.i);
        settings.Presets = settings.Presets
            .Select((p, i) => (Preset: p, Position: order.TryGetValue(p.Id, out var at) ? at : defaults.Count + i))
            .OrderBy(x => x.Position)
            .Select(x => x.Preset)
            .ToList();
    }

    public static void Save(AppSettings settings)
    {
        // Concurrent saves would otherwise share the single temp file.
        lock (WriteLock)
        {
            Directory.CreateDirectory(Folder);
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(settings, Json.Options));
            // The previous file stays intact until the finished temp file replaces it.
            File.Move(tmp, FilePath, overwrite: true); // atomic, no torn file on crash
        }
    }

    private static void MergeDefaultPresets(AppSettings settings)
    {
        // Entries without an id are dropped first, because the id set and the position lookups
        // below depend on ids.
        settings.Presets.RemoveAll(p => p is null || string.IsNullOrWhiteSpace(p.Id));
        var existing = settings.Presets.Select(p => p.Id).ToHashSet();

        // Insert new defaults right after the default that precedes them, so they appear
        // inside their group instead of all piling up at the end.
        var defaults = DefaultPresets.Create();
        for (var i = 0; i < defaults.Count; i++)
        {
            var p = defaults[i];
            // Defaults already present or deleted by the user are never re-added.
            if (existing.Contains(p.Id) || settings.RemovedDefaultPresets.Contains(p.Id)) continue;
            // The first default, or one whose predecessor is absent, has no anchor and is appended
            // at the end.
            var at = i > 0 ? settings.Presets.FindIndex(x => x.Id == defaults[i - 1].Id) : -1;
            settings.Presets.Insert(at >= 0 ? at + 1 : settings.Presets.Count, p);
        }
    }
}
