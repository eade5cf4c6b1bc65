namespace DalsaRel.Core;

/// <summary>The GPU encoders that work on this machine with this ffmpeg.</summary>
public sealed class HardwareCaps(IEnumerable<string> encoders)
{
    /// <summary>Encoder names such as "h264_nvenc".</summary>
    public IReadOnlySet<string> Encoders { get; } = encoders.ToHashSet(StringComparer.OrdinalIgnoreCase);

    public bool Has(string encoder) => Encoders.Contains(encoder);

    /// <summary>The vendors found, or a translated "none".</summary>
    public string Describe()
    {
        var vendors = new List<string>();
        if (Encoders.Any(e => e.EndsWith("_nvenc"))) vendors.Add("NVIDIA NVENC");
        if (Encoders.Any(e => e.EndsWith("_qsv"))) vendors.Add("Intel Quick Sync");
        if (Encoders.Any(e => e.EndsWith("_amf"))) vendors.Add("AMD AMF");
        return vendors.Count > 0 ? string.Join(", ", vendors) : Loc.T("hw.none");
    }
}
