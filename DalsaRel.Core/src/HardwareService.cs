namespace DalsaRel.Core;

/// <summary>
/// Gives the GPU encoders: the cached ones when there are some, else one detection that every
/// caller shares.
/// </summary>
public sealed class HardwareService(string ffmpeg, HardwareCaps? cached)
{
    private readonly Lazy<Task<HardwareCaps>> _detect = new(() => HardwareDetector.DetectAsync(ffmpeg));

    public Task<HardwareCaps> GetAsync() => cached is not null ? Task.FromResult(cached) : _detect.Value;
}
