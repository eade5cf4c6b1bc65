namespace DalsaRel.Core;

/// <summary>How an ffmpeg run ended: its exit code, how far it got and stderr's last lines.</summary>
public sealed record FfmpegRunResult(int ExitCode, bool Canceled, TimeSpan Processed, string ErrorText);
