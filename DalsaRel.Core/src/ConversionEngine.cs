/*
 * Converts one input file with ffmpeg, or hands image presets to ImageConverter. Other inputs go
 * through a probe, an optional GPU capability check, output-path reservation and a retry loop.
 * Each attempt rebuilds the command from the current BuildOptions. An attempt that fails within
 * its first second of media turns off one feature, so the next command differs. The reserved
 * output path is released in the finally block however the loop ends, and partial files from
 * failed or canceled attempts are deleted first.
 */
namespace DalsaRel.Core;

/// <summary>
/// Runs one conversion: builds the command, hands it to ffmpeg, and — when ffmpeg fails
/// before producing any video — retries with one feature fewer each time (subtitles,
/// GPU, tone mapping, audio copy, video copy).
/// </summary>
public sealed class ConversionEngine(string ffmpeg, Func<Task<HardwareCaps>> hardware, Func<GpuVendor> gpuVendor)
{
    /// <summary>The ffmpeg binary the engine uses (with its tool dlls beside it).</summary>
    public string FfmpegPath { get; } = ffmpeg;

    /// <summary>
    /// Converts one file, reporting progress and finally the output path or an error.
    /// </summary>
    public async Task<ConversionResult> ConvertAsync(
        string input,
        Preset preset,
        MediaInfo? info,
        string? outputFolder,
        IProgress<ConversionUpdate>? progress,
        CancellationToken ct)
    {
        if (preset.IsImage)
        {
            return await ImageConverter.ConvertAsync(input, preset, outputFolder, progress, ct)
                .ConfigureAwait(false);
        }

        // A file recognised as both image and video is not refused here; it goes on to the ffmpeg
        // path.
        if (Formats.IsImage(input) && !Formats.IsVideo(input))
        {
            throw new ConversionException(Loc.T("error.imageNeedsImageFormat"));
        }

        progress?.Report(new ConversionUpdate(null, Loc.T("progress.analyzing")));

        // The probe runs only when the caller passed no MediaInfo; after this line info is
        // non-null and its Duration drives progress percentages.
        info ??= await MediaProbe.ProbeAsync(FfmpegPath, input, ct).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();

        var vendor = gpuVendor();
        HardwareCaps? hw = null;
        // Hardware caps are queried only for GPU presets using H.264, HEVC or AV1 with a vendor
        // other than Off; otherwise hw stays null for every build.
        if (preset.UseGpu && vendor != GpuVendor.Off
            && preset.VideoCodec is VideoCodec.H264 or VideoCodec.Hevc or VideoCodec.Av1)
        {
            progress?.Report(new ConversionUpdate(null, Loc.T("progress.checkingGpu")));
            hw = await hardware().ConfigureAwait(false);
        }

        var ext = CommandBuilder.ResolveExtension(preset, info);
        var output = OutputPaths.Reserve(input, ext, outputFolder);
        // Read once, so every result, including canceled and failed ones, reports the same input
        // size, or 0 if it cannot be read.
        var inputBytes = TryLength(input);
        var notes = new List<string>();
        var options = new BuildOptions();

        FfmpegRunResult? run = null;
        var encoder = "";
        try
        {
            const int MaxAttempts = 6;
            // Each retry turns off exactly one feature, the first still on of subtitles, GPU, tone
            // mapping, audio copy, video copy; six attempts are the first run and one per feature.
            for (var attempt = 0; attempt < MaxAttempts; attempt++)
            {
                var cmd = CommandBuilder.Build(preset, info, input, output, hw, vendor, options);
                encoder = cmd.VideoEncoder;
                // Checked only on the first attempt, so retries cannot add the same note again.
                if (attempt == 0 && cmd.GpuUnavailable)
                {
                    notes.Add(Loc.T("note.noGpu"));
                }

                // Percent starts at 0 when the duration is known, and null otherwise for an
                // indeterminate display.
                progress?.Report(new ConversionUpdate(
                    info.Duration is not null ? 0 : null,
                    attempt == 0 ? Loc.T("progress.converting") : Loc.T("progress.retrying")));

                run = await ProcessRunner.RunFfmpegAsync(FfmpegPath, cmd.Args, info.Duration,
                    p => progress?.Report(new ConversionUpdate(p.Percent, FormatProgress(p))), ct)
                    .ConfigureAwait(false);

                // The token is checked too, since ffmpeg may exit normally after cancellation was
                // requested.
                if (run.Canceled || ct.IsCancellationRequested)
                {
                    TryDelete(output);
                    return new ConversionResult
                    {
                        Canceled = true,
                        Error = Loc.T("status.canceled"),
                        InputBytes = inputBytes,
                    };
                }

                // Exit code 0 alone does not count as success; a missing or empty output file
                // falls through to the retry logic.
                if (run.ExitCode == 0 && TryLength(output) > 0)
                {
                    // This reflects the command that succeeded, so no note appears if tone mapping
                    // was dropped on an earlier attempt.
                    if (cmd.UsesToneMap)
                    {
                        notes.Add(Loc.T("note.toneMapped"));
                    }
                    return new ConversionResult
                    {
                        Success = true,
                        OutputPath = output,
                        Encoder = encoder,
                        Notes = notes,
                        InputBytes = inputBytes,
                        OutputBytes = TryLength(output),
                    };
                }

                TryDelete(output);
                // Processed is how far ffmpeg got into the media: a failure at 0.4 s steps down a
                // feature, while one at 2 s ends the loop with an error.
                if (run.Processed >= TimeSpan.FromSeconds(1))
                {
                    break; // failed mid-stream — not a codec/filter problem we can step past
                }

                // ffmpeg failed before producing any video — step down one feature and retry

                if (cmd.UsesSubtitles)
                {
                    // The branches run in a fixed order and only the first match changes per
                    // attempt, so subtitles are dropped before the GPU is abandoned.
                    options = options with { IncludeSubtitles = false };
                    notes.Add(Loc.T("note.subtitlesDropped"));
                }
                else if (cmd.UsesGpu)
                {
                    options = options with { AllowGpu = false };
                    notes.Add(Loc.T("note.gpuFailed", cmd.VideoEncoder));
                }
                else if (cmd.UsesToneMap)
                {
                    options = options with { AllowToneMap = false };
                    notes.Add(Loc.T("note.toneMapFailed"));
                }
                else if (cmd.CopiesAudio)
                {
                    options = options with { AllowAudioCopy = false };
                    notes.Add(Loc.T("note.audioReencoded"));
                }
                else if (cmd.CopiesVideo)
                {
                    options = options with { AllowVideoCopy = false };
                    notes.Add(Loc.T("note.videoReencoded"));
                }
                else
                {
                    break; // nothing further to try
                }
            }
        }
        finally
        {
            OutputPaths.Release(output);
        }

        // The last attempt's error text feeds both the translated one-line message and the raw
        // details.
        var full = run?.ErrorText ?? "";
        return new ConversionResult
        {
            Error = ErrorTranslator.Translate(full),
            ErrorDetails = full,
            Encoder = encoder,
            Notes = notes,
            InputBytes = inputBytes,
        };
    }

