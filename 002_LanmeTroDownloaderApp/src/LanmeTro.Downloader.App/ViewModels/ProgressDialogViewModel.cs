/*
 * Backs a download progress dialog. The constructor copies fixed details from a download item.
 * Each Update call then turns a progress snapshot into display strings, a rate taken from the byte
 * change since the previous call, a rolling speed history and a localized state. Pause, resume,
 * cancel, speed-limit and remember-limit requests are not carried out here; they are forwarded
 * through assignable delegates, and closing is signalled through CloseRequested. RefreshLanguage
 * re-reads the localized captions from the stored keys.
 */
using System.Collections.ObjectModel;
using LanmeTro.Downloader.App.Resources;
using LanmeTro.Downloader.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace LanmeTro.Downloader.App.ViewModels;

public sealed partial class ProgressDialogViewModel : ObservableObject
{
    /// <summary>
    /// The previous Update's time and byte count; each rate is measured against these, so the first
    /// sample counts from construction and from zero bytes.
    /// </summary>
    private DateTime _lastSample = DateTime.UtcNow;
    private long _lastBytes;
    private readonly DateTime _started = DateTime.UtcNow;
    private readonly bool _resumeCapability;
    /// <summary>
    /// Kept apart from StatusText so RefreshLanguage can translate the state again after a language
    /// switch.
    /// </summary>
    private string _stateKey = "Connecting";

    public event Action? CloseRequested;
    public Action? PauseAction { get; set; }
    public Action? ResumeAction { get; set; }
    public Action? CancelAction { get; set; }
    public Action<int?>? SpeedLimitChanged { get; set; }
    public Action<bool>? RememberServerLimitChanged { get; set; }

    public void RequestClose() => CloseRequested?.Invoke();
    public string StateKey
    {
        get => _stateKey;
        // Setting the key also replaces StatusText with its localized text.
        private set
        {
            _stateKey = value;
            StatusText = LocalizationManager.Instance[value];
            OnPropertyChanged(nameof(StateKey));
        }
    }

    /// <summary>
    /// Not generated from Percent, so Update raises its change notification by hand; 42.5 shows as
    /// "42.50%".
    /// </summary>
    public string PercentCaption => $"{Percent:0.00}%";

    public string DetailsCaption => LocalizationManager.Instance[DetailsVisible ? "HideDetails" : "ShowDetails"];

    public string PauseCaption => LocalizationManager.Instance[IsPaused ? "Resume" : "Pause"];

    [ObservableProperty] private string fileName = string.Empty;
    [ObservableProperty] private string address = string.Empty;
    [ObservableProperty] private string fileSize = "Unknown";
    [ObservableProperty] private string downloaded = "0 B";
    [ObservableProperty] private string transferRate = "—";
    [ObservableProperty] private string timeLeft = "—";
    [ObservableProperty] private string timeElapsed = "00:00:00";
    [ObservableProperty] private string statusText = "Connecting…";
    [ObservableProperty] private string resumeText = "No";
    [ObservableProperty] private double percent;
    [ObservableProperty] private long? totalBytes;
    [ObservableProperty] private bool detailsVisible = true;
    [ObservableProperty] private bool limitEnabled;
    [ObservableProperty] private int limitKbps = 256;
    [ObservableProperty] private bool rememberServerLimit;
    [ObservableProperty] private bool hangUpVpn;
    [ObservableProperty] private bool exitProgram;
    [ObservableProperty] private bool turnOffComputer;
    [ObservableProperty] private bool forceProcesses;
    [ObservableProperty] private bool isPaused;
    [ObservableProperty] private bool showCompleteDialog = true;

    /// <summary>
    /// Turning the limit off sends null; turning it on sends the current LimitKbps only when that
    /// value is positive.
    /// </summary>
    partial void OnLimitEnabledChanged(bool value)
    {
        if (!value)
        {
            SpeedLimitChanged?.Invoke(null);
        }
        else if (LimitKbps > 0)
        {
            SpeedLimitChanged?.Invoke(LimitKbps);
        }
    }

    /// <summary>
    /// Changes are forwarded only while the limit is enabled and the value is positive; a zero
    /// sends nothing.
    /// </summary>
    partial void OnLimitKbpsChanged(int value)
    {
        if (LimitEnabled && value > 0)
        {
            SpeedLimitChanged?.Invoke(value);
        }
    }

    partial void OnRememberServerLimitChanged(bool value)
    {
        RememberServerLimitChanged?.Invoke(value);
    }

    partial void OnIsPausedChanged(bool value) => OnPropertyChanged(nameof(PauseCaption));

    public ObservableCollection<SegmentRowViewModel> Segments { get; } = [];
    public ObservableCollection<double> SpeedSamples { get; } = [];

