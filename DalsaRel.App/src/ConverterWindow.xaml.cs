using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using DalsaRel.Core;

namespace DalsaRel.App;

/// <summary>
/// The add-to-queue dialog ("More..."): every preset, and the chosen one's settings to change
/// before the files are added. It edits a copy; saving writes presets to the settings.
/// </summary>
public partial class ConverterWindow : Window
{
    private readonly AppSettings _settings;
    private readonly ListCollectionView _presets;
    private Preset? _original;
    private Preset _edit;
    private bool _loading;

    /// <summary>The edited preset the files get; set when the user pressed OK.</summary>
    public Preset? Result { get; private set; }

    /// <summary>True when a preset was saved, added or deleted, so the caller refreshes its list.</summary>
    public bool PresetsChanged { get; private set; }

    /// <summary>Opens on <paramref name="chosen"/>, or on the first preset.</summary>
    public ConverterWindow(AppSettings settings, Preset? chosen)
    {
        _settings = settings;
        InitializeComponent();
        SetTexts();

        _presets = new ListCollectionView(settings.Presets);
        _presets.GroupDescriptions.Add(new PropertyGroupDescription(nameof(Preset.Group)));
        PresetList.ItemsSource = _presets;

        // Without any preset left, the form starts from the first built-in one.
        _edit = (chosen ?? settings.Presets.FirstOrDefault() ?? DefaultPresets.Create()[0]).Clone();
        Edit(chosen ?? settings.Presets.FirstOrDefault());
        PresetList.SelectedItem = _original;
        if (_original is not null) PresetList.ScrollIntoView(_original);
    }

    private void SetTexts()
    {
        Title = Loc.T("conv.title");
        NameLabel.Text = Loc.T("conv.name");
        KindLabel.Text = Loc.T("conv.kind");
        VideoCodecLabel.Text = Loc.T("conv.videoCodec");
        AudioCodecLabel.Text = Loc.T("conv.audioCodec");
        ImageFormatLabel.Text = Loc.T("conv.imageFormat");
        SpeedLabel.Text = Loc.T("conv.speed");
        QualityLabel.Text = Loc.T("conv.quality");
        UseGpuCheck.Content = Loc.T("conv.useGpu");
        ResolutionLabel.Text = Loc.T("conv.resolution");
        ImageSizeLabel.Text = Loc.T("conv.imageSize");
        ScaleLabel.Text = Loc.T("conv.scale");
        RotationLabel.Text = Loc.T("conv.rotation");
        FpsLabel.Text = Loc.T("conv.fps");
        HdrLabel.Text = Loc.T("conv.hdr");
        AudioBitrateLabel.Text = Loc.T("conv.audioBitrate");
        ExtensionLabel.Text = Loc.T("conv.extension");
        ExtraArgsLabel.Text = Loc.T("conv.extraArgs");
        ShowInMenuCheck.Content = Loc.T("conv.showInMenu");
        DeleteButton.Content = Loc.T("conv.delete");
        SaveButton.Content = Loc.T("conv.save");
        SaveAsButton.Content = Loc.T("conv.saveAs");
        OkButton.Content = Loc.T("conv.add");
        CancelButton.Content = Loc.T("job.cancel");
    }

    /// <summary>Starts editing a copy of <paramref name="preset"/>; null keeps the current copy.</summary>
    private void Edit(Preset? preset)
    {
        _original = preset;
        if (preset is not null) _edit = preset.Clone();
        ShowEdit();
    }

