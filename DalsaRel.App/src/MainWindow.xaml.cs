using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Win32;
using DalsaRel.Core;

namespace DalsaRel.App;

/// <summary>
/// The one window: the queue of files, the preset to convert them with, the settings and the
/// update line.
/// </summary>
public partial class MainWindow : Window
{
    private readonly AppSettings _settings;
    private readonly string? _ffmpeg;
    private readonly HardwareService _hardware;
    private HardwareCaps? _cachedHardware;
    private readonly ConversionEngine _engine;
    private readonly ListCollectionView _presets;
    private readonly CancellationTokenSource _closing = new();

    /// <summary>Jobs the convert button (or --preset) asked to run that have not started yet.</summary>
    private readonly List<ConversionJob> _waiting = [];
    private PreparedUpdate? _readyUpdate;

    /// <summary>The files of the converter dialog that is open or about to open; null when none is.</summary>
    private List<string>? _converterPaths;

    /// <summary>The rows of the queue.</summary>
    public ObservableCollection<ConversionJob> Jobs { get; } = [];

    /// <summary>The update Program applies after the window closes; null when none is ready.</summary>
    public PreparedUpdate? UpdateToInstall { get; private set; }

    /// <summary>True when the user asked to restart into the ready update.</summary>
    public bool RestartForUpdate { get; private set; }

    /// <summary>Loads the settings, finds ffmpeg, builds the engine and handles the start command.</summary>
    public MainWindow(LaunchCommand cmd)
    {
        _settings = SettingsStore.Load();
        _ffmpeg = FfmpegLocator.Find(_settings.FfmpegPath);
        // The cached GPU check is used only when it was made with this very ffmpeg.
        _cachedHardware = _ffmpeg is not null && _settings.HardwareCache?.Matches(_ffmpeg) == true
            ? new HardwareCaps(_settings.HardwareCache.Encoders)
            : null;
        _hardware = new HardwareService(_ffmpeg ?? "", _cachedHardware);
        _engine = new ConversionEngine(_ffmpeg ?? "", GetHardwareAsync, () => _settings.Gpu);

        // The row buttons live in a template, so their texts come from resources.
        Resources["RetryText"] = Loc.T("job.retry");
        Resources["RevealText"] = Loc.T("job.reveal");
        InitializeComponent();
        SetTexts();

        _presets = new ListCollectionView(_settings.Presets);
        _presets.GroupDescriptions.Add(new PropertyGroupDescription(nameof(Preset.Group)));
        PresetBox.ItemsSource = _presets;
        SelectPreset(_settings.LastPresetId);

        LanguageBox.ItemsSource = Options.Languages;
        ParallelBox.ItemsSource = Options.ParallelCounts;
        GpuBox.ItemsSource = Options.GpuVendors;
        SettingsGrid.DataContext = _settings;
        _settings.PropertyChanged += OnSettingChanged;

        QueueList.ItemsSource = Jobs;
        Jobs.CollectionChanged += (_, _) => UpdateDropHint();
        UpdateDropHint();

        NoFfmpegText.Visibility = _ffmpeg is null ? Visibility.Visible : Visibility.Collapsed;
        RefreshContextMenu();
        UpdateAdvanced();

        // Async work starts once the window is shown, so its continuations come back to this thread.
        ContentRendered += (_, _) =>
        {
            HandleCommand(cmd);
            if (_settings.CheckUpdates && UpdateChecker.IsAvailable)
            {
                _ = PrepareUpdateAsync();
            }
        };
    }

    private Preset? SelectedPreset => PresetBox.SelectedItem as Preset;

    /// <summary>The engine's GPU check; a fresh detection is kept in the settings, as renconv --hw keeps it.</summary>
    private async Task<HardwareCaps> GetHardwareAsync()
    {
        var caps = await _hardware.GetAsync();
        Dispatcher.Invoke(() =>
        {
            if (_cachedHardware is not null || _ffmpeg is null) return;
            _cachedHardware = caps;
            _settings.HardwareCache = HardwareCache.From(_ffmpeg, caps);
            Save();
            UpdateAdvanced();
        });
        return caps;
    }

