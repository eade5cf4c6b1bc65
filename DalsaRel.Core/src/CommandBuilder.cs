/*
 * Turns a preset and probed input facts into an ffmpeg argument list inside a BuiltCommand, and
 * records on it which encoder was chosen and whether GPU, tone mapping, subtitles or stream copy
 * ended up being used. Build is the entry point: it checks that the input has the stream the
 * preset needs, then writes fixed global flags and the input. It hands video, audio and subtitles
 * to AddVideo, AddAudio and AddSubtitles in that order, and finishes with container-specific muxer
 * flags, the preset's extra arguments and the output path. AddVideo chooses between stream copy, a
 * GPU encoder from PickGpuEncoder and a software encoder from AddCpuEncoder, then appends the
 * filter chain from BuildFilters. The quality helpers map the preset's quality number and speed
 * name onto each encoder's own scale; DescribeQuality and Preview reuse them for display.
 */
namespace DalsaRel.Core;

/// <summary>Builds the ffmpeg argument list for a preset.</summary>
public static class CommandBuilder
{
    /// <summary>
    /// Numbers such as scale factors and frame rates are formatted with this culture so they always
    /// use a dot as the decimal separator, whatever the user's locale, since ffmpeg parses them.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// The position of a name here (0 to 8) is the shared speed scale that SpeedIndex returns. The
    /// nvenc and qsv preset tables in AddGpuEncoder have nine entries indexed by that position, so
    /// this order and count must stay in step with them.
    /// </summary>
    public static readonly string[] SpeedNames =
    {
        "ultrafast", "superfast", "veryfast", "faster", "fast", "medium", "slow", "slower", "veryslow"
    };

    /// <summary>
    /// Converts to linear light with a nominal peak of 100, switches to float RGB, converts to
    /// BT.709 primaries and compresses with the Hable curve without desaturation. It ends as 8-bit
    /// limited-range BT.709 yuv420p, which is why tone-mapped output is never treated as 10-bit.
    /// </summary>
    private const string ToneMapFilter =
        "zscale=t=linear:npl=100,format=gbrpf32le,zscale=p=bt709,"
        + "tonemap=tonemap=hable:desat=0,zscale=t=bt709:m=bt709:r=tv,format=yuv420p";

    /// <summary>
    /// Produces the full ffmpeg command.
    /// </summary>
    /// <param name="p">The preset being converted to.</param>
    /// <param name="m">Probed information about the input file.</param>
    /// <param name="input">The input file path.</param>
    /// <param name="output">The output file path (extension determines muxer).</param>
    /// <param name="hw">Detected hardware encoders, or <c>null</c>.</param>
    /// <param name="vendor">Preferred GPU vendor, used when hardware encoding is on.</param>
    /// <param name="options">Optional switches; defaults are used when <c>null</c>.</param>
    public static BuiltCommand Build(
        Preset p, MediaInfo m, string input, string output,
        HardwareCaps? hw = null, GpuVendor vendor = GpuVendor.Auto,
        BuildOptions? options = null)
    {
        // A null options object means every allowance is on.
        options ??= new BuildOptions();
        // Lower-cased and without the dot, so "clip.MP4" gives "mp4". A path with no extension
        // gives "", which matches none of the container rules below.
        string ext = Path.GetExtension(output).TrimStart('.').ToLowerInvariant();
        bool videoOut = p.VideoCodec != VideoCodec.None;
        // Animated WebP is grouped with GIF: both lose audio, get no subtitles and are set to
        // loop.
        bool gifOut = p.VideoCodec is VideoCodec.Gif or VideoCodec.WebP;

        // The input is checked before any arguments are built, so a file lacking the needed stream
        // fails with a localized message instead of an ffmpeg error.
        if (videoOut && !m.HasVideo)
            throw new ConversionException(Loc.T("error.noVideo"));
        if (!videoOut && !m.HasAudio)
            throw new ConversionException(Loc.T("error.noAudio"));

        // Audio is kept only when the source has it, the preset asks for it, and the output is not
        // an animation.
        bool keepAudio = m.HasAudio && p.AudioCodec != AudioCodec.None && !gifOut;

        var cmd = new BuiltCommand();
        var a = cmd.Args;

        // -progress pipe:1 writes key=value progress to standard output, and -nostats suppresses
        // the stderr status line. Preview strips exactly this sequence by string match, so any
        // change here must be mirrored there.
        a.AddRange(new[]
        {
            "-hide_banner", "-nostdin", "-y", "-v", "error",
            "-progress", "pipe:1", "-nostats",
        });
        a.AddRange(new[] { "-i", input });

        // With no video codec the output is audio-only, and -vn keeps ffmpeg from adding a video
        // stream by default.
        if (videoOut) AddVideo(cmd, p, m, ext, hw, vendor, options);
        else a.Add("-vn");

        // -an is only needed when video is written; an audio-only run without audio has already
        // thrown above.
        if (keepAudio) AddAudio(cmd, p, m, ext, options);
        else if (videoOut) a.Add("-an");

        // Subtitles make no sense for audio files or animated GIFs.
        if (videoOut && !gifOut) AddSubtitles(cmd, m, ext, options);

        // faststart moves the index to the front of MP4-family files, including the audio-only m4a
        // and m4b, so playback can begin before the whole file is read.
        if (ext is "mp4" or "m4v" or "mov" or "m4a" or "m4b" or "3gp" or "3g2")
            a.AddRange(new[] { "-movflags", "+faststart" });
        // Loop count 0 makes GIF and WebP animations repeat forever.
        if (gifOut)
            a.AddRange(new[] { "-loop", "0" });

        // WAV switches to the RF64 header only when the data outgrows the 4 GB limit of a plain
        // RIFF file.
        if (ext == "wav")
            a.AddRange(new[] { "-rf64", "auto" });
        // Writes ID3v2.3 tags instead of ffmpeg's default of ID3v2.4.
        if (ext == "mp3")
            a.AddRange(new[] { "-id3v2_version", "3" });

        // Raises the muxer's packet buffer so that sparse streams, such as subtitles, do not make
        // ffmpeg abort with too many buffered packets.
        a.AddRange(new[] { "-max_muxing_queue_size", "4096" });
        // The preset's own arguments come after every generated option and before the output path,
        // since ffmpeg applies output options only to the file that follows them.
        a.AddRange(SplitArgs(p.ExtraArgs));
        a.Add(output);
        return cmd;
    }

