namespace DalsaRel.Core;

/// <summary>
/// The presets the app ships. Those listed in Favorites go to the right-click
/// shortcuts; the rest are reachable from the main window.
/// </summary>
public static class DefaultPresets
{
    /// <summary>Version of the built-in preset list.</summary>
    public const int Version = 4;

    // Group keys, in display order. The translated labels come from Loc.T("group." + key).
    private const string Main = "";
    /// <summary>
    /// Keys are part of the localization keys ("group." + key); renaming one breaks its translation
    /// lookup.
    /// </summary>
    private const string MoreVideo = "moreVideo";
    private const string Gpu = "gpu";
    private const string Remux = "remux";
    private const string Resize = "resize";
    private const string Rotate = "rotate";
    private const string Pro = "pro";
    private const string Audio = "audio";
    private const string Image = "image";

    // Preset ids that are shown in the context menu.
    private static readonly HashSet<string> Favorites =
    [
        "mp4-h264", "mp4-hevc", "audio-mp3", "gif", "rot-right", "rot-left", "img-jpg", "img-png", "img-small",
    ];

    // Which group each ID belongs to — the only link back to the group key once the
    // group has become its translated label stored in Preset.Group.
    private static readonly Dictionary<string, string> GroupOf = [];

    /// <summary>Builds a fresh copy of all presets, with group labels translated.</summary>
    public static List<Preset> Create()
    {
        // GroupOf is rebuilt on every call; Localize looks up GroupOf only after Create has filled
        // it.
        GroupOf.Clear();
        var list = CreateAll();
        // Context-menu visibility is always reset from Favorites, so setting it inside a tweak
        // would be overwritten.
        foreach (var p in list) // context-menu entries from Favorites
        {
            p.ShowInContextMenu = Favorites.Contains(p.Id);
        }
        return list;
    }

    /// <summary>The translated label of a group key (Main is the empty key, no heading).</summary>
    public static string GroupName(string key) => key.Length == 0 ? "" : Loc.T("group." + key);

    /// <summary>
    /// Replaces group labels and names of known built-in presets with the language at hand,
    /// after a language switch. "Known" = current name among the known translations of the
    /// preset ID; anything else is the user's own, untouched.
    /// </summary>
    public static void Localize(IEnumerable<Preset> presets)
    {
        // These are fresh defaults in the current language, used only as the source for translated
        // names and groups.
        var defaults = Create().ToDictionary(p => p.Id);
        foreach (var p in presets)
        {
            if (!defaults.TryGetValue(p.Id, out var d))
            {
                continue; // a user's own preset: name and group stay as made
            }

            var keyName = "preset." + p.Id;
            // A name is replaced only when it is empty or equals one of the known translations of
            // this ID, so names the user renamed stay untouched.
            if (p.Name.Length == 0 || Loc.AllTranslations(keyName).Contains(p.Name))
            {
                p.Name = d.Name;
            }

            // The ID is known to be built-in here, so GroupOf holds it.
            var groupKey = GroupOf[p.Id];
            // The Main group has an empty key and no heading, so its label is never rewritten.
            if (groupKey.Length > 0 && Loc.AllTranslations("group." + groupKey).Contains(p.Group))
            {
                p.Group = d.Group;
            }
        }
    }

