namespace DalsaRel.Core;

/// <summary>The outcome of one conversion.</summary>
public sealed class ConversionResult
{
    /// <summary>True when the file was written successfully.</summary>
    public bool Success { get; init; }

    /// <summary>True when the user cancelled.</summary>
    public bool Canceled { get; init; }

    /// <summary>The file that was written, on success.</summary>
    public string? OutputPath { get; init; }

    /// <summary>A single human-readable line, what the user sees.</summary>
    public string? Error { get; init; }

    /// <summary>The encoder's raw last lines, for the log file.</summary>
    public string? ErrorDetails { get; init; }

    /// <summary>Notes on fallbacks taken while converting (e.g. a retry without a feature).</summary>
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();

    /// <summary>Encoder label used (e.g. "H.264 GPU (NVENC)"), or "" when not a video encode.</summary>
    public string Encoder { get; init; } = "";

    /// <summary>
    /// Size of the input file in bytes, or 0 when it could not be read; filled in on success,
    /// failure and cancel alike.
    /// </summary>
    public long InputBytes { get; init; }
    /// <summary>
    /// Size of the written file in bytes; set only on success, so it stays 0 for failures and
    /// cancels.
    /// </summary>
    public long OutputBytes { get; init; }
}
