namespace DalsaRel.Core;

/// <summary>
/// What the builder is allowed to do. Everything is allowed by default; the token CLI
/// turns parts off. An allowance is a ceiling, never a requirement.
/// </summary>
public sealed record BuildOptions
{
    /// <summary>False builds the token CLI's subtitles<c>:off</c> run:
    /// every subtitle stream is dropped, burned or soft, so the pass has one job.</summary>
    public bool IncludeSubtitles { get; init; } = true;

    /// <summary>False builds the token CLI's gpu<c>:off</c> run.</summary>
    public bool AllowGpu { get; init; } = true;

    /// <summary>False builds the token CLI's tonemap<c>:off</c> run.</summary>
    public bool AllowToneMap { get; init; } = true;

    /// <summary>False builds the token CLI's audio<c>:off</c> run.</summary>
    public bool AllowAudioCopy { get; init; } = true;

    /// <summary>
    /// Like the other allowances, a ceiling: false forbids copying the video stream, true does not
    /// require it.
    /// </summary>
    public bool AllowVideoCopy { get; init; } = true;
}

/// <summary>
/// The result of building one command: the arguments, and what it actually did.
/// </summary>
public sealed class BuiltCommand
{
    /// <summary>
    /// Arguments only; the program name is not included. ToString prefixes "ffmpeg" purely for
    /// display.
    /// </summary>
    public List<string> Args { get; } = new();
    public string VideoEncoder { get; set; } = "";
    public bool UsesGpu { get; set; }

    /// <summary>
    /// True when hardware was wanted but could not be used, and the job fell back to
    /// software.
    /// </summary>
    public bool GpuUnavailable { get; set; }

    public bool UsesSubtitles { get; set; }
    public bool UsesToneMap { get; set; }
    public bool CopiesAudio { get; set; }
    public bool CopiesVideo { get; set; }

    /// <summary>How the command would look on a terminal, for the Advanced drawer.</summary>
    public override string ToString() => "ffmpeg " + string.Join(" ", Args.Select(a =>
        a.Length == 0 || a.Any(c => char.IsWhiteSpace(c) || c is '"' or '&' or '|' or '(' or ')' or '[' or ']' or ';' or '\'')
            ? "\"" + a.Replace("\"", "\\\"") + "\""
            : a));
}
