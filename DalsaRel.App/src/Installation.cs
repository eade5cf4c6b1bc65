using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using DalsaRel.Core;

namespace DalsaRel.App;

/// <summary>Desinstalación completa: cierra el programa abierto, retira las integraciones,
/// borra los accesos directos, la entrada del panel y los archivos de la aplicación.</summary>
internal static class Installation
{
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\DalsaRel";

    /// <summary>
    /// Returns 1 when the user declines and 0 otherwise; quiet mode skips both dialogs.
    /// </summary>
    public static int Uninstall(bool quiet)
    {
        // Mismo idioma para confirmación y resultado (silencioso).
        SettingsStore.Load();

        if (!quiet)
        {
            var ask = MessageBox.Show(Loc.T("uninstall.confirm"), Loc.T("uninstall.title"),
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (ask != MessageBoxResult.Yes) return 1;
        }

        // 1) Cierra otras instancias abiertas, para que no queden archivos bloqueados.
        foreach (var proc in Process.GetProcessesByName("DalsaRel"))
        {
            // Skips its own process, which still has the remaining steps to run.
            if (proc.Id == Environment.ProcessId) continue;
            try
            {
                proc.CloseMainWindow();
                // Asks for a normal close first and kills the process only if it is still running
                // after five seconds.
                if (!proc.WaitForExit(5000)) proc.Kill();
            }
            catch (Exception)
            {
                /* ya cerró solo o sin permisos */
            }
        }

        // 2) Integraciones del shell.
        try
        {
            // A failure here is logged and the remaining steps still run.
            ShellIntegration.Unregister();
        }
        catch (Exception ex)
        {
            App.LogError(ex);
        }

        // 3) Accesos directos del menú Inicio y del escritorio.
        foreach (var folder in new[] { Environment.SpecialFolder.Programs, Environment.SpecialFolder.DesktopDirectory })
        {
            string link = Path.Combine(Environment.GetFolderPath(folder), "DalsaRel.lnk");
            try
            {
                if (File.Exists(link)) File.Delete(link);
            }
            catch (Exception)
            {
                /* best effort */
            }
        }

        // 4) Entrada de Agregar o quitar programas.
        try
        {
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false);
        }
        catch (Exception)
        {
            /* best effort */
        }

        // 5) updates/ (descargas pendientes) y el resto de la carpeta de la aplicación.
        try
        {
            if (Directory.Exists(InstallLayout.UpdatesDir))
                Directory.Delete(InstallLayout.UpdatesDir, recursive: true);
        }
        catch (Exception)
        {
            /* best effort */
        }

        // BaseDirectory ends with a backslash, so it is trimmed before the case-insensitive
        // comparison with the install folder.
        bool runsFromInstallDir = string.Equals(AppContext.BaseDirectory.TrimEnd('\\'),
            InstallLayout.InstallDir, StringComparison.OrdinalIgnoreCase);
        if (!quiet)
            MessageBox.Show(Loc.T("uninstall.done"), "DalsaRel", MessageBoxButton.OK, MessageBoxImage.Information);
        if (runsFromInstallDir)
        {
            // Un proceso aparte borra la carpeta cuando el ejecutable ya no está abierto; el
            // mensaje va antes, así este proceso termina en cuanto arranca la limpieza.
            var cleanup = new ProcessStartInfo("cmd.exe",
                $"/c ping 127.0.0.1 -n 4 > nul & rmdir /s /q \"{AppContext.BaseDirectory.TrimEnd('\\')}\"")
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                WorkingDirectory = Path.GetTempPath(),
            };
            Process.Start(cleanup);
        }

        return 0;
    }
}
