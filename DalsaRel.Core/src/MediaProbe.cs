using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using ImageMagick;

namespace DalsaRel.Core;

/// <summary>Reads what a file holds: ffprobe for media, Magick.NET for still images.</summary>
public static class MediaProbe
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Probes a file. Still images need no ffmpeg; anything else uses the ffprobe beside
    /// <paramref name="ffmpeg"/>.
    /// </summary>
    public static async Task<MediaInfo> ProbeAsync(string ffmpeg, string file, CancellationToken ct = default)
    {
        if (!File.Exists(file))
            throw new ConversionException(Loc.T("error.fileNotFound", Path.GetFileName(file)));

        if (Formats.IsImage(file) && !Formats.IsVideo(file))
            return await Task.Run(() => ProbeImage(file), ct).ConfigureAwait(false);

        if (string.IsNullOrEmpty(ffmpeg))
            throw new ConversionException(Loc.T("error.noFfmpeg"));

        // ffprobe.exe beside ffmpeg.exe on Windows, ffprobe beside ffmpeg elsewhere.
        var ffprobe = Path.Combine(Path.GetDirectoryName(ffmpeg) ?? "", "ffprobe" + Path.GetExtension(ffmpeg));
        var run = await ProcessRunner.CaptureAsync(ffprobe,
            ["-v", "error", "-print_format", "json", "-show_format", "-show_streams", file],
            TimeSpan.FromSeconds(60), ct).ConfigureAwait(false);
        if (run.ExitCode != 0)
            throw new ConversionException(ErrorTranslator.Translate(run.StdErr), run.StdErr.Trim());

        try
        {
            return Parse(run.StdOut);
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            throw new ConversionException(Loc.T("error.probeFailed"), run.StdErr.Trim());
        }
    }

    private static MediaInfo ProbeImage(string file)
    {
        try
        {
            var image = new MagickImageInfo(file);
            return new MediaInfo
            {
                IsImage = true,
                Format = image.Format.ToString().ToUpperInvariant(),
                Width = (int)image.Width,
                Height = (int)image.Height,
            };
        }
        catch (MagickException e)
        {
            throw new ConversionException(Loc.T("error.imageUnreadable"), e.Message);
        }
    }

    private static MediaInfo Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var m = new MediaInfo();

        if (root.TryGetProperty("format", out var format))
        {
            m.Format = Str(format, "format_name") ?? "";
            if (double.TryParse(Str(format, "duration"), NumberStyles.Float, Inv, out var seconds) && seconds > 0)
                m.Duration = TimeSpan.FromSeconds(seconds);
        }

        if (!root.TryGetProperty("streams", out var streams)) return m;
        foreach (var s in streams.EnumerateArray())
        {
            var codec = Str(s, "codec_name");
            switch (Str(s, "codec_type"))
            {
                // Cover art is a video stream too; only the first real one counts.
                case "video" when m.VideoCodec is null && !IsAttachedPicture(s):
                    m.VideoCodec = codec ?? "";
                    m.PixelFormat = Str(s, "pix_fmt");
                    m.BitDepth = int.TryParse(Str(s, "bits_per_raw_sample"), Inv, out var bits) && bits > 0
                        ? bits
                        : BitDepthOf(m.PixelFormat);
                    m.IsHdr = Str(s, "color_transfer") is "smpte2084" or "arib-std-b67";
                    m.Width = Int(s, "width");
                    m.Height = Int(s, "height");
                    m.Fps = Rate(Str(s, "avg_frame_rate"));
                    break;
                case "audio":
                    m.AudioStreamCount++;
                    m.AudioCodec ??= codec;
                    m.MaxAudioChannels = Math.Max(m.MaxAudioChannels, Int(s, "channels"));
                    m.AudioSampleRate = Math.Max(m.AudioSampleRate, int.TryParse(Str(s, "sample_rate"), Inv, out var rate) ? rate : 0);
                    if (int.TryParse(Str(s, "bits_per_raw_sample"), Inv, out var raw) && raw > 16 || Int(s, "bits_per_sample") > 16)
                        m.AudioHighBitDepth = true;
                    break;
                case "subtitle":
                    m.SubtitleCodecs.Add(codec ?? "");
                    break;
                case "attachment":
                    m.HasAttachments = true;
                    break;
            }
        }
        return m;
    }

    private static bool IsAttachedPicture(JsonElement s)
        => s.TryGetProperty("disposition", out var d) && d.TryGetProperty("attached_pic", out var a)
           && a.ValueKind == JsonValueKind.Number && a.GetInt32() == 1;

    /// <summary>"yuv420p10le" gives 10, "p010le" 10; formats without a number are 8-bit.</summary>
    private static int BitDepthOf(string? pixelFormat)
    {
        var match = Regex.Match(pixelFormat ?? "", @"p(\d+)(le|be)$");
        return match.Success ? int.Parse(match.Groups[1].Value, Inv) : 8;
    }

    /// <summary>"30000/1001" gives 29.97; "0/0" gives 0.</summary>
    private static double Rate(string? ratio)
    {
        var parts = (ratio ?? "").Split('/');
        return parts.Length == 2
               && double.TryParse(parts[0], NumberStyles.Float, Inv, out var num)
               && double.TryParse(parts[1], NumberStyles.Float, Inv, out var den) && den > 0
            ? num / den
            : 0;
    }

    private static string? Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) ? v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText() : null;

    private static int Int(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : 0;
}