    /// <summary>
    /// Writes the mapping, encoder, tag and filter arguments for the video stream. It also sets
    /// VideoEncoder, UsesGpu, GpuUnavailable, UsesToneMap and CopiesVideo on cmd.
    /// </summary>
    private static void AddVideo(
        BuiltCommand cmd, Preset p, MediaInfo m, string ext,
        HardwareCaps? hw, GpuVendor vendor, BuildOptions o)
    {
        var a = cmd.Args;

        if (p.VideoCodec == VideoCodec.Copy)
        {
            // Only safe when nothing has to be applied to the picture.
            // Without stream copy the same preset re-encodes the file
            // into a decodable bitstream instead of failing outright.
            if (o.AllowVideoCopy)
            {
                // The capital V selects every video stream except attached pictures such as cover
                // art.
                a.AddRange(new[] { "-map", "0:V", "-c:v", "copy" });
                // Copied HEVC in MP4-family containers is tagged hvc1 instead of hev1, which Apple
                // players need.
                if (m.VideoCodec == "hevc" && IsMovFamily(ext))
                    a.AddRange(new[] { "-tag:v", "hvc1" });
                cmd.VideoEncoder = "copy";
                cmd.CopiesVideo = true;
                return;
            }

            // The clone keeps the caller's preset unchanged. The fallback re-encodes HEVC sources
            // to HEVC and everything else to H.264 at quality 90, for example CRF 18 for H.264 (40
            // − 22.5 = 17.5, rounded up). Hdr Auto then lets the codec decide about tone mapping.
            p = p.Clone();
            p.VideoCodec = m.VideoCodec == "hevc" ? VideoCodec.Hevc : VideoCodec.H264;
            p.Quality = 90;
            p.Hdr = HdrMode.Auto;
        }

        // First real video stream only, so attached pictures such as
        // album art are left out.
        a.AddRange(new[] { "-map", "0:V:0" });

        // For example, an HDR source going to H.264 with Hdr Auto is tone-mapped because H.264 is
        // not in KeepsHdr, while HEVC with Auto stays HDR unless ToneMap is asked for. With the
        // allowance off, nothing is tone-mapped.
        bool toneMap = o.AllowToneMap && m.IsHdr
            && (p.Hdr == HdrMode.ToneMap || !KeepsHdr(p.VideoCodec));
        cmd.UsesToneMap = toneMap;
        // Tone mapping always ends in 8-bit, so a 10-bit source is kept 10-bit only when it is not
        // tone-mapped. Only HEVC, AV1 and the GPU encoders read this flag.
        bool tenBit = m.BitDepth > 8 && !toneMap;

        // Unknown speed names fall back to index 5, "medium".
        int speedIdx = SpeedIndex(p.Speed);
        // Codecs outside the Crf table get 0, but they never read it; the GPU path is only reached
        // for H.264, HEVC and AV1, which all have entries.
        int crf = Crf(p.VideoCodec, p.Quality);

        // GPU encoders take precedence when enabled and available.
        string? gpu = null;
        // GpuUnavailable is only ever set here, after hardware was wanted, allowed and possible
        // for the codec. A null hw or a vendor of Off also counts as unavailable, because
        // PickGpuEncoder returns null for both.
        if (p.UseGpu && o.AllowGpu && SupportsGpu(p.VideoCodec))
        {
            gpu = PickGpuEncoder(p.VideoCodec, hw, vendor);
            cmd.GpuUnavailable = gpu is null;
        }

        if (gpu is not null)
        {
            AddGpuEncoder(a, gpu, crf, speedIdx, tenBit);
            cmd.UsesGpu = true;
            cmd.VideoEncoder = gpu;
        }
        else
        {
            // The software encoder name is what AddCpuEncoder returns, for example "libx265".
            cmd.VideoEncoder = AddCpuEncoder(a, p, ext, crf, speedIdx, tenBit);
        }

        // A re-encoded HEVC stream gets the same hvc1 tag as the copy path does.
        if (p.VideoCodec == VideoCodec.Hevc && IsMovFamily(ext))
            a.AddRange(new[] { "-tag:v", "hvc1" });

        // -vf must come after the -c:v options so the encoder is known.
        var filters = BuildFilters(p, toneMap, NeedsEvenSize(p.VideoCodec));
        // With no rotation, scaling, frame rate, tone mapping, even-size crop or palette step, no
        // -vf is written at all.
        if (filters.Count > 0)
            a.AddRange(new[] { "-vf", string.Join(",", filters) });
    }