    private void SetTexts()
    {
        AddButton.Content = Loc.T("main.add");
        PresetLabel.Text = Loc.T("main.preset");
        ConvertButton.Content = Loc.T("main.convert");
        NoFfmpegText.Text = Loc.T("error.noFfmpeg");
        RestartButton.Content = Loc.T("main.restartNow");
        DropHint.Text = Loc.T("main.dropHint");
        AdvancedTitle.Text = Loc.T("main.advanced");
        SettingsExpander.Header = Loc.T("main.settings");
        LanguageLabel.Text = Loc.T("main.language");
        ParallelLabel.Text = Loc.T("main.parallel");
        GpuLabel.Text = Loc.T("main.gpu");
        OutputLabel.Text = Loc.T("main.output");
        SameFolderRadio.Content = Loc.T("main.sameFolder");
        CustomFolderRadio.Content = Loc.T("main.customFolder");
        ChooseFolderButton.Content = Loc.T("main.chooseFolder");
        CloseWhenDoneCheck.Content = Loc.T("main.closeWhenDone");
        CheckUpdatesCheck.Content = Loc.T("main.checkUpdates");
        AdvancedCheck.Content = Loc.T("main.advancedMode");
        ContextMenuCheck.Content = Loc.T("main.contextMenu");
    }

    // --- Start commands -------------------------------------------------------------------

    /// <summary>Brings the window forward, then takes the launches a second start forwarded.</summary>
    internal void ReceiveForwarded(SingleInstance.Server server)
    {
        var commands = new List<LaunchCommand>();
        while (server.TryDequeue(out var args)) commands.Add(LaunchCommand.Parse(args));
        if (commands.Count == 0) return;

        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        // Windows may refuse the foreground to a background process; the taskbar flashes then.
        if (!Activate()) NativeMethods.Flash(this);
        // Before any dialog opens: a converter dialog waits for its OK.
        foreach (var cmd in commands) HandleCommand(cmd);
    }

    /// <summary>Files with --preset start at once; with --add they go through the converter window.</summary>
    private void HandleCommand(LaunchCommand cmd)
    {
        if (cmd.Paths.Count == 0) return;

        if (cmd.AutoStart)
        {
            var preset = _settings.Presets.FirstOrDefault(p => p.Id.Equals(cmd.PresetId, StringComparison.OrdinalIgnoreCase));
            var jobs = AddFiles(cmd.Paths, preset ?? SelectedPreset);
            // An unknown id (a preset deleted since the menu was written) only queues the files.
            if (preset is not null) Run(jobs);
        }
        else if (cmd.ShowAllFormats)
        {
            // "More..." on several files starts once per file: later files join the same dialog.
            if (_converterPaths is not null)
            {
                _converterPaths.AddRange(cmd.Paths);
                return;
            }
            _converterPaths = [.. cmd.Paths];
            // The dialog needs a shown owner, so an early forwarded command waits for the window.
            if (IsLoaded) OpenConverter();
            else ContentRendered += (_, _) => OpenConverter();
        }
        else
        {
            AddFiles(cmd.Paths, SelectedPreset);
        }
    }

    private void OpenConverter()
    {
        var dialog = new ConverterWindow(_settings, SelectedPreset) { Owner = this };
        var ok = dialog.ShowDialog() == true;
        var paths = _converterPaths!;
        _converterPaths = null;
        if (dialog.PresetsChanged)
        {
            var id = SelectedPreset?.Id ?? _settings.LastPresetId;
            _presets.Refresh();
            SelectPreset(id);
            UpdateAdvanced();
            RefreshContextMenu();
        }
        if (ok && dialog.Result is { } preset) AddFiles(paths, preset);
    }

    // --- The queue ------------------------------------------------------------------------