    public ProgressDialogViewModel(DownloadItemViewModel item)
    {
        FileName = item.FileName;
        Address = item.Url;
        FileSize = item.SizeText;
        _resumeCapability = item.ResumeCapability;
        ResumeText = LocalizationManager.Instance[item.ResumeCapability ? "Yes" : "No"];
        _stateKey = "Connecting";
    }

    public void Update(DownloadProgress p)
    {
        var now = DateTime.UtcNow;
        // The floor keeps the division finite when two updates arrive within the same clock tick.
        const double minimumSecondsForRateSample = 0.001;
        var seconds = Math.Max(minimumSecondsForRateSample, (now - _lastSample).TotalSeconds);
        // Clamped so that a fall in Received gives zero speed instead of a negative one. For
        // example, 1,048,576 new bytes over 0.5 s gives 2,097,152 B/s.
        var bytesDelta = Math.Max(0, p.Received - _lastBytes);
        var speed = bytesDelta / seconds;

        _lastBytes = p.Received;
        _lastSample = now;

        var elapsed = now - _started;
        // The day part is shown only once a full day has elapsed.
        TimeElapsed = elapsed.ToString(elapsed.Days > 0 ? "d\\.hh\\:mm\\:ss" : "hh\\:mm\\:ss");
        Downloaded = DownloadItemViewModel.FormatBytes(p.Received);
        if (p.Total is > 0)
        {
            FileSize = DownloadItemViewModel.FormatBytes(p.Total.Value);
        }

        // A null total keeps the last known total.
        TotalBytes = p.Total ?? TotalBytes;
        Percent = p.Percent ?? 0;
        OnPropertyChanged(nameof(PercentCaption));

        // Maps core state names to localization keys; any unrecognized state shows as Connecting.
        StateKey = p.State switch
        {
            "Completed" => "Completed",
            "Paused" => "Paused",
            "Assembling" => "Assembling",
            "Downloading" => "ReceivingData",
            "Error" => "Error",
            _ => "Connecting"
        };

        TransferRate = speed > 0 ? DownloadItemViewModel.FormatBytes((long)speed) + "/s" : "—";
        // Holds the newest 45 samples, dropping the oldest first.
        SpeedSamples.Add(Math.Max(0, speed));
        while (SpeedSamples.Count > 45) SpeedSamples.RemoveAt(0);

        // Remaining bytes divided by speed: 10,000,000 bytes left at 1,000,000 B/s gives 10 s,
        // shown as "0:00:10". The day format applies when the estimate reaches 86,400 seconds.
        TimeLeft = p.Total is > 0 && speed > 0
            ? TimeSpan
                .FromSeconds(Math.Max(0, p.Total.Value - p.Received) / speed)
                .ToString(p.Total.Value - p.Received >= speed * 86400 ? "d\\.hh\\:mm\\:ss" : "h\\:mm\\:ss", System.Globalization.CultureInfo.CurrentCulture)
            : "—";

        // Paused sets the flag, Completed and Downloading clear it, and other states leave it
        // unchanged.
        if (p.State == "Paused")
        {
            IsPaused = true;
        }

        if (p.State is "Completed" or "Downloading")
        {
            IsPaused = false;
        }

        OnPropertyChanged(nameof(PauseCaption));
    }

    public void SetSegments(IEnumerable<LanmeTro.Downloader.Data.DownloadSegmentEntity> segments, long? total)
    {
        // Rows are built, sorted by StartByte, before the collection is cleared, and each row gets
        // the total.
        var rows = segments.OrderBy(x => x.StartByte).Select(x => new SegmentRowViewModel(x, total)).ToArray();
        Segments.Clear();
        foreach (var row in rows)
        {
            Segments.Add(row);
        }
    }

    public void RefreshLanguage()
    {
        StatusText = LocalizationManager.Instance[_stateKey];
        ResumeText = LocalizationManager.Instance[_resumeCapability ? "Yes" : "No"];
        OnPropertyChanged(nameof(DetailsCaption));
        OnPropertyChanged(nameof(PauseCaption));
        foreach (var segment in Segments)
        {
            segment.RefreshLanguage();
        }
    }

    [RelayCommand]
    void TogglePause()
    {
        // Only the delegates run here; IsPaused changes when a later Update reports the new state.
        if (IsPaused)
        {
            ResumeAction?.Invoke();
            return;
        }

        PauseAction?.Invoke();
    }

    [RelayCommand]
    void Cancel()
    {
        // Cancellation is requested before the dialog is asked to close.
        CancelAction?.Invoke();
        CloseRequested?.Invoke();
    }

    [RelayCommand]
    void ToggleDetails()
    {
        DetailsVisible = !DetailsVisible;
        OnPropertyChanged(nameof(DetailsCaption));
    }
}
