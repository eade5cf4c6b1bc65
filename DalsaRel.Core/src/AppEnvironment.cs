using System.Reflection;
using System.Runtime.InteropServices;

namespace DalsaRel.Core;

/// <summary>Facts about this running copy of the program.</summary>
public static class AppEnvironment
{
    /// <summary>The entry assembly's version.</summary>
    public static Version Version { get; } = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0, 0, 0);

    public static string VersionText => Version.ToString(3);

    /// <summary>True when this copy runs from the install folder, compared as the uninstaller does.</summary>
    public static bool IsInstalled => string.Equals(AppContext.BaseDirectory.TrimEnd('\\'),
        InstallLayout.InstallDir, StringComparison.OrdinalIgnoreCase);

    /// <summary>True when Windows runs this as a packaged app.</summary>
    public static bool IsPackaged { get; } = DetectPackaged();

    /// <summary>The id of the build this install's packages apply to; "" when absent.</summary>
    public static string BaseId
    {
        get
        {
            try
            {
                var file = Path.Combine(AppContext.BaseDirectory, InstallLayout.BaseIdFile);
                return File.Exists(file) ? File.ReadAllText(file).Trim() : "";
            }
            catch (Exception)
            {
                return "";
            }
        }
    }

    private const int AppModelErrorNoPackage = 15700;

    [DllImport("kernel32.dll")]
    private static extern int GetCurrentPackageFullName(ref int packageFullNameLength, nint packageFullName);

    private static bool DetectPackaged()
    {
        try
        {
            int length = 0;
            return GetCurrentPackageFullName(ref length, 0) != AppModelErrorNoPackage;
        }
        catch (Exception)
        {
            // No such call here (not Windows, or a Windows without packages).
            return false;
        }
    }
}