    /// <summary>
    /// Appends the software encoder's arguments and returns its ffmpeg name for
    /// BuiltCommand.VideoEncoder. Codecs without a case, such as None, fall through to the
    /// exception at the end.
    /// </summary>
    private static string AddCpuEncoder(
        List<string> a, Preset p, string ext, int crf, int speed, bool tenBit)
    {
        switch (p.VideoCodec)
        {
            // H.264 is always written as 8-bit 4:2:0, even from a 10-bit source.
            case VideoCodec.H264:
                a.AddRange(new[]
                {
                    "-c:v", "libx264", "-preset", SpeedNames[speed], "-crf", I(crf),
                    "-pix_fmt", "yuv420p",
                });
                // 3GP and 3G2 outputs are restricted to the Baseline profile.
                if (ext is "3gp" or "3g2") a.AddRange(new[] { "-profile:v", "baseline" });
                return "libx264";

            // x265 prints through its own logger, which ignores -v, so its log level is lowered
            // separately.
            case VideoCodec.Hevc:
                a.AddRange(new[]
                {
                    "-c:v", "libx265", "-preset", SpeedNames[speed], "-crf", I(crf),
                    "-pix_fmt", tenBit ? "yuv420p10le" : "yuv420p",
                    "-x265-params", "log-level=error",
                });
                return "libx265";

            // -b:v 0 puts libaom into pure constant-quality mode driven by -crf. Row
            // multithreading and 2x2 tiles let it use more cores. For example, "medium" (index 5)
            // gives usage "good" and cpu-used 6.
            case VideoCodec.Av1:
                {
                    var (usage, cpu) = AomSpeed(speed);
                    a.AddRange(new[]
                    {
                        "-c:v", "libaom-av1", "-usage", usage, "-crf", I(crf),
                        "-b:v", "0", "-cpu-used", I(cpu), "-row-mt", "1", "-tiles", "2x2",
                        "-pix_fmt", tenBit ? "yuv420p10le" : "yuv420p",
                    });
                    return "libaom-av1";
                }

            // As with AV1, -b:v 0 makes -crf the only rate control.
            case VideoCodec.Vp9:
                {
                    var (dl, cpu) = VpxSpeed(speed);
                    a.AddRange(new[]
                    {
                        "-c:v", "libvpx-vp9", "-crf", I(crf), "-b:v", "0", "-row-mt", "1",
                        "-deadline", dl, "-cpu-used", I(cpu), "-pix_fmt", "yuv420p",
                    });
                    return "libvpx-vp9";
                }

            // libvpx VP8 treats the bitrate alongside -crf as an upper bound, so 20M acts as a
            // ceiling here rather than a target.
            case VideoCodec.Vp8:
                {
                    var (dl, cpu) = VpxSpeed(speed);
                    a.AddRange(new[]
                    {
                        "-c:v", "libvpx", "-crf", I(crf), "-b:v", "20M",
                        "-deadline", dl, "-cpu-used", I(cpu), "-pix_fmt", "yuv420p",
                    });
                    return "libvpx";
                }

            // MPEG-4 Part 2 goes through Xvid at a fixed quantiser; in AVI it is tagged with the
            // XVID fourcc.
            case VideoCodec.Mpeg4:
                a.AddRange(new[]
                    { "-c:v", "libxvid", "-q:v", I(QScale(p.Quality)), "-pix_fmt", "yuv420p" });
                if (ext == "avi") a.AddRange(new[] { "-tag:v", "XVID" });
                return "libxvid";

            case VideoCodec.Mpeg2:
                a.AddRange(new[]
                    { "-c:v", "mpeg2video", "-q:v", I(QScale(p.Quality)), "-pix_fmt", "yuv420p" });
                return "mpeg2video";

            case VideoCodec.Wmv:
                a.AddRange(new[]
                    { "-c:v", "wmv2", "-q:v", I(QScale(p.Quality)), "-pix_fmt", "yuv420p" });
                return "wmv2";

            // Theora's -q:v scale runs from 0 to 10; see TheoraQuality.
            case VideoCodec.Theora:
                a.AddRange(new[]
                {
                    "-c:v", "libtheora", "-q:v", I(TheoraQuality(p.Quality)),
                    "-pix_fmt", "yuv420p",
                });
                return "libtheora";

            // prores_ks profiles 0 to 3 are Proxy, LT, standard and HQ. All are written as 10-bit
            // 4:2:2 with the apl0 vendor id.
            case VideoCodec.ProRes:
                a.AddRange(new[]
                {
                    "-c:v", "prores_ks", "-profile:v", I(ProResProfile(p.Quality)),
                    "-pix_fmt", "yuv422p10le", "-vendor", "apl0",
                });
                return "prores_ks";

            // Only the HQX profile of DNxHR carries 10-bit, so the pixel format follows the
            // profile.
            case VideoCodec.DnxHr:
                {
                    var profile = DnxHrProfile(p.Quality);
                    a.AddRange(new[]
                    {
                        "-c:v", "dnxhd", "-profile:v", profile,
                        "-pix_fmt", profile == "dnxhr_hqx" ? "yuv422p10le" : "yuv422p",
                    });
                    return "dnxhd";
                }

            // FFV1 version 3 with every frame a keyframe and 16 slices, each with its own CRC, so
            // damage stays local and can be detected.
            case VideoCodec.Ffv1:
                a.AddRange(new[]
                {
                    "-c:v", "ffv1", "-level", "3", "-g", "1", "-slices", "16", "-slicecrc", "1",
                });
                return "ffv1";

            // The GIF encoder relies on the palette that BuildFilters generates from the video
            // itself.
            case VideoCodec.Gif:
                a.AddRange(new[] { "-c:v", "gif" });
                return "gif";

            // The preset's quality number is passed to libwebp unchanged.
            case VideoCodec.WebP:
                a.AddRange(new[]
                {
                    "-c:v", "libwebp_anim", "-quality", I(p.Quality), "-compression_level", "4",
                });
                return "libwebp_anim";
        }

        throw new ConversionException(Loc.T("error.unsupportedCodec", p.VideoCodec));
    }

