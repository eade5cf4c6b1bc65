/*
 * Command-line front end for a media converter: Main runs Cli.RunAsync and turns its exceptions
 * into exit codes. RunAsync loads the saved settings and parses the arguments left to right. It
 * then takes exactly one path: list presets, report hardware, probe files, print ffmpeg commands,
 * or convert. Conversion starts a task per file, and a semaphore bounds how many run at once. The
 * tasks share a console lock and a failure counter that decides the exit code.
 */
using DalsaRel.Core;

internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        try { return await Cli.RunAsync(args); }
        catch (Exception ex) when (ex is ArgumentException or FormatException)
        {
            Console.Error.WriteLine("Error: " + ex.Message);
            // Bad arguments, bad numbers and unknown enum names exit with 2, the same code as
            // running with no arguments.
            return 2;
        }
        catch (ConversionException ex)
        {
            Console.Error.WriteLine("Error: " + ex.Message);
            // A ConversionException that escapes RunAsync, such as one thrown while probing in
            // --print mode, exits with 1.
            return 1;
        }
        // Ctrl+C: files still waiting for a slot or being probed end here; the run exits with 1.
        catch (OperationCanceledException) { return 1; }
    }
}

internal static class Cli
{
    /// <summary>
    /// IProgress without a synchronization context: the handler runs at once and writes the progress to the console.
    /// </summary>
    private sealed class SyncProgress<T>(Action<T> handler) : IProgress<T>
    {
        /// <summary>
        /// The handler may run on whichever thread reports, which is why the console handler below
        /// takes writeLock.
        /// </summary>
        public void Report(T value) => handler(value);
    }
    public static async Task<int> RunAsync(string[] args)
    {
        var settings = SettingsStore.Load();
        // Only the first argument is checked for help; an empty command line counts as a usage
        // error (2), while an explicit help request returns 0.
        if (args.Length == 0 || args[0] is "-h" or "--help" or "/?")
        {
            Console.WriteLine(Loc.T("cli.help"));
            return args.Length == 0 ? 2 : 0;
        }

        string? presetId = null, outDir = null;
        // Values start from the saved settings and options override them for this run; only the
        // --hw path saves settings back, including a path given with --ffmpeg.
        int parallel = settings.MaxParallel;
        var gpu = settings.Gpu;
        bool printCommand = false;
        string? action = null;
        var files = new List<string>();

        for (int i = 0; i < args.Length; i++)
        {
            // Val consumes the next argument by advancing i; for "-p" given last, i reaches
            // args.Length and the message names args[i - 1], which is "-p".
            string Val() => ++i < args.Length ? args[i] : throw new ArgumentException(Loc.T("cli.missingValue", args[i - 1]));
            switch (args[i])
            {
                // When several action flags are given, the last one wins.
                case "--list": action = "list"; break;
                case "--probe": action = "probe"; break;
                case "--hw": action = "hw"; break;
                case "-p" or "--preset": presetId = Val(); break;
                case "-o" or "--out": outDir = Path.GetFullPath(Val()); break;
                // Parsed with the invariant culture so the number does not depend on the user's
                // locale; a non-numeric value throws FormatException, which Main reports as a
                // usage error.
                case "--jobs" or "-j": parallel = int.Parse(Val(), System.Globalization.CultureInfo.InvariantCulture); break;
                case "--gpu": gpu = Enum.Parse<GpuVendor>(Val(), true); break;
                case "--print": printCommand = true; break;
                case "--ffmpeg": settings.FfmpegPath = Val(); break;
                // Presets are localized again so that their names follow the newly chosen
                // language.
                case "--lang": Loc.SetLanguage(Val());
                    DefaultPresets.Localize(settings.Presets); break;
                // Anything unrecognized, including an unknown option starting with '-', is taken
                // as an input path.
                default: files.Add(args[i]); break;
            }
        }

        if (action == "list")
        {
            foreach (var g in settings.Presets.GroupBy(p => p.Group))
            {
                Console.WriteLine();
                // Presets with an empty group are shown under the localized main heading.
                Console.WriteLine(g.Key == "" ? Loc.T("group.main") : g.Key);
                foreach (var p in g)
                    Console.WriteLine($"  {p.Id,-16} {p.Name}");
            }
            return 0;
        }

        string? ffmpeg = FfmpegLocator.Find(settings.FfmpegPath);
        // The lookup ignores case and runs before the action branches, so an unknown id fails even
        // with --probe or --hw.
        var preset = presetId is null
            ? null
            : settings.Presets.FirstOrDefault(p => p.Id.Equals(presetId, StringComparison.OrdinalIgnoreCase))
              ?? throw new ArgumentException(Loc.T("cli.unknownPreset", presetId));

        // Probing works without ffmpeg; conversion without a preset also needs ffmpeg, so it exits
        // with 3 before the missing-preset error.
        bool needsFfmpeg = action is "hw" || (action != "probe" && preset?.IsImage != true);
        if (ffmpeg is null && needsFfmpeg)
        {
            Console.Error.WriteLine(Loc.T("cli.noFfmpeg"));
            return 3;
        }

        if (action == "hw")
        {
            Console.WriteLine("ffmpeg: " + ffmpeg + " (" + await FfmpegLocator.GetVersionAsync(ffmpeg!) + ")");
            var hw = await HardwareDetector.DetectAsync(ffmpeg!);
            Console.WriteLine("GPU: " + hw.Describe());
            Console.WriteLine("Encoders: " + (hw.Encoders.Count > 0 ? string.Join(", ", hw.Encoders.Order()) : "-"));
            // The detection result is cached together with the ffmpeg path, so later runs with the
            // same ffmpeg can skip detection.
            settings.HardwareCache = HardwareCache.From(ffmpeg!, hw);
            SettingsStore.Save(settings);
            return 0;
        }

        var expanded = Formats.ExpandPaths(files);

        if (action == "probe")
        {
            foreach (var file in expanded)
            {
                try
                {
                    var m = await MediaProbe.ProbeAsync(ffmpeg ?? "", file);
                    Console.WriteLine($"{Path.GetFileName(file)}: {m.Describe()}");
                    if (!m.IsImage)
                        Console.WriteLine($"    format={m.Format} video={m.VideoCodec} pix={m.PixelFormat} bits={m.BitDepth} hdr={m.IsHdr} " +
                                          $"audio={m.AudioCodec} tracks={m.AudioStreamCount} channels={m.MaxAudioChannels} subs=[{string.Join(",", m.SubtitleCodecs)}]");
                }
                catch (ConversionException ex) { Console.WriteLine($"{Path.GetFileName(file)}: ERROR {ex.Message}"); }
            }
            return 0;
        }

        if (preset is null) throw new ArgumentException(Loc.T("cli.needPreset"));
        if (expanded.Count == 0) throw new ArgumentException(Loc.T("cli.noFiles"));

        // The cached GPU check from the settings first; hardware is detected only when the cache does not fit this ffmpeg.
        var cached = ffmpeg is not null && settings.HardwareCache?.Matches(ffmpeg) == true
            ? new HardwareCaps(settings.HardwareCache.Encoders)
            : null;
        var hardware = new HardwareService(ffmpeg ?? "", cached);
        // The engine receives the detection call as a delegate and reads gpu through a lambda, so
        // hardware is only queried when a conversion asks for it.
        var engine = new ConversionEngine(ffmpeg ?? "", hardware.GetAsync, () => gpu);

        if (printCommand)
        {
            if (preset.IsImage)
            {
                // An image preset prints one preview line without probing any file.
                Console.WriteLine(CommandBuilder.Preview(preset, null, gpu));
                return 0;
            }
            // Hardware is queried only for GPU presets. For those, ffmpeg is known to be non-null
            // because a missing ffmpeg already returned 3.
            var hw = preset.UseGpu ? await hardware.GetAsync() : null;
            foreach (var file in expanded)
            {
                var info = await MediaProbe.ProbeAsync(ffmpeg!, file);
                string outPath = Path.Combine(outDir ?? Path.GetDirectoryName(file)!,
                    Path.GetFileNameWithoutExtension(file) + "." + CommandBuilder.ResolveExtension(preset, info));
                Console.WriteLine(CommandBuilder.Build(preset, info, file, outPath, hw, gpu));
            }
            return 0;
        }

        using var cts = new CancellationTokenSource();
        // Setting e.Cancel keeps the process alive, so cancellation flows through the token
        // instead of killing ffmpeg work abruptly.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };

        // One file at a time shows progress on one line; in parallel or with redirected output it is off and only the results are printed.
        bool showLiveProgress = parallel == 1 && !Console.IsOutputRedirected;
        // A --jobs value of zero or below is treated as 1.
        var gate = new SemaphoreSlim(Math.Max(1, parallel));
        var writeLock = new object();
        int failures = 0;

        async Task ConvertOne(string input)
        {
            // Waiting is cancellable, so queued files not yet started end with
            // OperationCanceledException from WhenAll, which Main turns into exit code 1.
            await gate.WaitAsync(cts.Token);
            try
            {
                string name = Path.GetFileName(input);
                IProgress<ConversionUpdate>? progress = showLiveProgress
                    ? new SyncProgress<ConversionUpdate>(u =>
                    {
                        // The carriage return rewrites the same line, and padding to at most 100
                        // columns (or the buffer width minus one) hides leftovers from a longer
                        // earlier update without wrapping.
                        lock (writeLock) Console.Write(("\r  " + name + ": " + u.Text).PadRight(Math.Min(Console.BufferWidth - 1, 100)));
                    })
                    : null;
                ConversionResult r;
                try { r = await engine.ConvertAsync(input, preset, null, outDir, progress, cts.Token); }
                catch (ConversionException ex) { r = new ConversionResult { Error = ex.Message, ErrorDetails = ex.Details }; }

                lock (writeLock)
                {
                    // Blanks the progress line before the result is printed in its place.
                    if (showLiveProgress) Console.Write("\r" + new string(' ', Math.Min(Console.BufferWidth - 1, 100)) + "\r");
                    if (r.Success)
                    {
                        Console.WriteLine($"OK    {name} -> {Path.GetFileName(r.OutputPath)} ({Size(r.OutputBytes)}, {r.Encoder})");
                        foreach (string note in r.Notes)
                            Console.WriteLine("      " + Loc.T("cli.note") + ": " + note);
                    }
                    else
                    {
                        Interlocked.Increment(ref failures);
                        Console.WriteLine($"{(r.Canceled ? "CANCEL" : "ERROR")} {name}: {r.Error}");
                        if (!string.IsNullOrWhiteSpace(r.ErrorDetails))
                            foreach (string line in r.ErrorDetails.Split('\n').TakeLast(4))
                                Console.WriteLine("      ffmpeg: " + line.Trim());
                    }
                }
            }
            finally { gate.Release(); }
        }

        // Every task starts at once, and the semaphore decides how many actually convert.
        await Task.WhenAll(expanded.Select(ConvertOne));
        return failures == 0 ? 0 : 1;
    }

    /// <summary>
    /// Example: 1,572,864 bytes is at least 1 &lt;&lt; 20, so the result is 1.5 MB (decimal
    /// separator per Loc.Culture); 500 bytes gives 0 KB.
    /// </summary>
    private static string Size(long bytes) =>
        bytes >= 1L << 30 ? (bytes / 1073741824.0).ToString("0.0", Loc.Culture) + " GB"
        : bytes >= 1L << 20 ? (bytes / 1048576.0).ToString("0.0", Loc.Culture) + " MB"
        : (bytes / 1024.0).ToString("0", Loc.Culture) + " KB";
}
