using DalsaRel.Core;

namespace DalsaRel.App;

/// <summary>
/// A label/value pair for a ComboBox. The label is resolved at the moment this is built, so a
/// list created before a language change keeps the old text — the windows rebuild their lists
/// (and restore the selection) when <see cref="Loc.Changed"/> fires.
/// </summary>
public sealed record Option<T>(T Value, string Label)
{
    /// <summary>
    /// The ComboBox shows ToString, so the label is what appears in the list.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>
/// Every value a ComboBox can offer, in display order. Kept apart from MainWindow.xaml.cs so
/// both the main window and the converter window build their lists from one place.
/// </summary>
public static class Options
{
    /// <summary>
    /// Resolves the label through Loc.T when the list is first built. The static lists keep that
    /// text until they are rebuilt.
    /// </summary>
    private static Option<T> O<T>(T value, string key) => new(value, Loc.T(key));

    /// <summary>
    /// These lists are static get-only properties, so each is built once, with the language current
    /// at first access.
    /// </summary>
    public static IReadOnlyList<Option<PresetKind>> Kinds { get; } =
    [
        O(PresetKind.Video, "opt.kind.video"),
        O(PresetKind.Audio, "opt.kind.audio"),
        O(PresetKind.Image, "opt.kind.image"),
    ];

    public static IReadOnlyList<Option<VideoCodec>> VideoCodecs { get; } =
    [
        O(VideoCodec.H264, "opt.video.h264"),
        O(VideoCodec.Hevc, "opt.video.hevc"),
        O(VideoCodec.Av1, "opt.video.av1"),
        O(VideoCodec.Vp9, "opt.video.vp9"),
        O(VideoCodec.Vp8, "opt.video.vp8"),
        O(VideoCodec.Mpeg4, "opt.video.mpeg4"),
        O(VideoCodec.Mpeg2, "opt.video.mpeg2"),
        O(VideoCodec.Wmv, "opt.video.wmv"),
        O(VideoCodec.Theora, "opt.video.theora"),
        O(VideoCodec.ProRes, "opt.video.prores"),
        O(VideoCodec.DnxHr, "opt.video.dnxhr"),
        O(VideoCodec.Ffv1, "opt.video.ffv1"),
        O(VideoCodec.Gif, "opt.video.gif"),
        O(VideoCodec.WebP, "opt.video.webp"),
        O(VideoCodec.Copy, "opt.video.copy"),
    ];

    public static IReadOnlyList<Option<AudioCodec>> AudioCodecs { get; } =
    [
        O(AudioCodec.Copy, "opt.audio.copy"),
        O(AudioCodec.Aac, "opt.audio.aac"),
        O(AudioCodec.Mp3, "opt.audio.mp3"),
        O(AudioCodec.Opus, "opt.audio.opus"),
        O(AudioCodec.Vorbis, "opt.audio.vorbis"),
        O(AudioCodec.Flac, "opt.audio.flac"),
        O(AudioCodec.Wav, "opt.audio.wav"),
        O(AudioCodec.Alac, "opt.audio.alac"),
        O(AudioCodec.Ac3, "opt.audio.ac3"),
        O(AudioCodec.Mp2, "opt.audio.mp2"),
        O(AudioCodec.Wma, "opt.audio.wma"),
        O(AudioCodec.None, "opt.audio.none"),
    ];

    public static IReadOnlyList<Option<ImageFormat>> ImageFormats { get; } =
    [
        O(ImageFormat.Jpg, "opt.image.jpg"),
        O(ImageFormat.Png, "opt.image.png"),
        O(ImageFormat.WebP, "opt.image.webp"),
        O(ImageFormat.Avif, "opt.image.avif"),
        O(ImageFormat.Jxl, "opt.image.jxl"),
        O(ImageFormat.Tiff, "opt.image.tiff"),
        O(ImageFormat.Bmp, "opt.image.bmp"),
        O(ImageFormat.Gif, "opt.image.gif"),
        O(ImageFormat.Ico, "opt.image.ico"),
        O(ImageFormat.Original, "opt.image.original"),
    ];

    /// <summary>
    /// The values are encoder preset names passed on unchanged. Only the labels are localised.
    /// </summary>
    public static IReadOnlyList<Option<string>> Speeds { get; } =
    [
        O("ultrafast", "opt.speed.ultrafast"),
        O("superfast", "opt.speed.superfast"),
        O("veryfast", "opt.speed.veryfast"),
        O("faster", "opt.speed.faster"),
        O("fast", "opt.speed.fast"),
        O("medium", "opt.speed.medium"),
        O("slow", "opt.speed.slow"),
        O("slower", "opt.speed.slower"),
        O("veryslow", "opt.speed.veryslow"),
    ];

