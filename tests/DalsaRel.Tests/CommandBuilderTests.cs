using DalsaRel.Core;

namespace DalsaRel.Tests;

/// <summary>The branches of the ffmpeg command: filters, audio, subtitles and the copy fallback.</summary>
public class CommandBuilderTests
{
    private static readonly MediaInfo Sdr = new()
    {
        VideoCodec = "h264", Width = 1920, Height = 1080, BitDepth = 8,
        AudioCodec = "aac", AudioStreamCount = 2, MaxAudioChannels = 2, AudioSampleRate = 48000,
    };

    public CommandBuilderTests() => Loc.SetLanguage("en");

    private static Preset Video(Action<Preset>? tweak = null)
    {
        var p = new Preset { Id = "t", Extension = "mp4", VideoCodec = VideoCodec.H264, AudioCodec = AudioCodec.Aac };
        tweak?.Invoke(p);
        return p;
    }

    private static string Args(Preset p, MediaInfo m, string output = "out.mp4", BuildOptions? o = null)
        => string.Join(" ", CommandBuilder.Build(p, m, "in.mov", output, options: o).Args);

    private static string Filter(BuiltCommand cmd) => cmd.Args[cmd.Args.IndexOf("-vf") + 1];

    [Fact]
    public void Filters_FollowThePreset_InOrder()
    {
        var plain = CommandBuilder.Build(Video(), Sdr, "in.mov", "out.mp4");
        Assert.Equal("crop=trunc(iw/2)*2:trunc(ih/2)*2", Filter(plain));

        var all = CommandBuilder.Build(Video(p => { p.Rotation = 90; p.MaxShortSide = 720; p.Fps = 15; }), Sdr, "in.mov", "out.mp4");
        var f = Filter(all);
        Assert.StartsWith("transpose=clock,scale=", f);
        Assert.EndsWith(",fps=15", f);
        Assert.DoesNotContain("crop", f);

        var half = Filter(CommandBuilder.Build(Video(p => p.ScalePercent = 50), Sdr, "in.mov", "out.mp4"));
        Assert.Contains("iw*0.5", half);

        var gif = CommandBuilder.Build(Video(p => { p.VideoCodec = VideoCodec.Gif; p.Extension = "gif"; }), Sdr, "in.mov", "out.gif");
        Assert.Contains("palettegen", Filter(gif));
        Assert.Contains("-an", gif.Args);
        Assert.Equal("0", gif.Args[gif.Args.IndexOf("-loop") + 1]);
    }

    [Fact]
    public void Hdr_IsToneMappedForH264_KeptAs10BitForHevc()
    {
        var hdr = new MediaInfo { VideoCodec = "hevc", BitDepth = 10, IsHdr = true, Width = 3840, Height = 2160 };
        var h264 = CommandBuilder.Build(Video(), hdr, "in.mov", "out.mp4");
        Assert.True(h264.UsesToneMap);
        Assert.StartsWith("zscale=t=linear", Filter(h264));

        var hevc = CommandBuilder.Build(Video(p => p.VideoCodec = VideoCodec.Hevc), hdr, "in.mov", "out.mp4");
        Assert.False(hevc.UsesToneMap);
        Assert.Contains("yuv420p10le", hevc.Args);
        Assert.Equal("hvc1", hevc.Args[hevc.Args.IndexOf("-tag:v") + 1]);
    }

    [Fact]
    public void Audio_CodecChoices_FollowPresetSourceAndContainer()
    {
        var surround = new MediaInfo { VideoCodec = "h264", AudioCodec = "ac3", AudioStreamCount = 1, MaxAudioChannels = 6, AudioHighBitDepth = true };
        var mp3 = new Preset { Extension = "mp3", AudioCodec = AudioCodec.Mp3 };

        Assert.Contains("-map 0:a:0 -c:a libmp3lame -q:a 2 -ac 2", Args(mp3, surround, "out.mp3"));
        mp3.AudioBitrate = 256;
        Assert.Contains("-b:a 256k", Args(mp3, surround, "out.mp3"));
        Assert.Contains("-b:a 384k", Args(Video(), surround));
        Assert.Contains("-map 0:a -c:a aac -b:a 192k", Args(Video(), Sdr));
        Assert.Contains("pcm_s24le", Args(new Preset { Extension = "wav", AudioCodec = AudioCodec.Wav }, surround, "out.wav"));

        // A copy that is not allowed becomes the container's own codec.
        var copy = Video(p => { p.Extension = "webm"; p.VideoCodec = VideoCodec.Vp9; p.AudioCodec = AudioCodec.Copy; });
        Assert.Contains("-c:a copy", Args(copy, Sdr, "out.webm"));
        Assert.Contains("-c:a libopus", Args(copy, Sdr, "out.webm", new BuildOptions { AllowAudioCopy = false }));

        Assert.Throws<ConversionException>(() => Args(mp3, new MediaInfo { VideoCodec = "h264" }, "out.mp3"));
    }