    /// <summary>
    /// Builds the status line: for Percent 42.6, Speed 1.5 and a remaining time, it yields "43 % ·
    /// 1.5x · " plus the localized remaining text. A speed of 12.4 shows as "12x".
    /// </summary>
    private static string FormatProgress(FfmpegProgress p)
    {
        var parts = new List<string>();
        if (p.Percent is { } pct)
        {
            parts.Add(pct.ToString("0", Loc.Culture) + " %");
        }
        else
        {
            parts.Add(Loc.T("progress.processed", MediaInfo.FormatDuration(p.Processed)));
        }
        if (p.Speed is { } speed)
        {
            parts.Add(speed.ToString(speed < 10 ? "0.0" : "0", Loc.Culture) + "x");
        }
        if (p.Remaining is { } remaining)
        {
            parts.Add(Loc.T("progress.remaining", MediaInfo.FormatDuration(remaining)));
        }
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Returns 0 for a missing file or any exception, so callers treat 0 as no usable output.
    /// </summary>
    internal static long TryLength(string path)
    {
        try
        {
            var fi = new FileInfo(path);
            return fi is { Exists: true } ? fi.Length : 0;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    /// <summary>
    /// Errors are swallowed, so a failed cleanup cannot replace the result being returned.
    /// </summary>
    internal static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception)
        {
        }
    }
}
