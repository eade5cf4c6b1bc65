/*
 * Declares three enumerations, for audio codecs, GPU vendors and HDR modes, each member pinned to
 * an explicit integer value.
 */
namespace DalsaRel.Core;

public enum AudioCodec
{
    None = 0,
    Copy = 1,
    Aac = 2,
    Mp3 = 3,
    Opus = 4,
    Vorbis = 5,
    Flac = 6,
    Wav = 7,
    Alac = 8,
    Ac3 = 9,
    Mp2 = 10,
    Wma = 11,
}

public enum GpuVendor
{
    Auto = 0,
    Nvidia = 1,
    Intel = 2,
    Amd = 3,
    Off = 4,
}

public enum HdrMode
{
    Auto = 0,
    ToneMap = 1,
}
