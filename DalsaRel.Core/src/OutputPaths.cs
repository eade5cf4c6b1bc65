namespace DalsaRel.Core;

/// <summary>
/// Names the file a conversion writes. Reservation is global (not per-run) so two
/// concurrent conversions of "clip.mov" cannot both claim "clip.mp4" and then stomp
/// each other.
/// </summary>
public static class OutputPaths
{
    private static readonly object Lock = new();
    private static readonly HashSet<string> Reserved = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Picks an output path next to the input (or in <paramref name="outputFolder"/>),
    /// reserving it so a concurrent run cannot take it. Pair with <see cref="Release"/>.
    /// </summary>
    public static string Reserve(string input, string ext, string? outputFolder)
    {
        var dir = string.IsNullOrWhiteSpace(outputFolder)
            ? Path.GetDirectoryName(Path.GetFullPath(input))!
            : outputFolder;

        // The folder is created before names are tested, so File.Exists checks against a real
        // directory.
        Directory.CreateDirectory(dir);

        var baseName = Path.GetFileNameWithoutExtension(input);

        lock (Lock)
        {
            var counter = 0;
            while (true)
            {
                // Names go "clip.mp4", then "clip (1).mp4", "clip (2).mp4", and so on until one is
                // free on disk and unreserved.
                var candidate = Path.Combine(dir, counter == 0 ? $"{baseName}.{ext}" : $"{baseName} ({counter}).{ext}");
                // The input itself is never chosen, so converting into the same extension writes a
                // "name (1).ext" copy instead of overwriting it.
                if (!string.Equals(Path.GetFullPath(candidate), Path.GetFullPath(input), StringComparison.OrdinalIgnoreCase)
                    && !File.Exists(candidate)
                    && Reserved.Add(candidate))
                {
                    return candidate;
                }
                counter++;
            }
        }
    }

    /// <summary>Releases a reservation made by <see cref="Reserve"/>.</summary>
    public static void Release(string path)
    {
        lock (Lock)
        {
            // Releasing a path that was never reserved does nothing.
            Reserved.Remove(path);
        }
    }
}
