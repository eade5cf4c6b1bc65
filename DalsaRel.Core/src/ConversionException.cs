namespace DalsaRel.Core;

/// <summary>A conversion or probe that cannot go on; the message is for the user.</summary>
public sealed class ConversionException(string message, string? details = null) : Exception(message)
{
    /// <summary>The tool's raw output, for the log.</summary>
    public string? Details { get; } = details;
}
