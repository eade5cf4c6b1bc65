/*
 * Enumerations for update kinds, media kinds, preset kinds, video codecs and image formats; only
 * MediaKinds is a flag set whose members combine.
 */
namespace DalsaRel.Core;

public enum UpdateKind
{
    Package = 0,
    Installer = 1
}

[System.Flags]
public enum MediaKinds
{
    None = 0,
    /// <summary>
    /// Each kind owns one bit, so Video | Audio is 3 and None (0) means no kind is set.
    /// </summary>
    Video = 1 << 0,
    Audio = 1 << 1,
    Image = 1 << 2
}

public enum PresetKind
{
    Video,
    Audio,
    Image
}

public enum VideoCodec
{
    None = 0,
    Copy = 1,
    H264 = 2,
    Hevc = 3,
    Av1 = 4,
    Vp9 = 5,
    Vp8 = 6,
    Mpeg4 = 7,
    Mpeg2 = 8,
    Wmv = 9,
    Theora = 10,
    ProRes = 11,
    DnxHr = 12,
    Ffv1 = 13,
    Gif = 14,
    WebP = 15
}

public enum ImageFormat
{
    None = 0,
    Original = 1,
    Jpg = 2,
    Png = 3,
    WebP = 4,
    Avif = 5,
    Jxl = 6,
    Bmp = 7,
    Tiff = 8,
    Gif = 9,
    Ico = 10
}