    [Fact]
    public void Subtitles_MappedWhereTheContainerCarriesThem()
    {
        var text = new MediaInfo { VideoCodec = "h264", SubtitleCodecs = ["subrip"], HasAttachments = true };
        var bitmap = new MediaInfo { VideoCodec = "h264", SubtitleCodecs = ["hdmv_pgs_subtitle"] };

        Assert.Contains("-map 0:s? -c:s mov_text", Args(Video(), text));
        Assert.Contains("-map 0:s? -c:s copy -map 0:t? -c:t copy", Args(Video(), text, "out.mkv"));
        Assert.Contains("-c:s webvtt", Args(Video(), text, "out.webm"));
        Assert.DoesNotContain("0:s", Args(Video(), bitmap));
        Assert.Contains("-c:s copy", Args(Video(), bitmap, "out.mkv"));
        Assert.DoesNotContain("0:s", Args(Video(), text, "out.mp4", new BuildOptions { IncludeSubtitles = false }));
    }

    [Fact]
    public void VideoCopy_FallsBackToTheSourceFamilyAtQuality90()
    {
        var remux = Video(p => { p.VideoCodec = VideoCodec.Copy; p.AudioCodec = AudioCodec.Copy; });
        var copy = CommandBuilder.Build(remux, Sdr, "in.mov", "out.mp4");
        Assert.True(copy.CopiesVideo);
        Assert.Contains("-map 0:V -c:v copy", string.Join(" ", copy.Args));

        var hevc = new MediaInfo { VideoCodec = "hevc", AudioStreamCount = 1, MaxAudioChannels = 2 };
        var encoded = CommandBuilder.Build(remux, hevc, "in.mov", "out.mp4", options: new BuildOptions { AllowVideoCopy = false });
        Assert.Equal("libx265", encoded.VideoEncoder);
        Assert.Equal(CommandBuilder.Crf(VideoCodec.Hevc, 90).ToString(), encoded.Args[encoded.Args.IndexOf("-crf") + 1]);
        Assert.Equal(VideoCodec.Copy, remux.VideoCodec);
    }

    [Fact]
    public void Gpu_PicksTheVendorsEncoder_OrNotesItsAbsence()
    {
        var gpu = Video(p => p.UseGpu = true);
        var caps = new HardwareCaps(["h264_qsv", "h264_nvenc"]);
        Assert.Equal("h264_nvenc", CommandBuilder.Build(gpu, Sdr, "in.mov", "out.mp4", caps).VideoEncoder);
        Assert.Equal("h264_qsv", CommandBuilder.Build(gpu, Sdr, "in.mov", "out.mp4", caps, GpuVendor.Intel).VideoEncoder);

        var none = CommandBuilder.Build(gpu, Sdr, "in.mov", "out.mp4", new HardwareCaps([]));
        Assert.True(none.GpuUnavailable);
        Assert.Equal("libx264", none.VideoEncoder);
    }

    [Fact]
    public void ImagePreset_ExtensionFollowsFormat_AndDescribesQuality()
    {
        var image = DefaultPresets.Create().Single(p => p.Id == "img-webp");
        Assert.Equal("webp", image.Extension);
        Assert.Equal("Quality 85", CommandBuilder.DescribeQuality(image));
        image.ImageFormat = ImageFormat.Png;
        Assert.Equal("png", image.Extension);
        Assert.Equal("Lossless", CommandBuilder.DescribeQuality(image));
    }
}
