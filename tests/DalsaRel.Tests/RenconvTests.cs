/*
 * Runs renconv end to end by invoking its entry point in-process, capturing the exit code and all
 * console text, and checking the real files it writes. Tests pass --ffmpeg where video or audio
 * work needs it, and leave it out to check that images work without ffmpeg and that a video run
 * without it exits 3. The exit codes checked are 0 for success, 1 for a failed or cancelled file,
 * 2 for usage errors and 3 for missing ffmpeg. Only the cancel test starts a separate process, so
 * that it can send a real interrupt signal.
 */
using System.Diagnostics;
using System.Text.Json;
using DalsaRel.Core;

namespace DalsaRel.Tests;

/// <summary>renconv's jobs, run through its own Main.</summary>
public class RenconvTests : TestMedia
{
    /// <summary>
    /// Console.Out and Console.Error are process-wide, so every swap of them goes through this
    /// lock.
    /// </summary>
    private static readonly object ConsoleLock = new();

    /// <summary>Runs renconv's entry point and gives its exit code and everything it printed.</summary>
    private static (int Code, string Out) Renconv(params string[] args)
    {
        lock (ConsoleLock)
        {
            var (stdout, stderr) = (Console.Out, Console.Error);
            var text = new StringWriter();
            Console.SetOut(text);
            // Both streams go into one writer, so tests see errors and normal output in the order
            // they were printed.
            Console.SetError(text);
            try
            {
                // The assembly holding Cli is renconv's. Its entry point takes the whole argument
                // array as its single parameter and must return an int.
                var main = typeof(Cli).Assembly.EntryPoint!;
                var code = (int)main.Invoke(null, [args])!;
                return (code, text.ToString());
            }
            finally
            {
                // The streams are restored in finally, so a Main that throws does not leave later
                // tests writing into this writer.
                Console.SetOut(stdout);
                Console.SetError(stderr);
            }
        }
    }

    [Fact]
    public void Help_BareIsUsageError_FlagSucceeds()
    {
        var bare = Renconv();
        // A run with no arguments is a usage error (2) that still prints the help text. Asking for
        // --help succeeds with 0.
        Assert.Equal(2, bare.Code);
        Assert.Contains("--preset", bare.Out);
        Assert.Equal(0, Renconv("--help").Code);
    }

    [Fact]
    public void List_ShowsGroupsInChosenLanguage()
    {
        var en = Renconv("--list");
        Assert.Equal(0, en.Code);
        Assert.Contains("Main", en.Out);
        Assert.Matches(@"mp4-h264\s+MP4 \(H\.264\)", en.Out);
        var es = Renconv("--lang", "es", "--list").Out;
        Assert.Contains("Principales", es);
        Assert.Contains("Imagen PNG", es);
        // Once Spanish is chosen, the listing must not contain the text "preset.".
        Assert.DoesNotContain("preset.", es);
    }

    [Fact]
    public void Probe_DescribesVideoAudioAndImage_ImageWithoutFfmpeg()
    {
        var video = Clip("a.mp4");
        var audio = PathOf("b.wav");
        // A one-second stereo sine WAV, so the probe should report PCM audio with two channels.
        RunFfmpeg(["-v", "error", "-f", "lavfi", "-i", "sine=d=1", "-ac", "2", audio]);
        var image = Image("c.png", 64, 48);

        var (code, text) = Renconv("--ffmpeg", Ffmpeg, "--probe", video, audio, image);
        Assert.Equal(0, code);
        Assert.Contains("a.mp4: 320×240", text);
        Assert.Contains("video=h264", text);
        Assert.Contains("b.wav:", text);
        Assert.Contains("audio=pcm_s16le tracks=1 channels=2", text);
        Assert.Contains("c.png: PNG · 64×48", text);

        // No ffmpeg anywhere: images still probe.
        Assert.Contains("c.png: PNG · 64×48", Renconv("--probe", image).Out);
    }

