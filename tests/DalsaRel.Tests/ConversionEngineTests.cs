/*
 * Drives ConversionEngine against real ffmpeg on clips that TestMedia makes, and tests the static
 * OutputPaths name reservation. Each test builds a fresh engine with an empty HardwareCaps list
 * and GpuVendor.Auto. Each result is checked through its Success, Notes and Encoder fields, and by
 * probing the written file.
 */
using DalsaRel.Core;

namespace DalsaRel.Tests;

/// <summary>The engine's step-down retry, its progress and cancel, and the output names.</summary>
public class ConversionEngineTests : TestMedia
{
    private static ConversionEngine Engine()
        => new(Ffmpeg, () => Task.FromResult(new HardwareCaps([])), () => GpuVendor.Auto);

    private static Preset Default(string id) => DefaultPresets.Create().Single(p => p.Id == id);

    [Fact]
    public async Task FailedCopy_StepsDownOneFeature_AndNotesIt()
    {
        // MP4 cannot carry PCM audio: the copy fails before any video, then AAC is used.
        var clip = Clip("a.mkv", 1, "-c:v", "libx264", "-c:a", "pcm_s16le");
        // The preset is remux-mp4, with null progress. The single note and Encoder "copy" show
        // that the video stayed copied and only the audio stepped down to AAC.
        var result = await Engine().ConvertAsync(clip, Default("remux-mp4"), null, PathOf("out"), null, CancellationToken.None);

        Assert.True(result.Success, result.ErrorDetails);
        Assert.Equal(["The audio could not be copied and was re-encoded."], result.Notes);
        Assert.Equal("copy", result.Encoder);
        Assert.Equal("aac", Probe(result.OutputPath!).AudioCodec);
    }

    [Fact]
    public async Task Progress_IsReported_AndCancelLeavesNoFile()
    {
        var clip = Clip("long.mp4", 30, "-c:v", "libx264", "-preset", "ultrafast");
        using var cts = new CancellationTokenSource();
        var seen = new List<ConversionUpdate>();
        var progress = new Progress(u =>
        {
            // Reports can arrive on the engine's threads, so the list is locked.
            lock (seen) seen.Add(u);
            // The run is cancelled on the first report with a positive percent. This stops it
            // partway, so the test can check both that progress arrived and that the partial
            // output was removed.
            if (u.Percent > 0) cts.Cancel();
        });

        var result = await Engine().ConvertAsync(clip, Default("mp4-hevc"), null, PathOf("out"), progress, cts.Token);

        Assert.True(result.Canceled);
        Assert.Contains(seen, u => u.Percent > 0 && u.Text.Contains('%'));
        Assert.Empty(Directory.GetFiles(PathOf("out")));
    }

    [Fact]
    public void OutputPaths_NumberTakenNames_AndNeverTheInput()
    {
        var input = Clip("a.mp4");
        // With no output folder the name goes beside the input. a.mp4 already exists there, so the
        // first free name is a (1).mp4. The second call gets a (2).mp4 because a (1).mp4 is still
        // reserved, though no file exists yet.
        var first = OutputPaths.Reserve(input, "mp4", null);
        var second = OutputPaths.Reserve(input, "mp4", null);
        Assert.Equal(PathOf("a (1).mp4"), first);
        Assert.Equal(PathOf("a (2).mp4"), second);

        OutputPaths.Release(first);
        // Releasing a name makes it free for the next reservation.
        Assert.Equal(first, OutputPaths.Reserve(input, "mp4", null));
        Directory.CreateDirectory(PathOf("out"));
        File.WriteAllText(PathOf("out/a.mkv"), "");
        // out/a.mkv exists on disk, so a real file also counts as taken and numbering starts at
        // (1).
        Assert.Equal(PathOf("out/a (1).mkv"), OutputPaths.Reserve(input, "mkv", PathOf("out")));
    }

    /// <summary>
    /// Calls the delegate synchronously on the reporting thread, unlike System.Progress&lt;T&gt;,
    /// which posts to a captured context. The cancel in the test therefore happens inside the
    /// report itself.
    /// </summary>
    private sealed class Progress(Action<ConversionUpdate> report) : IProgress<ConversionUpdate>
    {
        public void Report(ConversionUpdate value) => report(value);
    }
}
