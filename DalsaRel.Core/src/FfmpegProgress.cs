namespace DalsaRel.Core;

/// <summary>
/// One progress block from ffmpeg: Percent is null without a duration, Speed until ffmpeg
/// reports one, and Remaining while either is unknown.
/// </summary>
public sealed record FfmpegProgress(double? Percent, TimeSpan Processed, double? Speed, TimeSpan? Remaining);
