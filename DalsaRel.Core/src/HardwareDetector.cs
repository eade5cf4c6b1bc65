namespace DalsaRel.Core;

/// <summary>Finds the GPU encoders that really work, not just the ones ffmpeg was built with.</summary>
public static class HardwareDetector
{
    /// <summary>Every GPU encoder CommandBuilder can pick.</summary>
    private static readonly string[] Candidates =
        [.. from codec in new[] { "h264", "hevc", "av1" } from vendor in new[] { "nvenc", "qsv", "amf" } select codec + "_" + vendor];

    /// <summary>
    /// The candidates that <c>ffmpeg -encoders</c> lists and that encode one small frame
    /// without error.
    /// </summary>
    public static async Task<HardwareCaps> DetectAsync(string ffmpeg)
    {
        var listed = await ProcessRunner.CaptureAsync(ffmpeg, ["-hide_banner", "-encoders"], TimeSpan.FromSeconds(15))
            .ConfigureAwait(false);
        var names = listed.StdOut.Split('\n')
            .Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Where(t => t.Length > 1)
            .Select(t => t[1])
            .ToHashSet();

        var tried = await Task.WhenAll(Candidates.Where(names.Contains).Select(async encoder =>
            (encoder, works: await EncodesAsync(ffmpeg, encoder).ConfigureAwait(false)))).ConfigureAwait(false);
        return new HardwareCaps(tried.Where(t => t.works).Select(t => t.encoder));
    }

    private static async Task<bool> EncodesAsync(string ffmpeg, string encoder)
    {
        try
        {
            var run = await ProcessRunner.CaptureAsync(ffmpeg,
                ["-hide_banner", "-v", "error", "-f", "lavfi", "-i", "color=c=black:s=256x256:d=0.1",
                 "-frames:v", "1", "-c:v", encoder, "-f", "null", "-"],
                TimeSpan.FromSeconds(20)).ConfigureAwait(false);
            return run.ExitCode == 0;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
