/*
 * Installs, updates and registers the application for the current user, either from a zip embedded
 * as a manifest resource or from a local package. Install extracts the embedded zip into a sibling
 * staging folder and swaps it in for the install folder. It then writes shortcuts and the
 * uninstall registry entry, and runs the installed exe to set the context menu. ApplyPackage
 * instead overwrites files in place and keeps the replaced ones in a backup folder so it can roll
 * back. Both close running instances while holding the update mutex. App calls LaunchPending and
 * Log after either path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using DalsaRel.Core;
using Microsoft.Win32;
using System.Reflection;
using System.Text;

namespace DalsaRel.Setup;

/// <summary>Instala la aplicación incrustada en el ejecutable del instalador.</summary>
internal static class Installer
{
    /// <summary>
    /// This is the per-user uninstall entry under HKEY_CURRENT_USER. RegisterUninstaller creates or
    /// overwrites it after every install or package update.
    /// </summary>
    private const string UninstallKey =
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\DalsaRel";

    public static string InstallDir => InstallLayout.InstallDir;
    public static string ExePath => Path.Combine(InstallDir, "DalsaRel.exe");
    public static bool IsInstalled => File.Exists(ExePath);
    public static string Version => typeof(Installer).Assembly.GetName().Version!.ToString(3);

    private static string DesktopLink =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "DalsaRel.lnk");

    public static bool HasPayload
    {
        get
        {
            // True when the embedded zip resource exists. Without it, Install throws
            // msg.incomplete.
            using var stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("payload.zip");
            return stream is not null;
        }
    }

    /// <summary>Procesos DalsaRel en ejecución dentro de la carpeta de instalación.</summary>
    public static Process[] RunningInstances() =>
        new[] { "DalsaRel", "renconv" }
            .SelectMany(Process.GetProcessesByName)
            .Where(p =>
            {
                // Only processes whose executable lies inside the install folder count, so
                // same-named copies elsewhere keep running. Reading MainModule can throw for
                // processes this one can't inspect, and those are skipped.
                try { return p.MainModule!.FileName.StartsWith(InstallDir + @"\", StringComparison.OrdinalIgnoreCase); }
                catch (Exception) { return false; }   // sin acceso al proceso
            })
            .ToArray();

    /// <summary>Instalación sin interfaz: la arranca el cliente para aplicar una actualización,
    /// y las de empresa/comercio si desatienden el instalador de línea de comandos.</summary>
    public static void InstallSilently()
    {
        // Se conserva el menú contextual y el acceso directo del escritorio si ya estaban puestos.
        Install(contextMenu: !IsInstalled || ContextMenuRegistered(), desktopShortcut: File.Exists(DesktopLink), progress: null);
    }

    /// <summary>
    /// Order matters. The app is closed before extraction, and the new folder is fully written
    /// before the old one is replaced, so a failed extraction leaves the current install untouched.
    /// Shortcuts, the uninstall entry and the context menu come after the lock is disposed, with
    /// the new files already in place.
    /// </summary>
    public static void Install(bool contextMenu, bool desktopShortcut, IProgress<Tuple<int, string>>? progress)
    {
        // Progress is optional. With null, as in silent installs, every report is dropped.
        void Report(int percent, string text) => progress?.Report(Tuple.Create(percent, text));

        // A missing payload aborts before anything is closed or touched.
        using (Stream payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip")
                                ?? throw new InvalidOperationException(SetupText.T("msg.incomplete")))
        using (UpdateLock())
        {
            Report(2, SetupText.T("progress.closing"));
            CloseRunningInstances();

            Report(5, SetupText.T("progress.preparing"));

            // Se extrae entero en una carpeta paralela; la app actual no se toca hasta tenerlo listo.
            string staging = InstallDir + ".nuevo";
            // A staging folder left over from an interrupted run is removed first, so no stale
            // files get mixed in.
            DeleteDirectory(staging);
            Directory.CreateDirectory(staging);
            try
            {
                using (var zip = new ZipArchive(payload, ZipArchiveMode.Read))
                {
                    // Progress is weighted by uncompressed bytes and spans 5 to 90 percent. With a
                    // total of 1000 and 500 copied, it is 5 + 85*500/1000 = 5 + 42 = 47. Math.Max
                    // avoids dividing by zero for an empty archive or one holding only zero-length
                    // entries.
                    long total = Math.Max(1, zip.Entries.Sum(e => e.Length));
                    long copied = 0;
                    foreach (var entry in zip.Entries)
                    {
                        // Directory entries and entries that resolve outside the staging folder
                        // are skipped and add nothing to progress.
                        if (!Extract(entry, staging))
                            continue;
                        copied += entry.Length;
                        Report(5 + (int)(85 * copied / total), SetupText.T("progress.copying"));
                    }
                }

                ReplaceInstallDir(staging);
            }
            finally
            {
                // After a successful swap the staging folder has already been moved or emptied, so
                // this mainly cleans up after a failure.
                DeleteDirectory(staging);
            }
        }

        Report(92, SetupText.T("progress.shortcuts"));
        // The Start menu shortcut is always recreated. The desktop one is created or deleted to
        // match the flag.
        CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "DalsaRel.lnk"));
        if (desktopShortcut)
            CreateShortcut(DesktopLink);
        else if (File.Exists(DesktopLink))
            File.Delete(DesktopLink);

        RegisterUninstaller();

        Report(96, contextMenu ? SetupText.T("progress.menu") : SetupText.T("progress.finishing"));
        // The installed exe itself registers or removes the context menu entry, and this call
        // waits up to a minute for it.
        RunProgram(contextMenu ? "--register" : "--unregister");

        Report(100, SetupText.T("progress.done"));
    }

    /// <summary>Aplica un paquete de actualización local (.zip) y arranca la nueva versión.</summary>
    public static void ApplyPackage(string packagePath)
    {
        // A package only updates an existing install; it never performs a first install.
        if (!IsInstalled)
            throw new InvalidOperationException("DalsaRel no está instalado.");

        using (var zip = ZipFile.OpenRead(packagePath))
        {
            // A zip without DalsaRel.exe at its root is rejected before anything is closed or
            // changed.
            if (zip.GetEntry("DalsaRel.exe") is null)
                throw new InvalidDataException("El paquete no es de DalsaRel.");

            // The lock and the closing of instances come after validation, so a bad package
            // doesn't stop the running app.
            using var installing = UpdateLock();
            CloseRunningInstances();

            // Las copias que ya existían se guardan aparte hasta terminar para poder
            // volver atrás si falla.
            string backup = InstallDir + ".anterior";
            DeleteDirectory(backup);

            var replaced = new List<string>();   // ya movidas a la copia de seguridad
            var written = new List<string>();    // ya copiadas o a medias, por si hay que deshacerlas
            try
            {
                // Files are overwritten in place one entry at a time. Files already in the install
                // folder that the package doesn't contain are left as they are.
                foreach (var entry in zip.Entries)
                {
                    string? path = TargetPath(entry, InstallDir);
                    if (path is null)
                        continue;

                    if (File.Exists(path))
                    {
                        // The backup mirrors the entry's relative path, so rollback can move each
                        // file back to the same place.
                        string saved = Path.Combine(backup, entry.FullName);
                        Directory.CreateDirectory(Path.GetDirectoryName(saved)!);
                        // Mover una DLL que todavía tenga el sistema en uso simplemente falla
                        // (nada se ha borrado aún); esperar unos milisegundos lo resuelve.
                        Retry(() => File.Move(path, saved));
                        replaced.Add(entry.FullName);
                    }

                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    // The path is recorded before extracting, so a file left half-written by a
                    // failed ExtractToFile is still deleted on rollback. Overwrite is false
                    // because any old file was just moved away.
                    written.Add(path);
                    entry.ExtractToFile(path, overwrite: false);
                }
            }
            catch (Exception)
            {
                // Rollback deletes the new files first, which frees their paths, and then moves
                // the originals back. Errors here are ignored so the original exception is
                // rethrown.
                foreach (string path in written)
                    TryDelete(path);
                foreach (string name in replaced)
                    try { File.Move(Path.Combine(backup, name), Path.Combine(InstallDir, name)); }
                    catch (Exception) { }
                throw;
            }

            // The backup is discarded only after every entry was written.
            DeleteDirectory(backup);
        }

        RegisterUninstaller();
        // The package is deleted only after a successful update; when an exception is thrown it
        // stays where it was.
        TryDelete(packagePath);
    }

    /// <summary>Copias que se abrieron mientras se actualizaba: al terminar arrancan con la versión nueva.</summary>
    public static void LaunchPending()
    {
        try
        {
            if (!Directory.Exists(InstallLayout.PendingLaunchesDir))
                return;

            foreach (string pending in Directory.GetFiles(InstallLayout.PendingLaunchesDir, "*.args"))
            {
                // Renaming claims the file. Only one process can move it, so each pending launch
                // starts at most once.
                string taken = pending + ".abriendo";
                try { File.Move(pending, taken); }   // otro arranque puede haber llegado antes
                catch (Exception) { continue; }

                try
                {
                    // Each non-empty line is one argument. Quote re-quotes them so the app's
                    // command-line parsing splits them back the same way.
                    string[] arguments = File.ReadAllLines(taken, Encoding.UTF8).Where(a => a.Length > 0).ToArray();
                    Process.Start(new ProcessStartInfo(ExePath, string.Join(" ", arguments.Select(Quote))) {
                        UseShellExecute = false,
                        WorkingDirectory = InstallDir,
                    });
                }
                catch (Exception) { }
                // The claimed file is deleted whether or not the start succeeded, so a failing
                // request isn't retried on every later run.
                TryDelete(taken);
            }
        }
        catch (Exception) { }
    }

    /// <summary>Espera a que la app avisada termine de cerrarse (límite de medio minuto).</summary>
    public static void WaitForExit(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            // Waits at most 30 seconds, then carries on. GetProcessById throws if the process has
            // already exited, and that is caught.
            process.WaitForExit(30_000);
        }
        catch (Exception) { }                // ya se ha ido; sin más remedio seguimos
    }

    public static void Log(string message)
    {
        try
        {
            Directory.CreateDirectory(InstallLayout.UpdatesDir);
            string file = Path.Combine(InstallLayout.UpdatesDir, "actualizacion.log");
            // Once the log passes 256 KiB (262,144 bytes) it is deleted and started over, not
            // trimmed.
            if (File.Exists(file) && new FileInfo(file).Length > 256 * 1024)
                File.Delete(file);
            // Logging never throws, so it can't hide the error being logged.
            File.AppendAllText(file, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {message}{Environment.NewLine}", Encoding.UTF8);
        }
        catch (Exception) { }
    }

    /// <summary>Mientras esto dura ni DalsaRel ni el actualizador pueden arrancar:
    /// avisarían de que ya hay otra instalación y bloquearían nuestros accesos.</summary>
    private static IDisposable UpdateLock() =>
        new System.Threading.Mutex(true, InstallLayout.UpdateMutexName);

    private static void CloseRunningInstances()
    {
        foreach (var p in RunningInstances())
        {
            try
            {
                // Each instance first gets a close request and is killed if it hasn't exited after
                // 5 seconds. It then gets up to 5 more seconds, so one instance can take about 10
                // seconds. Failures, such as a process that already exited, are ignored.
                p.CloseMainWindow();
                if (!p.WaitForExit(5000))
                    p.Kill();
                p.WaitForExit(5000);
            }
            catch (Exception) { }
        }
    }

    private static bool ContextMenuRegistered()
    {
        using var key = Registry.CurrentUser.OpenSubKey(@"Software\DalsaRel");
        // The context menu counts as registered when HKCU\Software\DalsaRel holds a string value
        // named ContextMenuExe.
        return key?.GetValue("ContextMenuExe") is string;
    }

    /// <summary>Ruta de destino de una entrada, o null si sale de la carpeta (ruta malformada).</summary>
    private static string? TargetPath(ZipArchiveEntry entry, string root)
    {
        // Entries ending in '/' are directories. Their folders are created when their files are
        // extracted.
        if (entry.FullName.EndsWith("/"))
            return null;

        string path = Path.GetFullPath(Path.Combine(root, entry.FullName));
        // The full path must lie inside root. An entry ../x.dll resolves to root's parent, fails
        // the check and returns null. The appended backslash also keeps a sibling such as
        // DalsaRel.nuevo\x from matching a root of DalsaRel.
        return path.StartsWith(root + @"\", StringComparison.OrdinalIgnoreCase) ? path : null;
    }

    private static bool Extract(ZipArchiveEntry entry, string root)
    {
        string? path = TargetPath(entry, root);
        if (path is null)
            return false;

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Overwriting lets a repeated entry name replace the earlier file instead of throwing.
        entry.ExtractToFile(path, overwrite: true);
        return true;
    }

    /// <summary>Sustituye la carpeta de la aplicación por la extraída.</summary>
    private static void ReplaceInstallDir(string staging)
    {
        // The preferred path uses two folder renames: the old folder moves to .anterior, then
        // staging moves into its place. When the old folder can't be moved, the code falls back to
        // clearing it in place.
        string backup = InstallDir + ".anterior";
        DeleteDirectory(backup);

        bool hadOld = Directory.Exists(InstallDir);
        if (hadOld && !Retry(() => Directory.Move(InstallDir, backup), throwOnFailure: false))
        {
            // In the fallback, files are deleted in place and the staging contents are moved in.
            // No backup exists to restore, and a failed move here throws its own exception.
            ClearDirectory(InstallDir);   // proceso o antivirus tocando algo dentro
            foreach (string dir in Directory.GetDirectories(staging))
                Directory.Move(dir, Path.Combine(InstallDir, Path.GetFileName(dir)));
            foreach (string file in Directory.GetFiles(staging))
                File.Move(file, Path.Combine(InstallDir, Path.GetFileName(file)));
            return;
        }

        // Otro proceso puede estar moviendo parte de la aplicación en este instante: se reintenta.
        try
        {
            Retry(() => Directory.Move(staging, InstallDir));
        }
        catch (Exception)
        {
            // The old folder is restored only if there was one; either way the caller gets
            // msg.inUse.
            if (hadOld)
                Retry(() => Directory.Move(backup, InstallDir), throwOnFailure: false);   // volver a como estaba
            throw new InvalidOperationException(SetupText.T("msg.inUse"));
        }

        DeleteDirectory(backup);
    }

    private static void ClearDirectory(string dir)
    {
        try
        {
            foreach (string file in Directory.GetFiles(dir))
                File.Delete(file);
            foreach (string sub in Directory.GetDirectories(dir))
                Directory.Delete(sub, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new InvalidOperationException(SetupText.T("msg.inUse"), ex);
        }
    }

    /// <summary>Reintenta una operación de ficheros mientras el sistema tenga algo en uso.</summary>
    private static bool Retry(Action action, bool throwOnFailure = true)
    {
        // Makes up to 10 attempts with 300 ms between them, about 2.7 seconds of waiting in all.
        // After the tenth failure the exception propagates, or false is returned when
        // throwOnFailure is false.
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                action();
                return true;
            }
            catch (Exception) when (attempt < 10)
            {
                System.Threading.Thread.Sleep(300);
            }
            catch (Exception) when (!throwOnFailure)
            {
                return false;
            }
        }
    }

    private static void DeleteDirectory(string dir)
    {
        try
        {
            // Best effort: a folder that can't be fully deleted is silently left behind.
            if (Directory.Exists(dir))
                Directory.Delete(dir, recursive: true);
        }
        catch (Exception) { }
    }

    private static void TryDelete(string file)
    {
        try { File.Delete(file); }
        catch (Exception) { }
    }

    private static void CreateShortcut(string linkPath)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(linkPath)!);
        // Shortcuts are made through the WScript.Shell COM object with dynamic late binding. The
        // icon is the exe's first icon, index 0.
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
        dynamic link = shell.CreateShortcut(linkPath);
        link.TargetPath = ExePath;
        link.WorkingDirectory = InstallDir;
        link.IconLocation = ExePath + ",0";
        link.Description = SetupText.T("shortcut");
        link.Save();
    }

    public static string InstalledVersionText => InstalledVersion();

    private static string InstalledVersion()
    {
        try
        {
            var version = FileVersionInfo.GetVersionInfo(ExePath).FileVersion;
            if (System.Version.TryParse(version, out var parsed))
                return parsed.ToString(3);
        }
        catch (Exception) { }

        return Version;
    }

    private static void RegisterUninstaller()
    {
        // Tamaño aproximado de los ficheros copiados, que muestra "Aplicaciones y características".
        long kilobytes = new DirectoryInfo(InstallDir)
            .EnumerateFiles("*", SearchOption.AllDirectories)
            .Sum(f => f.Length) / 1024;

        using var key = Registry.CurrentUser.CreateSubKey(UninstallKey)!;
        key.SetValue("DisplayName", Product.Name);
        key.SetValue("DisplayVersion", InstalledVersion());
        key.SetValue("Publisher", Product.Publisher);
        if (Product.Website.Length > 0)
            key.SetValue("URLInfoAbout", Product.Website);
        key.SetValue("DisplayIcon", ExePath + ",0");
        key.SetValue("InstallLocation", InstallDir);
        key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
        key.SetValue("UninstallString", $"\"{ExePath}\" --uninstall");
        key.SetValue("QuietUninstallString", $"\"{ExePath}\" --uninstall --quiet");
        // EstimatedSize is in KiB and clamped to fit an int, so 5,242,880 bytes gives 5120.
        key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, kilobytes), RegistryValueKind.DWord);
        // NoModify and NoRepair hide those actions in the Windows app list, leaving only
        // uninstall, which runs the exe with --uninstall.
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
    }

    private static void RunProgram(string args)
    {
        var psi = new ProcessStartInfo(ExePath, args) { UseShellExecute = false };
        using var process = Process.Start(psi);
        // Process.Start can return null when no new process is started, and then there is nothing
        // to wait for. The wait is capped at 60 seconds and the exit code is not checked.
        if (process is null)
            return;
        process.WaitForExit(60_000);
    }

    public static void Launch()
    {
        // Started through the shell with no arguments, unlike LaunchPending.
        Process.Start(new ProcessStartInfo(ExePath) { UseShellExecute = true, WorkingDirectory = InstallDir });
    }

    /// <summary>Comillas al estilo de la CRT de Windows, para que la app reciba los mismos
    /// argumentos que si se hubiera abierto desde el menú contextual.</summary>
    private static string Quote(string arg)
    {
        // Plain arguments pass unchanged. Empty ones and any containing a space, tab or quote get
        // quoted, so an empty argument becomes a pair of quotes instead of vanishing.
        if (arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '"' }) < 0)
            return arg;

        var sb = new StringBuilder("\"");
        int backslashes = 0;
        foreach (char c in arg)
        {
            if (c == '\\')
            {
                // Backslashes are counted, not written, until the next character shows whether
                // they come before a quote.
                backslashes++;
                continue;
            }
            // Before a quote the backslashes are doubled and one more escapes the quote, so a"b
            // becomes "a\"b". Before any other character they are kept as they are.
            if (c == '"')
                sb.Append('\\', backslashes * 2 + 1).Append('"');
            else
                sb.Append('\\', backslashes).Append(c);
            backslashes = 0;
        }
        // Trailing backslashes are doubled so they don't escape the closing quote, so C:\My Dir\
        // becomes "C:\My Dir\\".
        return sb.Append('\\', backslashes * 2).Append('"').ToString();
    }

    /// <summary>Abre los términos en el idioma elegido; si no, en inglés.</summary>
    public static void OpenTerms()
    {
        try
        {
            using Stream? stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip");
            if (stream is null) return;
            using var zip = new ZipArchive(stream, ZipArchiveMode.Read);
            // Looks up the terms page for SetupText.Language, falling back to English. If neither
            // exists, nothing opens.
            var entry = zip.GetEntry($"legal/terms.{SetupText.Language}.html")
                        ?? zip.GetEntry("legal/terms.en.html");
            if (entry is null) return;
            // The page is extracted to the temp folder with a DalsaRel- prefix, replacing any
            // earlier copy, and opened with the default handler. Any error is ignored.
            string path = Path.Combine(Path.GetTempPath(), "DalsaRel-" + Path.GetFileName(entry.FullName));
            entry.ExtractToFile(path, overwrite: true);
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception) { }
    }
}