    private static List<Preset> CreateAll() =>
    [
        // ---- Main ------------------------------------------------------
        V("mp4-h264", Main, "mp4", VideoCodec.H264, AudioCodec.Aac),
        V("mp4-hevc", Main, "mp4", VideoCodec.Hevc, AudioCodec.Aac),
        A("audio-mp3", Main, "mp3", AudioCodec.Mp3),
        V("gif", Main, "gif", VideoCodec.Gif, AudioCodec.None, p => { p.Fps = 15; p.MaxShortSide = 480; }),
        V("rot-right", Main, "mp4", VideoCodec.H264, AudioCodec.Aac, p => p.Rotation = 90),
        V("rot-left", Main, "mp4", VideoCodec.H264, AudioCodec.Aac, p => p.Rotation = 270),
        I("img-jpg", Main, ImageFormat.Jpg, p => p.Quality = 90),
        I("img-png", Main, ImageFormat.Png),
        I("img-small", Main, ImageFormat.Jpg, p => { p.Quality = 85; p.ImageMaxSize = 1920; }),

        // ---- More video formats ------------------------------------------
        V("mkv-hevc", MoreVideo, "mkv", VideoCodec.Hevc, AudioCodec.Copy),
        V("webm-vp9", MoreVideo, "webm", VideoCodec.Vp9, AudioCodec.Opus),
        V("mkv-h264", MoreVideo, "mkv", VideoCodec.H264, AudioCodec.Copy),
        V("mov-h264", MoreVideo, "mov", VideoCodec.H264, AudioCodec.Aac),
        V("mov-hevc", MoreVideo, "mov", VideoCodec.Hevc, AudioCodec.Aac),
        V("mp4-av1", MoreVideo, "mp4", VideoCodec.Av1, AudioCodec.Aac),
        V("mkv-av1", MoreVideo, "mkv", VideoCodec.Av1, AudioCodec.Opus),
        V("webm-av1", MoreVideo, "webm", VideoCodec.Av1, AudioCodec.Opus),
        V("webm-vp8", MoreVideo, "webm", VideoCodec.Vp8, AudioCodec.Vorbis),
        V("avi-xvid", MoreVideo, "avi", VideoCodec.Mpeg4, AudioCodec.Mp3),
        V("wmv", MoreVideo, "wmv", VideoCodec.Wmv, AudioCodec.Wma),
        V("mpg-mpeg2", MoreVideo, "mpg", VideoCodec.Mpeg2, AudioCodec.Mp2),
        V("ts-h264", MoreVideo, "ts", VideoCodec.H264, AudioCodec.Aac),
        V("m2ts-hevc", MoreVideo, "m2ts", VideoCodec.Hevc, AudioCodec.Ac3),
        V("flv-h264", MoreVideo, "flv", VideoCodec.H264, AudioCodec.Aac),
        V("3gp", MoreVideo, "3gp", VideoCodec.H264, AudioCodec.Aac, p => { p.MaxShortSide = 480; p.AudioBitrate = 96; }),
        V("ogv-theora", MoreVideo, "ogv", VideoCodec.Theora, AudioCodec.Vorbis),
        V("webp-anim", MoreVideo, "webp", VideoCodec.WebP, AudioCodec.None, p => { p.Fps = 15; p.MaxShortSide = 480; }),

        // ---- With graphics card ------------------------------------------
        V("gpu-mp4-h264", Gpu, "mp4", VideoCodec.H264, AudioCodec.Aac, p => p.UseGpu = true),
        V("gpu-mp4-hevc", Gpu, "mp4", VideoCodec.Hevc, AudioCodec.Aac, p => p.UseGpu = true),
        V("gpu-mkv-hevc", Gpu, "mkv", VideoCodec.Hevc, AudioCodec.Copy, p => p.UseGpu = true),

        // ---- Repack without re-encoding (lossless, instant) --------------
        V("remux-mp4", Remux, "mp4", VideoCodec.Copy, AudioCodec.Copy),
        V("remux-mkv", Remux, "mkv", VideoCodec.Copy, AudioCodec.Copy),
        V("remux-mov", Remux, "mov", VideoCodec.Copy, AudioCodec.Copy),

        // ---- Resize --------------------------------------------------------
        V("mp4-h264-720", Resize, "mp4", VideoCodec.H264, AudioCodec.Aac, p => p.MaxShortSide = 720),
        V("mp4-h264-1080", Resize, "mp4", VideoCodec.H264, AudioCodec.Aac, p => p.MaxShortSide = 1080),
        V("mp4-h264-480", Resize, "mp4", VideoCodec.H264, AudioCodec.Aac, p => { p.MaxShortSide = 480; p.AudioBitrate = 128; }),
        V("mp4-hevc-1080", Resize, "mp4", VideoCodec.Hevc, AudioCodec.Aac, p => p.MaxShortSide = 1080),
        V("mp4-hevc-720", Resize, "mp4", VideoCodec.Hevc, AudioCodec.Aac, p => p.MaxShortSide = 720),
        V("mp4-h264-50", Resize, "mp4", VideoCodec.H264, AudioCodec.Aac, p => p.ScalePercent = 50),
        V("mp4-hevc-small", Resize, "mp4", VideoCodec.Hevc, AudioCodec.Aac, p => { p.Quality = 55; p.Speed = "slow"; p.AudioBitrate = 128; }),

        // ---- Re-rotate ---------------------------------------------------
        V("rot-180", Rotate, "mp4", VideoCodec.H264, AudioCodec.Aac, p => p.Rotation = 180),

        // ---- Pro / archival ------------------------------------------------
        V("mov-prores", Pro, "mov", VideoCodec.ProRes, AudioCodec.Wav, p => p.Quality = 75),
        V("mov-prores-hq", Pro, "mov", VideoCodec.ProRes, AudioCodec.Wav, p => p.Quality = 90),
        V("mov-dnxhr", Pro, "mov", VideoCodec.DnxHr, AudioCodec.Wav),
        V("mkv-ffv1", Pro, "mkv", VideoCodec.Ffv1, AudioCodec.Flac),

        // ---- Audio -----------------------------------------------------------
        A("audio-wav", Audio, "wav", AudioCodec.Wav),
        A("audio-m4a", Audio, "m4a", AudioCodec.Aac),
        A("audio-flac", Audio, "flac", AudioCodec.Flac),
        A("audio-ogg", Audio, "ogg", AudioCodec.Vorbis),
        A("audio-opus", Audio, "opus", AudioCodec.Opus),
        A("audio-alac", Audio, "m4a", AudioCodec.Alac),
        A("audio-wma", Audio, "wma", AudioCodec.Wma),
        A("audio-ac3", Audio, "ac3", AudioCodec.Ac3),
        A("audio-copy", Audio, "auto", AudioCodec.Copy),

        // ---- Images --------------------------------------------------------------
        I("img-webp", Image, ImageFormat.WebP, p => p.Quality = 85),
        I("img-avif", Image, ImageFormat.Avif, p => p.Quality = 70),
        I("img-jxl", Image, ImageFormat.Jxl, p => p.Quality = 85),
        I("img-tiff", Image, ImageFormat.Tiff),
        I("img-bmp", Image, ImageFormat.Bmp),
        I("img-gif", Image, ImageFormat.Gif),
        I("img-ico", Image, ImageFormat.Ico),
        I("img-half", Image, ImageFormat.Original, p => { p.Quality = 90; p.ScalePercent = 50; }),
        I("img-rot-right", Image, ImageFormat.Original, p => { p.Quality = 92; p.Rotation = 90; }),
        I("img-rot-left", Image, ImageFormat.Original, p => { p.Quality = 92; p.Rotation = 270; }),
    ];

    private static Preset V(string id, string group, string ext,
        VideoCodec video, AudioCodec audio, Action<Preset>? tweak = null)
    {
        // Every preset, audio and image ones included, passes through here, so GroupOf gets an
        // entry for each ID.
        GroupOf[id] = group;
        var p = new Preset { Id = id, Name = Loc.T("preset." + id), Group = GroupName(group),
            Extension = ext, VideoCodec = video, AudioCodec = audio };
        tweak?.Invoke(p);
        return p;
    }

    private static Preset A(string id, string group, string ext, AudioCodec audio)
        => V(id, group, ext, VideoCodec.None, audio);

    private static Preset I(string id, string group, ImageFormat format, Action<Preset>? tweak = null)
    {
        // Images start with the "jpg" extension; the actual output format comes from ImageFormat,
        // which is set next.
        var p = V(id, group, "jpg", VideoCodec.None, AudioCodec.None);
        p.ImageFormat = format;
        // The tweak runs after ImageFormat is set, so it can read or override the format.
        tweak?.Invoke(p);
        return p;
    }
}