    /// <summary>
    /// cq is the CRF that Crf computed for the software encoder, reused as the GPU's
    /// constant-quality value. Encoder names ending in none of _nvenc, _qsv or _amf get only -c:v.
    /// </summary>
    private static void AddGpuEncoder(List<string> a, string encoder, int cq, int speed, bool tenBit)
    {
        // H.264 GPU encoders do not accept 10-bit input at all.
        bool h264 = encoder.StartsWith("h264");
        // For example, a 10-bit source sent to h264_nvenc becomes yuv420p, while hevc_nvenc keeps
        // p010le.
        bool ten = tenBit && !h264;

        a.AddRange(new[] { "-c:v", encoder });

        if (encoder.EndsWith("_nvenc"))
        {
            // Nine speed steps are mapped onto NVENC's seven presets: "faster" and "fast" both
            // give p4, "slower" and "veryslow" both give p7, and "medium" gives p5.
            string[] presets = { "p1", "p2", "p3", "p4", "p4", "p5", "p6", "p7", "p7" };
            // VBR with -cq and -b:v 0 turns NVENC into constant-quality mode with no bitrate
            // target.
            a.AddRange(new[]
            {
                "-preset", presets[speed], "-tune", "hq", "-rc", "vbr",
                "-cq", I(cq), "-b:v", "0", "-pix_fmt", ten ? "p010le" : "yuv420p",
            });
            if (h264) a.AddRange(new[] { "-profile:v", "high" });
            return;
        }

        if (encoder.EndsWith("_qsv"))
        {
            // The three fastest names all map to QSV's "veryfast"; from "faster" onward the names
            // match one to one.
            string[] presets =
            {
                "veryfast", "veryfast", "veryfast", "faster", "fast", "medium", "slow", "slower",
                "veryslow",
            };
            a.AddRange(new[]
            {
                "-preset", presets[speed], "-global_quality", I(cq),
                "-pix_fmt", ten ? "p010le" : "nv12",
            });
            return;
        }

        if (encoder.EndsWith("_amf"))
        {
            a.AddRange(new[]
            {
                "-quality", speed <= 3 ? "speed" : speed <= 5 ? "balanced" : "quality",
                "-rc", "cqp", "-qp_i", I(cq), "-qp_p", I(cq),
            });
            if (h264) a.AddRange(new[] { "-qp_b", I(cq) });
            a.AddRange(new[] { "-pix_fmt", ten ? "p010le" : "nv12" });
        }
    }

    /// <summary>
    /// Returns a name such as "hevc_nvenc", or null when no hardware list is present, the vendor is
    /// Off, the codec has no GPU encoder, or hw.Has reports none of the candidates.
    /// </summary>
    private static string? PickGpuEncoder(VideoCodec codec, HardwareCaps? hw, GpuVendor vendor)
    {
        if (hw is null || vendor == GpuVendor.Off) return null;

        string? name = codec switch
        {
            VideoCodec.H264 => "h264",
            VideoCodec.Hevc => "hevc",
            VideoCodec.Av1 => "av1",
            _ => null,
        };
        if (name is null) return null;

        // A named vendor is tried alone and never falls back to another vendor; Auto tries NVIDIA,
        // then Intel, then AMD.
        string[] order = vendor switch
        {
            GpuVendor.Nvidia => new[] { "nvenc" },
            GpuVendor.Intel => new[] { "qsv" },
            GpuVendor.Amd => new[] { "amf" },
            _ => new[] { "nvenc", "qsv", "amf" },
        };

        return order.Select(s => name + "_" + s).FirstOrDefault(hw.Has);
    }

