namespace DalsaRel.Core;

/// <summary>Which files are media, by extension.</summary>
public static class Formats
{
    // gif and webp are both: animated ones also go through video presets.
    private static readonly HashSet<string> Video = new(StringComparer.OrdinalIgnoreCase)
    {
        "mp4", "m4v", "mkv", "mk3d", "mov", "webm", "avi", "wmv", "asf", "mpg", "mpeg", "m2v", "vob",
        "ts", "mts", "m2ts", "flv", "3gp", "3g2", "ogv", "mxf", "divx", "rm", "rmvb", "gif", "webp",
    };

    private static readonly HashSet<string> Audio = new(StringComparer.OrdinalIgnoreCase)
    {
        "mp3", "m4a", "m4b", "aac", "flac", "wav", "ogg", "oga", "opus", "weba", "wma", "ac3", "eac3",
        "dts", "mka", "mp2", "aif", "aiff", "amr", "ape", "wv", "thd",
    };

    private static readonly HashSet<string> Image = new(StringComparer.OrdinalIgnoreCase)
    {
        "jpg", "jpeg", "jfif", "png", "webp", "avif", "jxl", "heic", "heif", "bmp", "tif", "tiff", "gif", "ico",
    };

    /// <summary>Every known extension, lower case, without the dot.</summary>
    public static IReadOnlyList<string> AllExtensions { get; } = Video.Concat(Audio).Concat(Image).Distinct().Order().ToList();

    public static bool IsVideo(string path) => Video.Contains(Ext(path));
    public static bool IsImage(string path) => Image.Contains(Ext(path));
    private static bool IsAudio(string path) => Audio.Contains(Ext(path));

    /// <summary>True when the preset can take this file.</summary>
    public static bool Applies(Preset preset, string path) => preset.Kind switch
    {
        PresetKind.Image => IsImage(path),
        PresetKind.Audio => IsAudio(path) || IsVideo(path),
        _ => IsVideo(path),
    };

    /// <summary>Folders become the media files inside them, subfolders too; other paths stay.</summary>
    public static List<string> ExpandPaths(IEnumerable<string> paths)
    {
        var list = new List<string>();
        foreach (var path in paths)
        {
            if (Directory.Exists(path))
                list.AddRange(Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories)
                    .Where(f => IsVideo(f) || IsAudio(f) || IsImage(f))
                    .Order(StringComparer.OrdinalIgnoreCase));
            else
                list.Add(path);
        }
        return list;
    }

    private static string Ext(string path) => Path.GetExtension(path).TrimStart('.');
}