    /// <summary>
    /// 0 stands for "keep the source" in Resolutions, ImageSizes, FrameRates and AudioBitrates, and
    /// it is always the first entry.
    /// </summary>
    public static IReadOnlyList<Option<int>> Resolutions { get; } =
    [
        O(0, "opt.original"),
        new(2160, "2160p (4K)"),
        new(1440, "1440p"),
        new(1080, "1080p (Full HD)"),
        new(720, "720p (HD)"),
        new(576, "576p"),
        new(480, "480p"),
        new(360, "360p"),
        new(240, "240p"),
    ];

    public static IReadOnlyList<Option<int>> ImageSizes { get; } =
    [
        O(0, "opt.original"),
        new(3840, "3840 px (4K)"),
        new(2560, "2560 px"),
        new(1920, "1920 px (Full HD)"),
        new(1600, "1600 px"),
        new(1280, "1280 px"),
        new(1024, "1024 px"),
        new(800, "800 px"),
        new(512, "512 px"),
        new(256, "256 px"),
    ];

    /// <summary>
    /// Percentages with no "original" entry. 100 means unchanged, and 33 means roughly a third of
    /// each side.
    /// </summary>
    public static IReadOnlyList<Option<int>> Scales { get; } =
    [
        new(100, "100 %"),
        new(75, "75 %"),
        new(50, "50 %"),
        new(33, "33 %"),
        new(25, "25 %"),
    ];

    /// <summary>
    /// Values are clockwise degrees: 90 is labelled right and 270 left.
    /// </summary>
    public static IReadOnlyList<Option<int>> Rotations { get; } =
    [
        O(0, "opt.rotate.none"),
        O(90, "opt.rotate.right"),
        O(180, "opt.rotate.180"),
        O(270, "opt.rotate.left"),
    ];

    /// <summary>
    /// Doubles, so a rate like 29.97 could be added. 0.0 means keep the source rate.
    /// </summary>
    public static IReadOnlyList<Option<double>> FrameRates { get; } =
    [
        O(0.0, "opt.original"),
        new(10, "10"),
        new(12, "12"),
        new(15, "15"),
        new(20, "20"),
        new(24, "24"),
        new(25, "25"),
        new(30, "30"),
        new(50, "50"),
        new(60, "60"),
    ];

    public static IReadOnlyList<Option<HdrMode>> HdrModes { get; } =
    [
        O(HdrMode.Auto, "opt.hdr.auto"),
        O(HdrMode.ToneMap, "opt.hdr.sdr"),
    ];

    public static IReadOnlyList<Option<int>> AudioBitrates { get; } =
    [
        O(0, "opt.auto"),
        new(64, "64 kbps"),
        new(96, "96 kbps"),
        new(128, "128 kbps"),
        new(160, "160 kbps"),
        new(192, "192 kbps"),
        new(256, "256 kbps"),
        new(320, "320 kbps"),
        new(384, "384 kbps"),
        new(448, "448 kbps"),
        new(640, "640 kbps"),
    ];

    /// <summary>
    /// Vendor names are literal, not localised, because they are product names. Only Auto and Off
    /// go through Loc.
    /// </summary>
    public static IReadOnlyList<Option<GpuVendor>> GpuVendors { get; } =
    [
        O(GpuVendor.Auto, "opt.gpu.auto"),
        new(GpuVendor.Nvidia, "NVIDIA NVENC"),
        new(GpuVendor.Intel, "Intel Quick Sync"),
        new(GpuVendor.Amd, "AMD AMF"),
        O(GpuVendor.Off, "opt.gpu.off"),
    ];

    /// <summary>
    /// Set in the static constructor because it needs Loc.Languages, not a fixed list.
    /// </summary>
    public static IReadOnlyList<Option<string>> Languages { get; }

    /// <summary>
    /// Plain ints with no labels, in ascending order.
    /// </summary>
    public static IReadOnlyList<int> ParallelCounts { get; } = [1, 2, 3, 4, 6, 8];

    /// <summary>
    /// Only used to recognise a user-typed extension in the extension box. Deliberately left
    /// in English — an extension is a format name, the same in any language.
    /// </summary>
    public static IReadOnlyList<string> Extensions { get; } =
    [
        // One list for every preset — a container this app cannot produce again is just
        // another name the user would rather not have to retype.
        "mp4", "mkv", "mov", "webm", "avi", "wmv", "mpg", "ts", "m2ts", "flv", "3gp",
        "ogv", "m4v", "mxf", "gif", "webp", "mp3", "m4a", "aac", "flac", "wav", "ogg",
        "opus", "wma", "ac3", "mka", "auto",
    ];

    /// <summary>
    /// The empty code comes first and stands for automatic language choice. The others follow in
    /// Loc.Languages order, shown by their own names.
    /// </summary>
    static Options()
    {
        var languages = new List<Option<string>> { O("", "settings.language.auto") };
        languages.AddRange(Loc.Languages.Select(l => new Option<string>(l.Code, l.Name)));
        Languages = languages;
    }
}