    /// <summary>
    /// Builds the filter chain in this order: tone map, rotation, scaling, frame rate, even-size
    /// crop, and finally the GIF palette step. The chain is applied in that order.
    /// </summary>
    private static List<string> BuildFilters(Preset p, bool toneMap, bool evenSize)
    {
        var list = new List<string>();

        if (toneMap) list.Add(ToneMapFilter);

        // Only 90, 180 and 270 have an effect; any other rotation value adds nothing.
        switch (p.Rotation)
        {
            case 90: list.Add("transpose=clock"); break;
            case 180: list.Add("hflip,vflip"); break;
            case 270: list.Add("transpose=cclock"); break;
        }

        bool resizesAlready = false;
        // For example, 50 % gives f "0.5", and a width of 1921 becomes trunc(960.5/2)*2 = 960.
        // Results are kept even and at least 2 pixels.
        if (p.ScalePercent != 100)
        {
            string f = (p.ScalePercent / 100.0).ToString("0.####", Inv);
            list.Add($"scale=w='max(2,trunc(iw*{f}/2)*2)':h='max(2,trunc(ih*{f}/2)*2)'");
            resizesAlready = true;
        }
        // Caps the shorter side without upscaling and keeps the aspect ratio, using -2 for an even
        // long side. For example, 1920x1080 with n 720 gives 1280x720. If a percentage is also
        // set, both scales run one after the other.
        if (p.MaxShortSide > 0)
        {
            int n = p.MaxShortSide;
            list.Add($"scale=w='if(gte(iw,ih),-2,trunc(min({n},iw)/2)*2)'"
                     + $":h='if(gte(iw,ih),trunc(min({n},ih)/2)*2,-2)'");
            resizesAlready = true;
        }

        // The fps filter drops or repeats frames to reach the target rate.
        if (p.Fps > 0) list.Add("fps=" + p.Fps.ToString("0.###", Inv));

        // Many encoders reject sources that are not even-sized.  Crop a
        // pixel off only when nothing else is going to resize anyway.
        if (evenSize && !resizesAlready) list.Add("crop=trunc(iw/2)*2:trunc(ih/2)*2");

        // Splits the video in two, builds a palette from what changes between frames, and applies
        // it with Bayer dithering. Only the changed rectangle of each frame is re-dithered.
        if (p.VideoCodec == VideoCodec.Gif)
            list.Add("split[a][b];[a]palettegen=stats_mode=diff[p];[b][p]paletteuse=dither=bayer:bayer_scale=5:diff_mode=rectangle");

        return list;
    }

    /// <summary>
    /// Writes audio mapping and encoding arguments and sets CopiesAudio. Bitrates default by
    /// channel count unless the preset sets its own.
    /// </summary>
    private static void AddAudio(
        BuiltCommand cmd, Preset p, MediaInfo m, string ext, BuildOptions o)
    {
        var a = cmd.Args;

        // Audio-only outputs and a few single-track containers take the
        // first audio stream; every other output gets all audio.
        bool firstOnly = p.IsAudioOnly || ext is "flv" or "3gp" or "3g2";
        // "0:a" maps every audio stream; "0:a:0" maps only the first.
        a.AddRange(new[] { "-map", firstOnly ? "0:a:0" : "0:a" });

        var codec = p.AudioCodec;
        // When copying is not allowed, the container's default codec is used instead.
        if (codec == AudioCodec.Copy && !o.AllowAudioCopy)
            codec = DefaultAudioCodecFor(ext);
        cmd.CopiesAudio = codec == AudioCodec.Copy;

        int ch = m.MaxAudioChannels;
        bool surround = ch > 2;

        // The preset's bitrate always wins. Otherwise, for example, AAC from a 5.1 source gets
        // 384k and from stereo 192k.
        string Br(int stereo, int multichannel) =>
            I(p.AudioBitrate > 0 ? p.AudioBitrate : surround ? multichannel : stereo) + "k";

        switch (codec)
        {
            case AudioCodec.Copy:
                a.AddRange(new[] { "-c:a", "copy" });
                break;

            case AudioCodec.Aac:
                a.AddRange(new[] { "-c:a", "aac", "-b:a", Br(192, 384) });
                break;

            // Without a set bitrate, MP3 uses LAME's VBR level 2. LAME cannot encode more than two
            // channels, so surround is downmixed to stereo.
            case AudioCodec.Mp3:
                a.AddRange(new[] { "-c:a", "libmp3lame" });
                a.AddRange(p.AudioBitrate > 0
                    ? new[] { "-b:a", Br(192, 192) }
                    : new[] { "-q:a", "2" });
                if (surround) a.AddRange(new[] { "-ac", "2" });
                break;

            // For surround, aformat limits the channel layout to one from the listed set before
            // encoding.
            case AudioCodec.Opus:
                a.AddRange(new[] { "-c:a", "libopus", "-b:a", Br(128, 256) });
                if (surround)
                    a.AddRange(new[] { "-af", "aformat=channel_layouts=7.1|6.1|5.1|5.0|quad|3.0|stereo|mono" });
                break;

            // Vorbis without a set bitrate uses quality 5 VBR.
            case AudioCodec.Vorbis:
                a.AddRange(new[] { "-c:a", "libvorbis" });
                a.AddRange(p.AudioBitrate > 0
                    ? new[] { "-b:a", Br(160, 320) }
                    : new[] { "-q:a", "5" });
                if (surround)
                    a.AddRange(new[] { "-af", "aformat=channel_layouts=7.1|6.1|5.1|5.0|quad|3.0|stereo|mono" });
                break;

            case AudioCodec.Flac:
                a.AddRange(new[] { "-c:a", "flac" });
                break;

            case AudioCodec.Wav:
                // Sources flagged as high bit depth get 24-bit PCM; all others get 16-bit.
                a.AddRange(new[] { "-c:a", m.AudioHighBitDepth ? "pcm_s24le" : "pcm_s16le" });
                break;

            case AudioCodec.Alac:
                a.AddRange(new[] { "-c:a", "alac" });
                break;

            case AudioCodec.Ac3:
                a.AddRange(new[] { "-c:a", "ac3", "-b:a", Br(192, 448) });
                // AC-3 tops out at 5.1 whatever the source carries.
                if (ch > 6) a.AddRange(new[] { "-ac", "6" });
                break;

            case AudioCodec.Mp2:
                // MP2 is downmixed to stereo from surround and uses one bitrate for every layout.
                a.AddRange(new[] { "-c:a", "mp2", "-b:a", Br(224, 224) });
                if (surround) a.AddRange(new[] { "-ac", "2" });
                break;

            // WMA is downmixed to stereo, and sample rates above 48 kHz are lowered to 48 kHz.
            case AudioCodec.Wma:
                a.AddRange(new[] { "-c:a", "wmav2", "-b:a", Br(192, 192) });
                if (surround) a.AddRange(new[] { "-ac", "2" });
                if (m.AudioSampleRate > 48000) a.AddRange(new[] { "-ar", "48000" });
                break;
        }
    }

