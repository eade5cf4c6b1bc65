using System.IO;

namespace DalsaRel.Core;

/// <summary>
/// Finds ffmpeg without making the user do anything. Order of preference: the
/// configured path, the copy we ship next to the app, then whatever is already on the machine.
/// </summary>
public static class FfmpegLocator
{
    /// <summary>
    /// Returns the first candidate that exists, as a full path, or null when none does.
    /// </summary>
    public static string? Find(string? configured = null)
    {
        foreach (var candidate in Candidates(configured))
        {
            try
            {
                // Blank candidates are skipped, so an empty configured path falls through to the
                // bundled copies.
                if (!string.IsNullOrWhiteSpace(candidate) && File.Exists(candidate))
                    return Path.GetFullPath(candidate);
            }
            catch (Exception) { /* permissions etc. Try the next one. */ }
        }
        return null;
    }

    private static IEnumerable<string> Candidates(string? configured)
    {
        yield return configured!;
        var baseDir = AppContext.BaseDirectory;
        yield return Path.Combine(baseDir, "ffmpeg", "ffmpeg.exe");
        yield return Path.Combine(baseDir, "ffmpeg.exe");

        // Each PATH entry is trimmed of spaces and surrounding quotes before ffmpeg.exe is
        // appended.
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "")
                            .Split(';', StringSplitOptions.RemoveEmptyEntries))
            yield return Path.Combine(dir.Trim().Trim('"'), "ffmpeg.exe");

        // Common winget / manual installs on Windows.
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WinGet", "Links", "ffmpeg.exe");
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "File Converter", "ffmpeg.exe");
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "File Converter", "ffmpeg.exe");
    }

    /// <summary>First line of `ffmpeg -version`, e.g. "8.0.1" or "N-119018-g...".</summary>
    public static async Task<string> GetVersionAsync(string ffmpeg)
    {
        try
        {
            // The timeout keeps a hung binary from blocking the caller indefinitely.
            var result = await ProcessRunner.CaptureAsync(ffmpeg, new[] { "-hide_banner", "-version" }, TimeSpan.FromSeconds(15)).ConfigureAwait(false);
            var firstLine = result.StdOut.Split('\n').FirstOrDefault()?.Trim() ?? "";
            // "ffmpeg version 8.0.1 Copyright ..." -> "8.0.1"
            var parts = firstLine.Split(' ');
            // When the line does not read "ffmpeg version X ...", the whole first line is returned
            // instead.
            return parts.Length >= 3 && parts[1] == "version" ? parts[2] : firstLine;
        }
        catch (Exception) { return Loc.T("ffmpeg.unknownVersion"); }
    }
}
