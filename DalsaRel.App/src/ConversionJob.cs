/*
 * Holds the state of one queued file for data binding: the preset, info, progress and status
 * values raise change notifications through Set, and the properties computed from State,
 * OutputPath or Details are re-announced when those inputs change. The probe task, its error, the
 * cancellation source, the running task and the output folder are plain properties without
 * notifications, set and read by the code that drives the job. A new job starts Pending with
 * localized "analyzing" and "pending" texts.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using DalsaRel.Core;

namespace DalsaRel.App;

/// <summary>Un trabajo en la cola: un archivo, el preset elegido y el estado de su conversión.</summary>
public sealed class ConversionJob : ObservableObject
{
    private Preset _preset;
    private string _infoText;
    private JobState _state = JobState.Pending;
    private double _progress;
    private bool _isIndeterminate;
    private string _statusText;
    private string _outputPath;
    private string _details;

    public ConversionJob(string inputPath, Preset preset)
    {
        _preset = preset;
        _infoText = Loc.T("progress.analyzing");
        _statusText = Loc.T("status.pending");
        InputPath = inputPath;
    }

    public string InputPath { get; }
    public string FileName => Path.GetFileName(InputPath);
    public string Badge
    {
        get
        {
            string ext = Path.GetExtension(InputPath).TrimStart('.').ToUpperInvariant();
            // Takes the extension without its dot, upper-cased and cut to four characters:
            // "clip.jpeg" gives "JPEG", "movie.webm4" gives "WEBM", and a file with no extension
            // gives "?".
            return ext.Length == 0 ? "?" : (ext.Length > 4 ? ext[..4] : ext); // cabe en el recuadro
        }
    }

    /// <summary>Tarea en curso que analiza el archivo (evita análisis duplicados).</summary>
    public Task<MediaInfo> ProbeTask { get; set; }
    public ConversionException ProbeError { get; set; }
    /// <summary>Token para cancelar el análisis y/o la conversión en curso.</summary>
    public CancellationTokenSource Cts { get; set; }
    /// <summary>La tarea de conversión en ejecución (sincronización al reintentar).</summary>
    public Task RunningTask { get; set; }
    /// <summary>The folder its run writes into; null writes beside the file.</summary>
    public string? OutputFolder { get; set; }

    // --- Estado enlazado ---

    public Preset Preset { get => _preset; set => Set(ref _preset, value); }
    public string InfoText { get => _infoText; set => Set(ref _infoText, value); }
    public JobState State
    {
        get => _state;
        set
        {
            // Set returns false when the value is unchanged, so nothing more is raised; otherwise
            // the six computed properties that read State are announced, since they have no
            // backing field of their own.
            if (!Set(ref _state, value)) return;
            OnPropertyChanged(nameof(IsActive));
            OnPropertyChanged(nameof(IsFinished));
            OnPropertyChanged(nameof(CanRetry));
            OnPropertyChanged(nameof(CanReveal));
            OnPropertyChanged(nameof(ShowProgress));
            OnPropertyChanged(nameof(RemoveTooltip));
        }
    }
    public double Progress { get => _progress; set => Set(ref _progress, value); }
    public bool IsIndeterminate { get => _isIndeterminate; set => Set(ref _isIndeterminate, value); }
    public string StatusText
    {
        get => _statusText;
        // StatusTooltip is built from StatusText and Details, so a change to either must
        // re-announce it.
        set { if (Set(ref _statusText, value)) OnPropertyChanged(nameof(StatusTooltip)); }
    }
    public string OutputPath { get => _outputPath; set { if (Set(ref _outputPath, value)) OnPropertyChanged(nameof(CanReveal)); } }
    public string Details { get => _details; set { if (Set(ref _details, value)) OnPropertyChanged(nameof(StatusTooltip)); } }
    /// <summary>
    /// An empty or whitespace Details leaves the tooltip equal to StatusText; otherwise a blank
    /// line separates the two.
    /// </summary>
    public string StatusTooltip => string.IsNullOrWhiteSpace(Details) ? StatusText : StatusText + "\n\n" + Details;

    public bool IsActive => State is JobState.Analyzing or JobState.Converting;
    public bool IsFinished => State is JobState.Done or JobState.Failed or JobState.Cancelled;
    public bool CanRetry => State is JobState.Failed or JobState.Cancelled;
    /// <summary>
    /// A Done job with no OutputPath still cannot be revealed.
    /// </summary>
    public bool CanReveal => State == JobState.Done && OutputPath != null;
    public bool ShowProgress => State != JobState.Pending;
    public string RemoveTooltip => IsActive ? Loc.T("job.cancel") : Loc.T("job.remove");
}
