/*
 * Starts the setup program. With /S or "/update <zip>" it runs without a window; otherwise it
 * shows SetupWindow. The silent path can first wait for a process given by /wait:<pid>. It then
 * applies the package or reinstalls from the embedded payload and logs the result. Next it starts
 * any launches queued in the meantime and, with /relaunch, the app itself. It exits with code 0 on
 * success or 1 on failure.
 */
using System;
using System.Linq;
using System.Windows;

namespace DalsaRel.Setup;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var args = e.Args;
        bool Has(string flag) => args.Any(a => string.Equals(a, flag, StringComparison.OrdinalIgnoreCase));
        string? Value(string prefix) => args
            .Where(a => a.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .Select(a => a.Substring(prefix.Length))
            .FirstOrDefault();

        // Actualización silenciosa: paquete local o reinstalación desatendida.
        int p = Array.FindIndex(args, a => string.Equals(a, "/update", StringComparison.OrdinalIgnoreCase));
        // The package is the argument after /update. If /update is the last argument, package is
        // null, and without /S the code falls through to the window.
        string? package = p >= 0 && p + 1 < args.Length ? args[p + 1] : null;

        if (Has("/S") || package is not null)
        {
            // A missing or non-numeric /wait: value skips the wait.
            if (int.TryParse(Value("/wait:"), out int pid))
                Installer.WaitForExit(pid);

            int code = 0;
            try
            {
                if (package is not null)
                    Installer.ApplyPackage(package);
                else
                    Installer.InstallSilently();
                Installer.Log((package is not null ? $"Paquete aplicado: {package}" : "Instalación desatendida") +
                              $" → versión {Installer.InstalledVersionText}");
            }
            catch (Exception ex)
            {
                code = 1;
                Installer.Log($"ERROR {package ?? "instalación desatendida"}: {ex}");
            }

            // Las copias que se abrieron mientras actualizábamos se arrancan al final.
            Installer.LaunchPending();
            if (Has("/relaunch") && Installer.IsInstalled)
                try { Installer.Launch(); } catch (Exception) { }

            Shutdown(code);
            return;
        }

        MainWindow = new SetupWindow();
        MainWindow.Show();
    }
}
