namespace DalsaRel.Core;

/// <summary>Turns ffmpeg's error output into one line the user can act on.</summary>
public static class ErrorTranslator
{
    // Checked in order; the first pattern found in stderr decides.
    private static readonly (string Pattern, string Key)[] Known =
    [
        ("No such file or directory", "error.notFound"),
        ("Permission denied", "error.permission"),
        ("No space left on device", "error.diskFull"),
        ("Unknown encoder", "error.encoderMissing"),
        ("Encoder not found", "error.encoderMissing"),
        ("Error while opening encoder", "error.encoderSettings"),
        ("Error initializing output stream", "error.encoderSettings"),
        ("Invalid data found when processing input", "error.damaged"),
        ("moov atom not found", "error.damaged"),
        ("could not find codec parameters", "error.damaged"),
    ];

    /// <summary>
    /// A known failure in the current language, else stderr's last non-empty line, else a
    /// general text.
    /// </summary>
    public static string Translate(string? stderr)
    {
        var text = stderr ?? "";
        foreach (var (pattern, key) in Known)
        {
            if (text.Contains(pattern, StringComparison.OrdinalIgnoreCase)) return Loc.T(key);
        }
        var last = text.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Length > 0);
        return last ?? Loc.T("error.general");
    }
}