    [Fact]
    public void Hw_ReportsNoGpu_CachesIt_AndConversionUsesTheCache()
    {
        var (code, text) = Renconv("--ffmpeg", Ffmpeg, "--hw");
        Assert.Equal(0, code);
        Assert.Contains("GPU: none", text);
        // --hw stores its result in the settings file under this test's DALSAREL_HOME.
        var settings = File.ReadAllText(SettingsStore.FilePath);
        Assert.Contains("\"hardwareCache\"", settings);

        // A cached encoder that cannot run here proves the cache is read: the GPU is tried,
        // fails, and the step-down retry encodes with the processor.
        var cached = JsonSerializer.Deserialize<AppSettings>(settings, Json.Options)!;
        cached.HardwareCache!.Encoders = ["h264_nvenc"];
        SettingsStore.Save(cached);
        var clip = Clip("a.mp4");
        // No --ffmpeg is passed here, yet success is expected from what the --hw run saved.
        var run = Renconv("-p", "gpu-mp4-h264", clip);
        Assert.Equal(0, run.Code);
        Assert.Contains("h264_nvenc failed", run.Out);
        Assert.Contains("libx264", run.Out);
    }

    [Theory]
    [InlineData("mp4-h264", "a.mp4", 320, 240)]
    [InlineData("webm-vp9", "a.webm", 320, 240)]
    [InlineData("gif", "a.gif", 320, 240)]
    [InlineData("remux-mkv", "a.mkv", 320, 240)]
    [InlineData("rot-right", "a.mp4", 240, 320)]
    [InlineData("audio-mp3", "a.mp3", 0, 0)]
    [InlineData("audio-flac", "a.flac", 0, 0)]
    public void Convert_VideoAndAudioPresets_WriteRealFiles(string preset, string output, int width, int height)
    {
        // The clip sits in a subfolder and -o sends the output to a separate folder, so output
        // names carry no (1) suffix.
        var clip = Clip("in/a.mp4");
        var (code, text) = Renconv("--ffmpeg", Ffmpeg, "-p", preset, "-o", PathOf("out"), clip);
        Assert.Equal(0, code);
        Assert.StartsWith("OK    a.mp4 -> " + output, text);

        var made = Probe(PathOf("out/" + output));
        // rot-right turns 320×240 into 240×320. The audio presets give 0×0 because the output has
        // no video stream.
        Assert.Equal(width, made.Width);
        Assert.Equal(height, made.Height);
        // Only the gif preset drops the audio track.
        Assert.Equal(preset != "gif", made.HasAudio);
    }

    [Theory]
    [InlineData("img-png", "c.png", 640, 480)]
    [InlineData("img-small", "c.jpg", 1920, 1440)]
    [InlineData("img-rot-right", "c.tif", 480, 640)]
    public void Convert_ImagePresets_WriteRealFiles_WithoutFfmpeg(string preset, string output, int width, int height)
    {
        // Each input format differs from its preset's output format, so the new extension shows a
        // real conversion. img-small turns 2560×1920 into 1920×1440, keeping the 4:3 ratio.
        // img-rot-right turns 640×480 into 480×640.
        var input = preset == "img-small" ? Image("in/c.png", 2560, 1920)
            : preset == "img-png" ? Image("in/c.jpg", 640, 480)
            : Image("in/c.tif", 640, 480);
        // No --ffmpeg is passed: images convert without it. Probe below still uses ffmpeg to read
        // the result.
        var (code, text) = Renconv("-p", preset, "-o", PathOf("out"), input);
        Assert.Equal(0, code);
        Assert.Contains("-> " + output, text);

        var made = Probe(PathOf("out/" + output));
        Assert.Equal((width, height), (made.Width, made.Height));
    }

    [Fact]
    public void Convert_FolderInParallel_ConvertsEveryFileInside()
    {
        Clip("in/a.mp4");
        Clip("in/sub/b.mov");
        // A folder input is searched including its subfolders. With -j 2, two files convert at
        // once, so their lines may print in either order and are checked with Contains.
        var (code, text) = Renconv("--ffmpeg", Ffmpeg, "-p", "mp4-h264", "-j", "2", "-o", PathOf("out"), PathOf("in"));
        Assert.Equal(0, code);
        Assert.Contains("OK    a.mp4 -> a.mp4", text);
        Assert.Contains("OK    b.mov -> b.mp4", text);
    }

    [Fact]
    public void Convert_DamagedInput_GivesTranslatedErrorAndFfmpegLines()
    {
        var bad = PathOf("bad.mp4");
        // 4096 bytes that form no media file.
        File.WriteAllBytes(bad, Enumerable.Range(0, 4096).Select(i => (byte)(i * 7)).ToArray());
        var (code, text) = Renconv("--ffmpeg", Ffmpeg, "-p", "mp4-h264", bad);
        Assert.Equal(1, code);
        Assert.Contains("ERROR bad.mp4: The file is not a media file or it is damaged.", text);
        // ffmpeg's own lines follow the translated message, indented under it.
        Assert.Contains("      ffmpeg: ", text);
    }

