using ImageMagick;

namespace DalsaRel.Core;

/// <summary>Converts still images with Magick.NET, in the steps CommandBuilder.Preview names.</summary>
public static class ImageConverter
{
    /// <summary>
    /// Reads, straightens, fits, scales, rotates and writes the image. A cancel leaves no file.
    /// </summary>
    public static async Task<ConversionResult> ConvertAsync(
        string input, Preset preset, string? outputFolder,
        IProgress<ConversionUpdate>? progress, CancellationToken ct)
    {
        progress?.Report(new ConversionUpdate(null, Loc.T("progress.converting")));

        var original = preset.ImageFormat == ImageFormat.Original;
        var ext = original ? Path.GetExtension(input).TrimStart('.').ToLowerInvariant() : preset.Extension;
        var output = OutputPaths.Reserve(input, ext, outputFolder);
        var inputBytes = ConversionEngine.TryLength(input);
        try
        {
            var format = await Task.Run(() => Convert(input, preset, output, original, ct), ct).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            progress?.Report(new ConversionUpdate(100, Loc.T("progress.converting")));
            return new ConversionResult
            {
                Success = true,
                OutputPath = output,
                Encoder = "ImageMagick " + format.ToString().ToUpperInvariant(),
                InputBytes = inputBytes,
                OutputBytes = ConversionEngine.TryLength(output),
            };
        }
        catch (OperationCanceledException)
        {
            ConversionEngine.TryDelete(output);
            return new ConversionResult { Canceled = true, Error = Loc.T("status.canceled"), InputBytes = inputBytes };
        }
        catch (MagickException e)
        {
            ConversionEngine.TryDelete(output);
            throw new ConversionException(Loc.T("error.imageUnreadable"), e.Message);
        }
        finally
        {
            OutputPaths.Release(output);
        }
    }

    private static MagickFormat Convert(string input, Preset preset, string output, bool original, CancellationToken ct)
    {
        using var image = new MagickImage(input);
        image.AutoOrient();

        // Fit inside the longest side, never enlarging.
        var max = (uint)preset.ImageMaxSize;
        if (max > 0 && Math.Max(image.Width, image.Height) > max)
            image.Resize(new MagickGeometry(max, max));
        if (preset.ScalePercent != 100)
            image.Resize(new Percentage(preset.ScalePercent));
        if (preset.Rotation != 0)
            image.Rotate(preset.Rotation);

        var format = original ? image.Format : preset.ImageFormat switch
        {
            ImageFormat.Jpg => MagickFormat.Jpeg,
            ImageFormat.Png => MagickFormat.Png,
            ImageFormat.WebP => MagickFormat.WebP,
            ImageFormat.Avif => MagickFormat.Avif,
            ImageFormat.Jxl => MagickFormat.Jxl,
            ImageFormat.Bmp => MagickFormat.Bmp,
            ImageFormat.Tiff => MagickFormat.Tiff,
            ImageFormat.Gif => MagickFormat.Gif,
            _ => MagickFormat.Ico,
        };
        // An icon holds at most 256 px a side.
        if (format == MagickFormat.Ico && Math.Max(image.Width, image.Height) > 256)
            image.Resize(new MagickGeometry(256, 256));
        image.Format = format;
        // Only the lossy formats take a quality.
        if (format is MagickFormat.Jpeg or MagickFormat.Jpg or MagickFormat.WebP or MagickFormat.Avif or MagickFormat.Jxl)
            image.Quality = (uint)Math.Clamp(preset.Quality, 1, 100);

        ct.ThrowIfCancellationRequested();
        image.Write(output);
        return format;
    }
}
