using System.IO;
using System.Text.Json.Serialization;

namespace DalsaRel.Core;

/// <summary>
/// What the last hardware probe found, plus the file it was read from. The probe is
/// several ffmpeg processes and takes a few seconds, and the result barely changes.
/// Cached here and re-validated cheaply (path + size + date) instead of re-deriving the answer.
/// </summary>
public sealed class HardwareCache
{
    /// <summary>
    /// Path is stored as FileInfo.FullName, so Matches must compare against the full name too.
    /// </summary>
    public string FfmpegPath { get; set; } = "";
    public long FfmpegSize { get; set; }
    public DateTime FfmpegWriteTimeUtc { get; set; }
    public List<string> Encoders { get; set; } = new();

    /// <summary>True when the cache was written against this exact ffmpeg build.</summary>
    public bool Matches(string ffmpeg)
    {
        try
        {
            var current = new FileInfo(ffmpeg);
            // Case-insensitive path, exact size and exact UTC write time must all agree, so
            // replacing or updating the binary forces a new probe.
            return current.Exists
                   && string.Equals(current.FullName, FfmpegPath, StringComparison.OrdinalIgnoreCase)
                   && current.Length == FfmpegSize
                   && current.LastWriteTimeUtc == FfmpegWriteTimeUtc;
        }
        catch (Exception)
        {
            // Any I/O failure (bad path, no access) counts as a mismatch, and the caller
            // re-probes.
            return false;
        }
    }

    public static HardwareCache From(string ffmpeg, HardwareCaps caps)
    {
        var info = new FileInfo(ffmpeg);
        return new HardwareCache
        {
            FfmpegPath = info.FullName,
            FfmpegSize = info.Length,
            FfmpegWriteTimeUtc = info.LastWriteTimeUtc,
            Encoders = caps.Encoders.Order().ToList(),
        };
    }
}