    /// <summary>Binds the form to the copy again, so changes made from code show.</summary>
    private void ShowEdit()
    {
        _loading = true;
        FormPanel.DataContext = null;
        FormPanel.DataContext = _edit;
        KindBox.SelectedValue = _edit.Kind;
        _loading = false;

        var kind = _edit.Kind;
        Show(VideoCodecRow, kind == PresetKind.Video);
        Show(AudioCodecRow, kind != PresetKind.Image);
        Show(ImageFormatRow, kind == PresetKind.Image);
        Show(SpeedRow, kind == PresetKind.Video);
        Show(QualityRow, kind != PresetKind.Audio);
        Show(UseGpuCheck, kind == PresetKind.Video);
        Show(ResolutionRow, kind == PresetKind.Video);
        Show(ImageSizeRow, kind == PresetKind.Image);
        Show(ScaleRow, kind != PresetKind.Audio);
        Show(RotationRow, kind != PresetKind.Audio);
        Show(FpsRow, kind == PresetKind.Video);
        Show(HdrRow, kind == PresetKind.Video);
        Show(AudioBitrateRow, kind != PresetKind.Image);
        // An image's extension follows its format.
        Show(ExtensionRow, kind != PresetKind.Image);
        Show(ExtraArgsRow, kind != PresetKind.Image);
        QualityText.Text = CommandBuilder.DescribeQuality(_edit);
    }

    /// <summary>Describes the quality as the slider moves.</summary>
    private void OnQualityChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_loading || _edit is null) return;
        _edit.Quality = (int)e.NewValue;
        QualityText.Text = CommandBuilder.DescribeQuality(_edit);
    }

    private static void Show(UIElement row, bool visible) => row.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

    private void OnPresetSelected(object sender, SelectionChangedEventArgs e)
    {
        if (PresetList.SelectedItem is Preset preset && preset != _original) Edit(preset);
    }

    /// <summary>Kind is derived from the codecs, so a new kind sets codecs that give it.</summary>
    private void OnKindChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || KindBox.SelectedValue is not PresetKind kind || kind == _edit.Kind) return;
        switch (kind)
        {
            case PresetKind.Video:
                _edit.ImageFormat = ImageFormat.None;
                _edit.VideoCodec = VideoCodec.H264;
                if (_edit.AudioCodec == AudioCodec.None) _edit.AudioCodec = AudioCodec.Aac;
                _edit.Extension = "mp4";
                break;
            case PresetKind.Audio:
                _edit.ImageFormat = ImageFormat.None;
                _edit.VideoCodec = VideoCodec.None;
                if (_edit.AudioCodec is AudioCodec.None or AudioCodec.Copy) _edit.AudioCodec = AudioCodec.Mp3;
                _edit.Extension = "mp3";
                break;
            case PresetKind.Image:
                _edit.VideoCodec = VideoCodec.None;
                _edit.AudioCodec = AudioCodec.None;
                _edit.ImageFormat = ImageFormat.Jpg;
                break;
        }
        ShowEdit();
    }

    /// <summary>Writes the copy over the chosen preset, keeping its id.</summary>
    private void OnSave(object sender, RoutedEventArgs e)
    {
        var index = _original is null ? -1 : _settings.Presets.IndexOf(_original);
        if (index < 0) return;
        var saved = _edit.Clone();
        _settings.Presets[index] = saved;
        Commit(saved);
    }

    /// <summary>Adds the copy to the presets under a new id.</summary>
    private void OnSaveAs(object sender, RoutedEventArgs e)
    {
        var saved = _edit.Clone();
        saved.Id = "user-" + Guid.NewGuid().ToString("N")[..8];
        _settings.Presets.Add(saved);
        Commit(saved);
    }

    /// <summary>Deletes the chosen preset; a built-in one is remembered so it does not come back.</summary>
    private void OnDelete(object sender, RoutedEventArgs e)
    {
        if (_original is not { } preset) return;
        if (MessageBox.Show(this, Loc.T("conv.deleteConfirm", preset.Name), Title,
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

        _settings.Presets.Remove(preset);
        if (DefaultPresets.Create().Any(d => d.Id == preset.Id) && !_settings.RemovedDefaultPresets.Contains(preset.Id))
        {
            _settings.RemovedDefaultPresets.Add(preset.Id);
        }
        Commit(_settings.Presets.FirstOrDefault());
    }

    private void Commit(Preset? select)
    {
        try
        {
            SettingsStore.Save(_settings);
        }
        catch (Exception ex)
        {
            App.LogError(ex);
        }
        PresetsChanged = true;
        _presets.Refresh();
        Edit(select);
        PresetList.SelectedItem = select;
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        Result = _edit;
        DialogResult = true;
    }
}
