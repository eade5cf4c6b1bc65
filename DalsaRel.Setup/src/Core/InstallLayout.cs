using System.IO;

namespace DalsaRel.Core;

public static class InstallLayout
{
    public const string UpdaterExe = "DalsaRel-Actualizador.exe";
    public const string BaseIdFile = "base-id.txt";

    public static string InstallDir => Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
        "Programs", "DalsaRel");

    public static string UpdatesDir => Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
        "DalsaRel", "actualizaciones");

    /// <summary>
    /// Queued launches live under the updates folder rather than the install folder, so they
    /// survive the install folder being moved or replaced.
    /// </summary>
    public static string PendingLaunchesDir => Path.Combine(UpdatesDir, "pendientes");

    // El instalador y DalsaRel comprueban si hay otra instalación al mismo tiempo;
    // el nombre lo calculan los dos, solo vale para este usuario y sesión.
    public static string UpdateMutexName =>
        "Local\\DalsaRel-actualizando-" + Session;

    /// <summary>
    /// A backslash is the namespace separator in kernel object names, so it becomes '_'. The
    /// session id keeps two sessions of the same user apart.
    /// </summary>
    private static string Session => System.Environment.UserName.Replace('\\', '_')
                                     + "-" + System.Diagnostics.Process.GetCurrentProcess().SessionId;
}
