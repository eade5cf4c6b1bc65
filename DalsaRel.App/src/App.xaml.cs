using System;
using System.IO;
using System.Windows;
using DalsaRel.Core;

namespace DalsaRel.App;
/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Set when the app should start again (a language change); Program reads it once the window closes.
    /// </summary>
    public static bool RestartRequested { get; set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += (_, args) =>
        {
            LogError(args.Exception);
            MessageBox.Show(args.Exception.Message, Loc.T("app.unexpectedError"),
                MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled keeps the app running after the dialog, so an
            // unexpected error does not end the process.
            args.Handled = true;
        };
    }

    /// <summary>Appends an error to errores.log in the settings folder (best effort: a failed write is ignored).</summary>
    public static void LogError(Exception ex)
    {
        try
        {
            // The settings folder may not exist yet, and the log append needs it to.
            Directory.CreateDirectory(SettingsStore.Folder);
            File.AppendAllText(Path.Combine(SettingsStore.Folder, "errores.log"),
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {ex}{Environment.NewLine}{Environment.NewLine}");
        }
        catch (Exception) { /* best effort */ }
    }
}