    /// <summary>
    /// The audio codec to fall back to when the output container cannot
    /// take the source's own codec and no preference was given.
    /// </summary>
    public static AudioCodec DefaultAudioCodecFor(string ext) => ext switch
    {
        "webm" or "weba" or "opus" => AudioCodec.Opus,
        "ogv" or "ogg" or "oga" => AudioCodec.Vorbis,
        "avi" or "mp3" => AudioCodec.Mp3,
        "wmv" or "wma" or "asf" => AudioCodec.Wma,
        "mpeg" or "mpg" or "mp2" or "vob" => AudioCodec.Mp2,
        "m2ts" or "ac3" => AudioCodec.Ac3,
        "flac" => AudioCodec.Flac,
        "wav" => AudioCodec.Wav,
        "mka" => AudioCodec.Opus, // matroska takes anything; keep it compact
        _ => AudioCodec.Aac,
    };

    /// <summary>
    /// Does nothing when subtitles are turned off. Otherwise it maps subtitle streams with a codec
    /// the container can hold, and, for Matroska only, font attachments.
    /// </summary>
    private static void AddSubtitles(BuiltCommand cmd, MediaInfo m, string ext, BuildOptions o)
    {
        if (!o.IncludeSubtitles) return;

        var a = cmd.Args;
        bool mkv = ext is "mkv" or "mk3d";

        if (m.SubtitleCodecs.Count > 0)
        {
            // Bitmap subtitles (PGS/VobSub) cannot be moved into MP4 or
            // WebM without rendering; copy them only where they fit.
            bool hasBitmap = m.SubtitleCodecs.Any(IsBitmapSubtitle);
            // For example, an SRT source to MP4 becomes mov_text, and a mov_text source to MKV
            // becomes SRT. If any stream is bitmap, MP4 and WebM get no subtitles at all, even the
            // text ones.
            string? codec = ext switch
            {
                // Matroska cannot carry mov_text, so that becomes SRT.
                "mkv" or "mk3d" => !hasBitmap && m.SubtitleCodecs.Contains("mov_text") ? "srt" : "copy",
                "mp4" or "m4v" or "mov" => hasBitmap ? null : "mov_text",
                "webm" => hasBitmap ? null : "webvtt",
                // Audio-only targets and GIF have no subtitle carrier.
                _ => null,
            };

            if (codec is not null)
            {
                // The trailing ? makes the map optional, so the run does not fail when no subtitle
                // stream can be selected.
                a.AddRange(new[] { "-map", "0:s?", "-c:s", codec });
                cmd.UsesSubtitles = true;
            }
        }

        // Fonts referenced by ASS/SSA subtitles.  MKV stores them as
        // attachment streams, which is why we keep them out of MP4.
        if (mkv && m.HasAttachments)
        {
            // Attachment streams, such as fonts, are copied unchanged.
            a.AddRange(new[] { "-map", "0:t?", "-c:t", "copy" });
            cmd.UsesSubtitles = true;
        }
    }

    private static bool IsBitmapSubtitle(string codec) => codec is
        "dvd_subtitle" or "dvb_subtitle" or "dvb_teletext" or "dvdsub" or "pgssub"
        or "dvbsub" or "hdmv_pgs_subtitle" or "xsub";

    /// <summary>The container extension that should be used for this preset and file.</summary>
    public static string ResolveExtension(Preset p, MediaInfo m)
    {
        // An empty or "auto" extension gives, for example, "m4a" for an audio-only preset with an
        // AAC source, "mka" for an unlisted audio codec, and "mkv" for any video preset.
        if (p.Extension is "" or "auto")
            return p.IsAudioOnly ? ExtensionForAudioCodec(m.AudioCodec) : "mkv";
        return p.Extension;
    }