    /// <summary>Adds a job per file (folders expanded) and starts probing each at once.</summary>
    private List<ConversionJob> AddFiles(IEnumerable<string> paths, Preset? preset)
    {
        if (preset is null) return [];
        var added = new List<ConversionJob>();
        foreach (var path in Formats.ExpandPaths(paths))
        {
            var job = new ConversionJob(path, preset);
            job.ProbeTask = ProbeAsync(job);
            Jobs.Add(job);
            added.Add(job);
        }
        return added;
    }

    /// <summary>The file's description, or null with ProbeError set.</summary>
    private async Task<MediaInfo> ProbeAsync(ConversionJob job)
    {
        try
        {
            var info = await MediaProbe.ProbeAsync(_ffmpeg ?? "", job.InputPath, _closing.Token);
            job.InfoText = info.Describe();
            return info;
        }
        catch (Exception e)
        {
            job.ProbeError = e as ConversionException ?? new ConversionException(Loc.T("error.probeFailed"), e.Message);
            job.InfoText = job.ProbeError.Message;
            return null!;
        }
    }

    /// <summary>Queues the jobs with this run's output folder; a cancelled folder question starts nothing.</summary>
    private void Run(IReadOnlyCollection<ConversionJob> jobs)
    {
        if (jobs.Count == 0) return;
        var folder = _settings.ResolveOutputFolder();
        // A custom folder left empty means "ask each time": the answer holds for this run only.
        if (folder is null && _settings.OutputLocation == OutputLocation.CustomFolder)
        {
            folder = PickFolder();
            if (folder is null) return;
        }
        foreach (var job in jobs)
        {
            job.OutputFolder = folder;
            if (!_waiting.Contains(job)) _waiting.Add(job);
        }
        Pump();
    }

    /// <summary>Starts waiting jobs while fewer than MaxParallel are active.</summary>
    private void Pump()
    {
        while (!_closing.IsCancellationRequested && _waiting.Count > 0 && Jobs.Count(j => j.IsActive) < _settings.MaxParallel)
        {
            var job = _waiting[0];
            _waiting.RemoveAt(0);
            job.RunningTask = RunJobAsync(job);
        }
    }

    private async Task RunJobAsync(ConversionJob job)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(_closing.Token);
        job.Cts = cts;
        job.Details = "";
        job.Progress = 0;
        job.IsIndeterminate = true;
        job.StatusText = Loc.T("progress.analyzing");
        job.State = JobState.Analyzing;
        var finished = false;
        try
        {
            var info = await job.ProbeTask.WaitAsync(cts.Token);
            // Image presets don't use the probe, so they run even where ffprobe could not.
            if (!job.Preset.IsImage)
            {
                if (_ffmpeg is null) throw new ConversionException(Loc.T("error.noFfmpeg"));
                if (job.ProbeError is { } probeError) throw probeError;
            }

            job.State = JobState.Converting;
            var progress = new Progress<ConversionUpdate>(u =>
            {
                if (finished) return;
                job.IsIndeterminate = u.Percent is null;
                job.Progress = u.Percent ?? 0;
                job.StatusText = u.Text;
            });
            var result = await _engine.ConvertAsync(job.InputPath, job.Preset, job.ProbeError is null ? info : null,
                job.OutputFolder, progress, cts.Token);

            if (result.Success)
            {
                job.OutputPath = result.OutputPath!;
                job.Progress = 100;
                job.StatusText = Loc.T("status.done", FormatSize(result.OutputBytes));
                job.Details = string.Join("\n", [result.OutputPath!, .. result.Notes]);
                job.State = JobState.Done;
            }
            else if (result.Canceled)
            {
                SetCancelled(job);
            }
            else
            {
                SetFailed(job, result.Error ?? Loc.T("error.general"), result.ErrorDetails);
            }
        }
        catch (OperationCanceledException)
        {
            SetCancelled(job);
        }
        catch (ConversionException e)
        {
            SetFailed(job, e.Message, e.Details);
        }
        catch (Exception e)
        {
            App.LogError(e);
            SetFailed(job, e.Message, null);
        }
        finally
        {
            finished = true;
            job.IsIndeterminate = false;
            job.Cts = null!;
        }

