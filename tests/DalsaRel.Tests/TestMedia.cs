/*
 * Base class for every test here. It gives each test its own temporary folder and settings home,
 * finds ffmpeg on PATH, and makes clips, images and probes. xUnit creates one instance per test,
 * so the constructor and Dispose bracket each test.
 */
using System.Diagnostics;
using DalsaRel.Core;
using ImageMagick;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalsaRel.Tests;

/// <summary>
/// Each test gets its own settings folder (DALSAREL_HOME, English) and a work folder; media is
/// made here with ffmpeg's lavfi sources and Magick.NET.
/// </summary>
public abstract class TestMedia : IDisposable
{
    /// <summary>Debian's ffmpeg, found on PATH.</summary>
    public static readonly string Ffmpeg = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(':')
        .Select(d => Path.Combine(d, "ffmpeg")).First(File.Exists);

    /// <summary>
    /// A fresh temporary folder for each test instance, deleted in Dispose.
    /// </summary>
    protected readonly string Dir = Directory.CreateTempSubdirectory("dalsarel-").FullName;

    protected TestMedia()
    {
        Directory.CreateDirectory(Path.Combine(Dir, "home"));
        // Settings are read and written under this folder, so no test touches another test's
        // settings.
        Environment.SetEnvironmentVariable("DALSAREL_HOME", Path.Combine(Dir, "home"));
        // Every test starts from a settings file that sets only the language.
        File.WriteAllText(Path.Combine(Dir, "home", "settings.json"), """{ "language": "en" }""");
        Loc.SetLanguage("en");
    }

    public virtual void Dispose() => Directory.Delete(Dir, recursive: true);

    protected string PathOf(string name) => Path.Combine(Dir, name);

    /// <summary>testsrc with a sine tone; extra arguments go before the output.</summary>
    protected string Clip(string name, double seconds = 1, params string[] extra)
    {
        var path = PathOf(name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // testsrc gives a 320×240 picture at 25 fps and sine gives a tone. -shortest ends the file
        // with the shorter stream, and both streams last the given number of seconds.
        var args = new List<string>
        {
            "-v", "error", "-y", "-f", "lavfi", "-i", $"testsrc=d={seconds}:s=320x240:r=25",
            "-f", "lavfi", "-i", $"sine=d={seconds}", "-shortest",
        };
        // Extra arguments land after the inputs and before the output path, so they apply to the
        // output, for example codec choices.
        args.AddRange(extra);
        args.Add(path);
        RunFfmpeg(args);
        return path;
    }

    protected static void RunFfmpeg(IEnumerable<string> args)
    {
        var start = new ProcessStartInfo(Ffmpeg) { RedirectStandardError = true };
        foreach (var a in args) start.ArgumentList.Add(a);
        using var p = Process.Start(start)!;
        // Stderr is read to the end before waiting, so ffmpeg cannot block on a full pipe. The
        // same text becomes the failure message.
        var err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, err);
    }

    protected string Image(string name, uint width, uint height)
    {
        var path = PathOf(name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A solid-colour image; Magick.NET picks the file format from the extension.
        using var image = new MagickImage(MagickColors.OrangeRed, width, height);
        image.Write(path);
        return path;
    }

    /// <summary>
    /// Blocks on the async probe, since the callers are synchronous.
    /// </summary>
    protected static MediaInfo Probe(string file) => MediaProbe.ProbeAsync(Ffmpeg, file).GetAwaiter().GetResult();
}
