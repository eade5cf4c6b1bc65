namespace DalsaRel.Core;

/// <summary>What a probe found in a file.</summary>
public sealed class MediaInfo
{
    /// <summary>The container (ffprobe's format_name) or the image format.</summary>
    public string Format { get; set; } = "";
    public TimeSpan? Duration { get; set; }

    /// <summary>ffprobe's codec name of the first real video stream; null when there is none.</summary>
    public string? VideoCodec { get; set; }
    public string? PixelFormat { get; set; }
    public int BitDepth { get; set; } = 8;
    public bool IsHdr { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public double Fps { get; set; }

    /// <summary>Codec of the first audio stream.</summary>
    public string? AudioCodec { get; set; }
    public int AudioStreamCount { get; set; }
    public int MaxAudioChannels { get; set; }
    public int AudioSampleRate { get; set; }

    /// <summary>True when an audio stream has more than 16 bits per sample.</summary>
    public bool AudioHighBitDepth { get; set; }
    public List<string> SubtitleCodecs { get; set; } = [];
    public bool HasAttachments { get; set; }

    /// <summary>A still image read without ffmpeg.</summary>
    public bool IsImage { get; set; }

    public bool HasVideo => VideoCodec is not null;
    public bool HasAudio => AudioStreamCount > 0;

    /// <summary>One short line for a person, e.g. "1920×1080 · h264 · 30 fps · 1:05 · aac 2 ch".</summary>
    public string Describe()
    {
        if (IsImage) return $"{Format} · {Width}×{Height}";

        var parts = new List<string>();
        if (HasVideo)
        {
            parts.Add($"{Width}×{Height}");
            parts.Add(VideoCodec! + (IsHdr ? " HDR" : ""));
            if (Fps > 0) parts.Add(Fps.ToString("0.##", Loc.Culture) + " fps");
        }
        if (Duration is { } d) parts.Add(FormatDuration(d));
        if (HasAudio) parts.Add($"{AudioCodec} {MaxAudioChannels} ch" + (AudioStreamCount > 1 ? $" ×{AudioStreamCount}" : ""));
        return string.Join(" · ", parts);
    }

    /// <summary>"m:ss", or "h:mm:ss" from an hour up.</summary>
    public static string FormatDuration(TimeSpan t)
        => t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}" : $"{t.Minutes}:{t.Seconds:00}";
}