    private static string ExtensionForAudioCodec(string? codec) => codec switch
    {
        "aac" or "alac" => "m4a",
        "mp3" or "mp3float" => "mp3",
        "mp2" => "mp2",
        "opus" => "opus",
        "vorbis" => "ogg",
        "flac" => "flac",
        "ac3" => "ac3",
        "eac3" => "eac3",
        "dts" => "dts",
        "truehd" => "thd",
        "wmapro" or "wmav1" or "wmav2" => "wma",
        "amr_nb" or "amr_wb" => "amr",
        _ when codec?.StartsWith("pcm_") == true => "wav",
        _ => "mka",
    };

    private static bool IsMovFamily(string ext) =>
        ext is "mp4" or "m4v" or "mov" or "3gp" or "3g2";

    // --- quality helpers ---------------------------------------------------

    private static bool KeepsHdr(VideoCodec c) =>
        c is VideoCodec.Hevc or VideoCodec.Av1 or VideoCodec.ProRes or VideoCodec.DnxHr
            or VideoCodec.Ffv1;

    /// <summary>
    /// These three codecs are the only ones that PickGpuEncoder can map to hardware encoders.
    /// </summary>
    private static bool SupportsGpu(VideoCodec c) =>
        c is VideoCodec.H264 or VideoCodec.Hevc or VideoCodec.Av1;

    /// <summary>
    /// None, Copy and the formats that need no even dimensions are excluded, so no crop filter is
    /// added for them.
    /// </summary>
    private static bool NeedsEvenSize(VideoCodec c) =>
        c is not (VideoCodec.None or VideoCodec.Copy or VideoCodec.Ffv1
            or VideoCodec.Gif or VideoCodec.WebP);

    /// <summary>Index of a speed name in <see cref="SpeedNames"/>; unknown names give "medium".</summary>
    public static int SpeedIndex(string speed)
    {
        // The match is exact and case-sensitive, so "Medium" also falls back to index 5.
        int i = Array.IndexOf(SpeedNames, speed);
        return i < 0 ? 5 : i;
    }

    /// <summary>
    /// Speed indexes 0 to 4 use libaom's realtime usage and 5 to 8 use good; a higher cpu-used is
    /// faster.
    /// </summary>
    private static (string usage, int cpu) AomSpeed(int i) => i switch
    {
        <= 2 => ("realtime", 8),
        3 => ("realtime", 7),
        4 => ("realtime", 6),
        5 => ("good", 6),
        6 => ("good", 5),
        7 => ("good", 4),
        _ => ("good", 3),
    };

    /// <summary>
    /// Index 2 and below use the realtime deadline; from 3 on, cpu-used falls from 5 to 1 as the
    /// speed gets slower.
    /// </summary>
    private static (string dl, int cpu) VpxSpeed(int i) => i switch
    {
        <= 2 => ("realtime", 8),
        3 => ("good", 5),
        4 => ("good", 5),
        5 => ("good", 4),
        6 => ("good", 3),
        7 => ("good", 2),
        _ => ("good", 1),
    };

    /// <summary>CRF for the long-GOP codecs.  Lower quality number = higher CRF.</summary>
    public static int Crf(VideoCodec c, int q) => c switch
    {
        VideoCodec.H264 => Round(40 - 0.25 * q),
        VideoCodec.Hevc => Round(42 - 0.24 * q),
        VideoCodec.Av1 => Round(56 - 0.34 * q),
        VideoCodec.Vp9 => Round(56 - 0.32 * q),
        VideoCodec.Vp8 => Math.Clamp(Round(50 - 0.4 * q), 4, 63),
        _ => 0,
    };

    /// <summary>
    /// A quadratic curve onto MPEG quantiser values 2 to 31: quality 100 gives 2, 50 gives 2 +
    /// 2500/345 ≈ 9.2, so 9, and 0 gives about 31.
    /// </summary>
    private static int QScale(int q) => Math.Clamp(Round(2 + Math.Pow(100 - q, 2) / 345), 2, 31);
    /// <summary>
    /// For example, quality 75 gives 7.5, rounded to 8.
    /// </summary>
    private static int TheoraQuality(int q) => Math.Clamp(Round(q / 10.0), 0, 10);

    /// <summary>
    /// For example, quality 70 picks profile 2, standard ProRes 422.
    /// </summary>
    private static int ProResProfile(int q) =>
        q < 40 ? 0 : q < 60 ? 1 : q < 85 ? 2 : 3;

    /// <summary>
    /// For example, quality 95 picks dnxhr_hqx, the only profile that AddCpuEncoder writes as
    /// 10-bit.
    /// </summary>
    private static string DnxHrProfile(int q) =>
        q < 40 ? "dnxhr_lb" : q < 65 ? "dnxhr_sq" : q < 92 ? "dnxhr_hq" : "dnxhr_hqx";

