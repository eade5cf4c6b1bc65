using System.IO;

namespace DalsaRel.App;

/// <summary>
/// What another launch asked the running window to do. A Send To entry passes its files as
/// plain arguments, "Open with" / double-clicking passes one movie.
/// </summary>
public sealed class LaunchCommand
{
    /// <summary>
    /// Full paths in argument order. Duplicates are kept, and anything Path.GetFullPath rejects is
    /// dropped.
    /// </summary>
    public List<string> Paths { get; } = [];

    public string? PresetId { get; private set; }
    public bool Register { get; private set; }
    public bool Unregister { get; private set; }
    public bool Uninstall { get; private set; }
    public bool Quiet { get; private set; }

    /// <summary>Show both formats of the dual menu entries.</summary>
    public bool ShowAllFormats { get; private set; }

    /// <summary>The window starts a conversion the moment it appears.</summary>
    public bool AutoStart => PresetId is not null;

    /// <summary>
    /// Flags may appear anywhere among the paths. An unknown flag is treated as a path, so a typo
    /// becomes a file entry relative to the current directory.
    /// </summary>
    public static LaunchCommand Parse(IReadOnlyList<string> args)
    {
        var c = new LaunchCommand();

        for (var i = 0; i < args.Count; i++)
        {
            switch (args[i])
            {
                // A trailing "--preset" with no value falls through to the path branch and is
                // added as a path. The next argument is consumed, so a preset id is never taken as
                // a file.
                case "--preset" when i + 1 < args.Count:
                    c.PresetId = args[++i];
                    break;
                case "--add":
                    c.ShowAllFormats = true;
                    break;
                case "--register":
                    c.Register = true;
                    break;
                case "--unregister":
                    c.Unregister = true;
                    break;
                case "--uninstall":
                    c.Uninstall = true;
                    break;
                case "--quiet":
                    c.Quiet = true;
                    break;
                default:
                    try { c.Paths.Add(Path.GetFullPath(args[i])); }
                    catch (Exception) { /* not a path — ignore */ }
                    break;
            }
        }

        return c;
    }

    /// <summary>
    /// Builds the arguments forwarded to a running window or a relaunch. Register, Unregister,
    /// Uninstall and Quiet are never carried over.
    /// </summary>
    public string[] ToArgs()
    {
        if (PresetId is null)
        {
            // "--add" is only sent when no preset is given, so "--preset x --add a.mp4"
            // round-trips as "--preset x a.mp4".
            return ShowAllFormats ? ["--add", .. Paths] : [.. Paths];
        }

        return ["--preset", PresetId, .. Paths];
    }
}