    [Fact]
    public void Cancel_WithFilesWaitingForASlot_ReportsCancelAndExits1()
    {
        // Three 20-second clips run with -j 1, so only the first converts while the others wait
        // for a slot.
        var a = Clip("in/a.mp4", 20);
        File.Copy(a, PathOf("in/b.mp4"));
        File.Copy(a, PathOf("in/c.mp4"));
        // A separate dotnet process is used so that SIGINT reaches renconv's own handling and not
        // the test runner.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in new[] { typeof(Cli).Assembly.Location, "--ffmpeg", Ffmpeg, "-p", "mp4-av1", "-j", "1", "-o", PathOf("out"), a, PathOf("in/b.mp4"), PathOf("in/c.mp4") })
            start.ArgumentList.Add(arg);
        using var renconv = Process.Start(start)!;
        // Both pipes are drained asynchronously before waiting, so a full pipe buffer cannot block
        // the child process.
        var stdout = renconv.StandardOutput.ReadToEndAsync();
        var stderr = renconv.StandardError.ReadToEndAsync();

        // The first output is reserved once its probe is done, so Ctrl+C lands mid-conversion.
        SpinWait.SpinUntil(() => Directory.Exists(PathOf("out")) && Directory.EnumerateFiles(PathOf("out")).Any(), TimeSpan.FromSeconds(60));
        // kill -INT sends the same signal as Ctrl+C.
        Process.Start("sh", ["-c", $"kill -INT {renconv.Id}"])!.WaitForExit();
        renconv.WaitForExit();

        Assert.Equal(1, renconv.ExitCode);
        // Only the running file is reported; the two waiting files print nothing.
        Assert.Equal("CANCEL a.mp4: Cancelled", stdout.Result.Trim());
        Assert.Equal("", stderr.Result);
        // The partial output of a.mp4 has been removed.
        Assert.Empty(Directory.EnumerateFiles(PathOf("out")));
    }

    [Fact]
    public void Print_ShowsFfmpegCommand_OrImageSteps()
    {
        var clip = Clip("a.mp4");
        // --print shows the ffmpeg command without running it.
        var video = Renconv("--ffmpeg", Ffmpeg, "--print", "-p", "mp4-h264", clip);
        Assert.Equal(0, video.Code);
        Assert.Contains("ffmpeg -hide_banner", video.Out);
        Assert.Contains("-c:v libx264", video.Out);
        // a (1).mp4 is the name a real run would take beside a.mp4, so its absence shows nothing
        // was written.
        Assert.False(File.Exists(PathOf("a (1).mp4")));

        // x.jpg does not exist, yet the image steps still print.
        var image = Renconv("--print", "-p", "img-png", "x.jpg");
        Assert.Contains("ImageMagick: read → straighten → PNG", image.Out);

        var junk = PathOf("junk.mp4");
        File.WriteAllText(junk, "not media");
        // For video, --print still probes the input. A non-media file therefore fails with exit
        // code 1 and prints only the error line.
        var bad = Renconv("--ffmpeg", Ffmpeg, "--print", "-p", "mp4-h264", junk);
        Assert.Equal(1, bad.Code);
        Assert.Equal("Error: The file is not a media file or it is damaged.", bad.Out.Trim());
    }

    [Fact]
    public void UsageErrors_Exit2_NoFfmpeg_Exit3()
    {
        var clip = Clip("a.mp4");
        var unknown = Renconv("--ffmpeg", Ffmpeg, "-p", "nope", clip);
        Assert.Equal(2, unknown.Code);
        Assert.Contains("Error: unknown preset", unknown.Out);
        // -p is the last argument and has no value.
        Assert.Equal(2, Renconv("--ffmpeg", Ffmpeg, clip, "-p").Code);
        // A preset is given but no input files.
        Assert.Equal(2, Renconv("--ffmpeg", Ffmpeg, "-p", "mp4-h264").Code);
        var badNumber = Renconv("--ffmpeg", Ffmpeg, "-p", "mp4-h264", "-j", "abc", clip);
        Assert.Equal(2, badNumber.Code);
        Assert.StartsWith("Error: ", badNumber.Out);
        // With no --ffmpeg and only the test's language-only settings, a video conversion exits
        // with 3.
        Assert.Equal(3, Renconv("-p", "mp4-h264", clip).Code);
    }
}