    /// <summary>Short description of the chosen quality, for the summary panel.</summary>
    public static string DescribeQuality(Preset p)
    {
        int q = p.Quality;
        // Image presets are described by format: only the listed lossy formats show a quality
        // number.
        if (p.IsImage)
        {
            return p.ImageFormat switch
            {
                ImageFormat.Jpg or ImageFormat.WebP or ImageFormat.Avif or ImageFormat.Jxl
                    => Loc.T("quality.image", q),
                _ => Loc.T("quality.lossless"),
            };
        }
        return p.VideoCodec switch
        {
            VideoCodec.H264 or VideoCodec.Hevc or VideoCodec.Av1
                or VideoCodec.Vp9 or VideoCodec.Vp8 => Loc.T("quality.crf", Crf(p.VideoCodec, q)),
            VideoCodec.Mpeg4 or VideoCodec.Mpeg2 or VideoCodec.Wmv
                => Loc.T("quality.qscale", QScale(q)),
            VideoCodec.Theora => Loc.T("quality.theora", TheoraQuality(q)),
            VideoCodec.ProRes => new[] { "ProRes 422 Proxy", "ProRes 422 LT", "ProRes 422", "ProRes 422 HQ" }[ProResProfile(q)],
            VideoCodec.DnxHr => DnxHrProfile(q).Replace("dnxhr_", "DNxHR ").ToUpperInvariant().Replace("DNXHR", "DNxHR"),
            VideoCodec.WebP => Loc.T("quality.image", q),
            VideoCodec.Ffv1 => Loc.T("quality.lossless"),
            VideoCodec.Gif => Loc.T("quality.gif"),
            VideoCodec.Copy => Loc.T("quality.copy"),
            _ => "—",
        };
    }

    /// <summary>
    /// Human-readable preview for the summary panel, built against a sample
    /// input rather than a file on disk.
    /// </summary>
    public static string Preview(Preset p, HardwareCaps? hw, GpuVendor vendor)
    {
        // Images describe the ImageMagick steps in order instead of an ffmpeg command.
        if (p.IsImage)
        {
            var steps = new List<string> { Loc.T("preview.imageRead"), Loc.T("preview.imageOrient") };
            if (p.ImageMaxSize > 0) steps.Add(Loc.T("preview.imageResize", p.ImageMaxSize));
            if (p.ScalePercent != 100) steps.Add($"{p.ScalePercent} %");
            if (p.Rotation != 0) steps.Add(Loc.T("summary.rotation", p.Rotation));
            steps.Add(p.ImageFormat == ImageFormat.Original
                ? Loc.T("summary.sameFormat")
                : p.Extension.ToUpperInvariant());
            return "ImageMagick: " + string.Join(" → ", steps);
        }

        // An invented one-minute 10-bit HDR HEVC 1080p clip with stereo AAC, so the preview shows
        // tone mapping, 10-bit handling and audio. It has no subtitles or attachments.
        var m = new MediaInfo
        {
            Format = "mov,mp4,m4a,3gp,3g2,mj2",
            Duration = TimeSpan.FromMinutes(1),
            VideoCodec = "hevc",
            PixelFormat = "yuv420p10le",
            BitDepth = 10,
            IsHdr = true,
            Width = 1920,
            Height = 1080,
            Fps = 30,
            AudioCodec = "aac",
            AudioStreamCount = 1,
            MaxAudioChannels = 2,
        };

        // Build's errors, for example an audio-only preset that needs audio, are shown as the
        // preview text instead of propagating.
        try
        {
            string ext = ResolveExtension(p, m);
            string cmd = Build(p, m, "video.mov", "video." + ext, hw, vendor).ToString();
            // Drops the fixed global flags so the preview shows only the parts that vary by
            // preset.
            return cmd.Replace(" -hide_banner -nostdin -y -v error -progress pipe:1 -nostats", "");
        }
        catch (Exception e)
        {
            return e.Message;
        }
    }

    // --- small helpers ----------------------------------------------------

    /// <summary>
    /// Splits a command line: whitespace separates arguments, and double
    /// quotes group into one.  No escaping.
    /// </summary>
    public static List<string> SplitArgs(string? text)
    {
        var args = new List<string>();
        var cur = new System.Text.StringBuilder();
        bool quoted = false;
        bool started = false;

        // For example, -metadata title="My film" gives two arguments: -metadata and title=My film.
        // An unclosed quote runs to the end of the text.
        foreach (char ch in text ?? "")
        {
            if (ch == '"')
            {
                quoted = !quoted;
                // Marking the argument as started on a quote lets "" produce an empty argument
                // instead of nothing.
                started = true;
                continue;
            }
            if (char.IsWhiteSpace(ch) && !quoted)
            {
                if (started)
                {
                    args.Add(cur.ToString());
                    cur.Clear();
                    started = false;
                }
                continue;
            }
            cur.Append(ch);
            started = true;
        }
        if (started) args.Add(cur.ToString());
        return args;
    }

    /// <summary>
    /// Midpoints round away from zero, so H.264 at quality 70 (40 − 17.5 = 22.5) gets CRF 23
    /// instead of banker's rounding to 22.
    /// </summary>
    private static int Round(double v) => (int)Math.Round(v, MidpointRounding.AwayFromZero);
    private static string I(int v) => v.ToString(Inv);
}
