using System.Text.Json.Serialization;

namespace DalsaRel.Core;

/// <summary>One conversion recipe: the container, the codecs and what is done to the picture.</summary>
public sealed class Preset
{
    private ImageFormat _imageFormat;

    /// <summary>Stable id; the right-click menu and <c>renconv -p</c> name presets by it.</summary>
    public string Id { get; set; } = "";

    /// <summary>The name the user sees.</summary>
    public string Name { get; set; } = "";

    /// <summary>The translated group label; "" for the main group.</summary>
    public string Group { get; set; } = "";

    /// <summary>Output extension without the dot; "auto" or "" picks one from the source.</summary>
    public string Extension { get; set; } = "";

    public VideoCodec VideoCodec { get; set; }
    public AudioCodec AudioCodec { get; set; }

    /// <summary>
    /// None for video and audio presets. Setting a format also sets <see cref="Extension"/>;
    /// Original keeps the input's own extension.
    /// </summary>
    public ImageFormat ImageFormat
    {
        get => _imageFormat;
        set
        {
            _imageFormat = value;
            if (value is not (ImageFormat.None or ImageFormat.Original))
                Extension = value.ToString().ToLowerInvariant();
        }
    }

    /// <summary>0-100, higher is better.</summary>
    public int Quality { get; set; } = 70;

    /// <summary>An encoder speed name from <see cref="CommandBuilder.SpeedNames"/>.</summary>
    public string Speed { get; set; } = "medium";

    public bool UseGpu { get; set; }
    public HdrMode Hdr { get; set; }

    /// <summary>Clockwise degrees: 0, 90, 180 or 270.</summary>
    public int Rotation { get; set; }

    /// <summary>100 keeps the size.</summary>
    public int ScalePercent { get; set; } = 100;

    /// <summary>Caps the shorter side in pixels; 0 keeps the size.</summary>
    public int MaxShortSide { get; set; }

    /// <summary>0 keeps the frame rate.</summary>
    public double Fps { get; set; }

    /// <summary>kbps; 0 lets the codec's default decide.</summary>
    public int AudioBitrate { get; set; }

    /// <summary>Longest side of an image in pixels; 0 keeps it.</summary>
    public int ImageMaxSize { get; set; }

    /// <summary>Extra ffmpeg arguments, added after the generated ones.</summary>
    public string ExtraArgs { get; set; } = "";

    public bool ShowInContextMenu { get; set; }

    [JsonIgnore]
    public bool IsImage => ImageFormat != ImageFormat.None;

    [JsonIgnore]
    public bool IsAudioOnly => !IsImage && VideoCodec == VideoCodec.None;

    [JsonIgnore]
    public PresetKind Kind => IsImage ? PresetKind.Image : IsAudioOnly ? PresetKind.Audio : PresetKind.Video;

    /// <summary>A copy that can be changed without touching this one.</summary>
    public Preset Clone() => (Preset)MemberwiseClone();
}
