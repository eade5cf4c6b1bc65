/*
 * Drives the installer window through three stages: options, progress and finished. SetStage is
 * the one place that records the stage, shows the matching panel and sets the button captions and
 * title from SetupText. The primary button either starts Installer.Install on a pool thread, with
 * progress posted back to the window, or, once finished, launches the program and closes. Closing
 * the window is refused while installation runs.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;

namespace DalsaRel.Setup
{
    /// <summary>
    /// Asistente de instalación con su propia ventana: opciones, progreso de la
    /// copia y pantalla final para abrir el programa.
    /// </summary>
    public partial class SetupWindow : Window
    {
        private enum Stage
        {
            Ready,
            Installing,
            Done
        }

        private Stage _stage;

        public SetupWindow()
        {
            InitializeComponent();
            SubtitleText.Text = SetupText.T("subtitle");
            MenuOptionText.Text = SetupText.T("opt.menu");
            DesktopCheck.Content = SetupText.T("opt.desktop");
            NoteText.Text = SetupText.T("note");
            TermsBefore.Text = SetupText.T("terms.before");
            TermsLink.Text = SetupText.T("terms.link");
            DoneTitle.Text = SetupText.T("done.title");
            DoneHowTo.Text = SetupText.T("done.howTo");
            DoneTip1.Text = SetupText.T("done.tip1");
            DoneTip2.Text = SetupText.T("done.tip2");
            SetStage(Stage.Ready);

            // This runs after SetStage(Stage.Ready), which enables the primary button, so
            // disabling it here is what sticks; reversing the order would re-enable Install on an
            // installer without a payload.
            if (!Installer.HasPayload)
            {
                PrimaryButton.IsEnabled = false;
                System.Windows.MessageBox.Show(this, SetupText.T("msg.incomplete"), Title,
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Acts on the current _stage at each click. In Done it opens the program and closes; while
        /// Installing it ignores the click; in Ready it asks about running copies and then
        /// installs.
        /// </summary>
        private async void OnPrimary(object sender, RoutedEventArgs e)
        {
            if (_stage == Stage.Done)
            {
                try
                {
                    Installer.Launch();
                }
                catch (Exception)
                {
                    // La instalación está hecha; que el programa no se abra solo
                    // no merece un mensaje de error.
                }
                Close();
                return;
            }

            if (_stage != Stage.Ready)
            {
                return;
            }

            // Reinstalar "encima" de una instancia abierta falla a medio camino
            // porque el .exe está en uso, así que se avisa y se ofrece cerrarla.
            if (Installer.RunningInstances().Length > 0)
            {
                if (System.Windows.MessageBox.Show(this, SetupText.T("msg.running"), Title,
                        MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK)
                {
                    return;
                }
            }

            // Copied into locals because Install runs on a pool thread, where WPF controls cannot
            // be read. IsChecked is nullable, so == true treats an indeterminate box as unchecked.
            bool contextMenu = ContextMenuCheck.IsChecked == true;
            bool desktop = DesktopCheck.IsChecked == true;

            SetStage(Stage.Installing);

            // Progress<T> captures the UI synchronization context here, so reports from the worker
            // are posted to the window thread; Item1 feeds the bar and Item2 the status line.
            var progress = new Progress<Tuple<int, string>>(p =>
            {
                InstallProgress.Value = p.Item1;
                StatusText.Text = p.Item2;
            });

            try
            {
                await Task.Run(() => Installer.Install(contextMenu, desktop, progress));
                SetStage(Stage.Done);
            }
            catch (Exception ex)
            {
                // Returning to Ready re-enables both buttons and the options so the user can
                // retry, and the heading is recomputed from Installer.IsInstalled.
                SetStage(Stage.Ready);
                System.Windows.MessageBox.Show(this, SetupText.T("msg.failed") + "\n\n" + ex.Message, Title,
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OnSecondary(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void OnOpenTerms(object sender, RoutedEventArgs e)
        {
            Installer.OpenTerms();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Cortar la copia por la mitad dejaría una instalación a medias; al
            // acabar o al fallar se puede cerrar con normalidad.
            if (_stage == Stage.Installing)
            {
                e.Cancel = true;
            }
            base.OnClosing(e);
        }

        /// <summary>
        /// Installing changes no captions; it only hides the options and disables both buttons. The
        /// window title is copied from TitleText last, so it always matches the heading.
        /// </summary>
        private void SetStage(Stage stage)
        {
            _stage = stage;
            OptionsPanel.Visibility = stage == Stage.Ready ? Visibility.Visible : Visibility.Collapsed;
            ProgressPanel.Visibility = stage == Stage.Installing ? Visibility.Visible : Visibility.Collapsed;
            DonePanel.Visibility = stage == Stage.Done ? Visibility.Visible : Visibility.Collapsed;

            SecondaryButton.IsEnabled = stage != Stage.Installing;
            PrimaryButton.IsEnabled = stage != Stage.Installing;

            switch (stage)
            {
                case Stage.Ready:
                    TitleText.Text = Installer.IsInstalled ? SetupText.T("title.update") : SetupText.T("title.install");
                    PrimaryButton.Content = Installer.IsInstalled ? SetupText.T("btn.update") : SetupText.T("btn.install");
                    SecondaryButton.Content = SetupText.T("btn.cancel");
                    break;
                case Stage.Done:
                    TitleText.Text = SetupText.T("title.done");
                    PrimaryButton.Content = SetupText.T("btn.open");
                    SecondaryButton.Content = SetupText.T("btn.close");
                    break;
            }

            Title = TitleText.Text;
        }
    }
}