        Pump();
        // A batch ends when nothing runs or waits; with every job done the window may close.
        if (_settings.CloseWhenDone && _waiting.Count == 0 && Jobs.All(j => j.State == JobState.Done) && IsVisible)
        {
            Close();
        }
    }

    private static void SetCancelled(ConversionJob job)
    {
        job.StatusText = Loc.T("status.canceled");
        job.State = JobState.Cancelled;
    }

    private static void SetFailed(ConversionJob job, string error, string? details)
    {
        job.StatusText = error;
        job.Details = details ?? "";
        job.State = JobState.Failed;
    }

    /// <summary>1536 bytes gives "2 KB", 5,242,880 gives "5.0 MB".</summary>
    private static string FormatSize(long bytes) =>
        bytes >= 1L << 30 ? (bytes / 1073741824.0).ToString("0.0", Loc.Culture) + " GB"
        : bytes >= 1L << 20 ? (bytes / 1048576.0).ToString("0.0", Loc.Culture) + " MB"
        : (bytes / 1024.0).ToString("0", Loc.Culture) + " KB";

    private void OnConvert(object sender, RoutedEventArgs e) => Run(Jobs.Where(j => j.State == JobState.Pending).ToList());

    private async void OnRetry(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not ConversionJob { CanRetry: true } job) return;
        if (job.RunningTask is { } running) await running;
        if (!Jobs.Contains(job)) return;
        // A failed probe (a file locked or missing for a moment) is tried again too.
        if (job.ProbeError is not null)
        {
            job.ProbeError = null!;
            job.InfoText = Loc.T("progress.analyzing");
            job.ProbeTask = ProbeAsync(job);
        }
        job.StatusText = Loc.T("status.pending");
        job.State = JobState.Pending;
        Run([job]);
    }

    private void OnRemove(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not ConversionJob job) return;
        if (job.IsActive)
        {
            job.Cts?.Cancel();
            return;
        }
        _waiting.Remove(job);
        Jobs.Remove(job);
    }

    private void OnReveal(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not ConversionJob { CanReveal: true } job) return;
        try
        {
            Process.Start("explorer.exe", $"/select,\"{job.OutputPath}\"");
        }
        catch (Exception ex)
        {
            App.LogError(ex);
        }
    }

    private void UpdateDropHint() => DropHint.Visibility = Jobs.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

    // --- Adding files ---------------------------------------------------------------------

    private void OnAddFiles(object sender, RoutedEventArgs e)
    {
        var media = string.Join(";", Formats.AllExtensions.Select(x => "*." + x));
        var dialog = new OpenFileDialog
        {
            Multiselect = true,
            Filter = $"{Loc.T("main.mediaFiles")}|{media}|{Loc.T("main.allFiles")}|*.*",
        };
        if (dialog.ShowDialog(this) == true) AddFiles(dialog.FileNames, SelectedPreset);
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths) AddFiles(paths, SelectedPreset);
    }

    // --- Presets --------------------------------------------------------------------------

    private void SelectPreset(string id)
        => PresetBox.SelectedItem = _settings.Presets.FirstOrDefault(p => p.Id == id) ?? _settings.Presets.FirstOrDefault();

    private void OnPresetChanged(object sender, SelectionChangedEventArgs e)
    {
        if (SelectedPreset is not { } preset) return;
        foreach (var job in Jobs.Where(j => j.State == JobState.Pending && !_waiting.Contains(j)))
        {
            job.Preset = preset;
        }
        if (_settings.LastPresetId != preset.Id)
        {
            _settings.LastPresetId = preset.Id;
            Save();
        }
        UpdateAdvanced();
    }

    private void UpdateAdvanced()
    {
        AdvancedPanel.Visibility = _settings.AdvancedMode ? Visibility.Visible : Visibility.Collapsed;
        if (!_settings.AdvancedMode || SelectedPreset is not { } preset) return;
        QualityText.Text = CommandBuilder.DescribeQuality(preset);
        PreviewBox.Text = CommandBuilder.Preview(preset, _cachedHardware, _settings.Gpu);
    }

    // --- Settings -------------------------------------------------------------------------

    private void OnSettingChanged(object? sender, PropertyChangedEventArgs e)
    {
        Save();
        switch (e.PropertyName)
        {
            case nameof(AppSettings.Language):
                // Program starts the app again in the new language.
                App.RestartRequested = true;
                Dispatcher.BeginInvoke(() => Close());
                break;
            case nameof(AppSettings.MaxParallel):
                Pump();
                break;
            case nameof(AppSettings.AdvancedMode) or nameof(AppSettings.Gpu):
                UpdateAdvanced();
                break;
        }
    }

    private void OnChooseFolder(object sender, RoutedEventArgs e)
    {
        if (PickFolder() is not { } folder) return;
        _settings.CustomOutputFolder = folder;
        _settings.OutputLocation = OutputLocation.CustomFolder;
    }

    /// <summary>The folder picker; null when cancelled.</summary>
    private string? PickFolder()
    {
        var dialog = new OpenFolderDialog { InitialDirectory = _settings.CustomOutputFolder };
        return dialog.ShowDialog(this) == true ? dialog.FolderName : null;
    }

    private void OnContextMenuClick(object sender, RoutedEventArgs e)
    {
        try
        {
            if (ContextMenuCheck.IsChecked == true)
                ShellIntegration.Register(Environment.ProcessPath!, _settings.Presets);
            else
                ShellIntegration.Unregister();
        }
        catch (Exception ex)
        {
            App.LogError(ex);
            MessageBox.Show(this, ex.Message, Loc.T("app.unexpectedError"), MessageBoxButton.OK, MessageBoxImage.Error);
            ContextMenuCheck.IsChecked = ShellIntegration.RegisteredExePath() is not null;
        }
    }

    /// <summary>
    /// Shows whether the menu is registered, and registers it again when this exe moved or the
    /// language or presets changed its texts.
    /// </summary>
    private void RefreshContextMenu()
    {
        try
        {
            var registered = ShellIntegration.RegisteredExePath();
            ContextMenuCheck.IsChecked = registered is not null;
            if (registered is not null && Environment.ProcessPath is { } exe
                && (!string.Equals(registered, exe, StringComparison.OrdinalIgnoreCase)
                    || ShellIntegration.RegisteredSignature() != ShellIntegration.Signature(_settings.Presets)))
            {
                ShellIntegration.Register(exe, _settings.Presets);
            }
        }
        catch (Exception ex)
        {
            App.LogError(ex);
        }
    }

    private void Save()
    {
        try
        {
            SettingsStore.Save(_settings);
        }
        catch (Exception ex)
        {
            App.LogError(ex);
        }
    }

    // --- Updates --------------------------------------------------------------------------

    /// <summary>Fetches and downloads an update in the background; any failure stays silent.</summary>
    private async Task PrepareUpdateAsync()
    {
        try
        {
            var manifest = await UpdateChecker.FetchAsync(_closing.Token);
            if (manifest is null) return;
            var prepared = await UpdateChecker.PrepareAsync(manifest, _closing.Token);
            if (prepared is null || _closing.IsCancellationRequested) return;
            _readyUpdate = prepared;
            UpdateText.Text = Loc.T("main.updateReady", prepared.Version.ToString(prepared.Version.Build < 0 ? 2 : 3));
            // The release notes in the user's language, when the manifest has some.
            UpdateText.ToolTip = string.IsNullOrWhiteSpace(prepared.Notes) ? null : prepared.Notes;
            UpdatePanel.Visibility = Visibility.Visible;
        }
        catch (Exception)
        {
            // No network or a broken download: try again next time.
        }
    }

    private void OnRestartForUpdate(object sender, RoutedEventArgs e)
    {
        RestartForUpdate = true;
        Close();
    }

    /// <summary>Cancels what still runs, saves, and leaves a ready update to Program.</summary>
    protected override void OnClosed(EventArgs e)
    {
        _closing.Cancel();
        UpdateToInstall = _readyUpdate;
        _settings.PropertyChanged -= OnSettingChanged;
        Save();
        base.OnClosed(e);
    }
}
