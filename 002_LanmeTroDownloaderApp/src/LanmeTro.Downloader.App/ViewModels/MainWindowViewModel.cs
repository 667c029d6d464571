/*
 * Holds the state the main window's commands share: the repository, engines, probe, queue manager
 * and dialog service created in the constructor, the Items collection and its filtered view, and
 * cancellation sources keyed by download id and by queue name. The constructor subscribes to Items
 * and localization changes and starts the queue scheduler with start, stop and is-running
 * callbacks. It also starts the synchronization timer and a one-second clipboard poll, then begins
 * LoadAsync, which callers await through Initialization. The view's filter combines the selected
 * tree node's filter string with the search text.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using LanmeTro.Downloader.App.Resources;
using LanmeTro.Downloader.App.Services;
using LanmeTro.Downloader.App.Views;
using LanmeTro.Downloader.Core;
using LanmeTro.Downloader.Data;
using CommunityToolkit.Mvvm.ComponentModel;

namespace LanmeTro.Downloader.App.ViewModels;

/// <summary>
/// State shared by the pieces of the main window view model: services, collections,
/// bookkeeping of running downloads and queues, and the texts derived from them.
/// </summary>
public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Nullable, so methods check it before showing dialogs.
    /// </summary>
    private WpfDialogService? _dialogs;
    private readonly DownloadRepository _repository;
    private readonly SettingsService _settingsService;
    private readonly ResumableDownloadEngine _engine;
    private readonly TorrentDownloadEngine? _torrentEngine;
    private readonly QueueManager _queueManager;
    private readonly DownloadInfoProbe _probe;
    private SiteCredentialVault _credentialVault;
    private QueueSchedulerService? _queueScheduler;
    private DispatcherTimer? _synchronizationTimer;
    /// <summary>
    /// One permit, so at most one synchronization check runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _syncGate = new(1, 1);
    /// <summary>
    /// Keyed by download id; an empty dictionary makes ProgressText empty and the tray tooltip show
    /// only the title.
    /// </summary>
    private readonly Dictionary<Guid, CancellationTokenSource> _active = [];
    /// <summary>
    /// Case-insensitive, so "main queue" and "Main queue" are the same run; an entry means the
    /// queue is running, and StopQueue cancels it.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> _queueRuns = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<Task> _running = [];
    /// <summary>
    /// "All" falls to the default arm of MatchesFilter, so every item passes.
    /// </summary>
    private string _selectedFilter = "All";
    private bool _shuttingDown;
    private bool _exitAfterCompletion;
    private string? _lastClipboardUrl;
    private DateTimeOffset _lastClipboardPrompt;
    private CancellationTokenSource? _pendingPowerActionCts;
    private ICollectionView? _downloadsView;
    /// <summary>
    /// False when the existing URI is null, otherwise Uri equality.
    /// </summary>
    private static readonly Func<Uri?, Uri, bool> _sameUri = (existing, uri) => existing is not null && existing.Equals(uri);

    public event Action? ExitRequested;
    public event Action? SchedulerRequested;
    public event Action? DropTargetRequested;
    public event Action? SettingsChanged;

    public DownloaderSettings Settings { get; private set; } = new();
    public ObservableCollection<DownloadItemViewModel> Items { get; } = [];
    public ObservableCollection<CategoryNodeViewModel> CategoryTree { get; } = [];
    public ObservableCollection<double> GlobalSpeedHistory { get; } = [];

    /// <summary>The downloads list as shown: filtered by the selected tree node and the search text.</summary>
    public ICollectionView DownloadsView => _downloadsView ??= CreateDownloadsView();

    public bool HasSelection => SelectedItem is not null;
    public bool CanBenchmarkServer => HasSelection;
    public string ItemCountText => string.Format(LocalizationManager.Instance["ItemCount"], Items.Count);
    /// <summary>
    /// The progress fraction is shown as a whole percent, e.g. 0.456 gives "46%".
    /// </summary>
    public string ProgressText => _active.Count == 0 ? "" : $"{TaskbarProgressValue * 100:0}%";
    public string TrayTooltipText => _active.Count == 0
        ? LocalizationManager.Instance["AppTitle"]
        : $"{LocalizationManager.Instance["AppTitle"]} · {ActiveDownloadCount} · {TotalSpeedText}";

    /// <summary>
    /// Creates the services the pieces use over the loaded settings, starts the queue scheduler, the
    /// synchronization timer and the clipboard monitor, and begins opening the vault and loading the downloads.
    /// </summary>
    public MainWindowViewModel(Window owner, SettingsService settingsService, DownloaderSettings settings)
    {
        Settings = settings;
        _settingsService = settingsService;
        _repository = new DownloadRepository(DownloaderDbContextFactory.CreateOptions());
        _engine = new ResumableDownloadEngine(_repository, settings);
        _torrentEngine = new TorrentDownloadEngine(_repository, settings);
        _queueManager = new QueueManager();
        _probe = new DownloadInfoProbe();
        _credentialVault = new SiteCredentialVault();
        _dialogs = new WpfDialogService(owner);
        StatusText = LocalizationManager.Instance["Ready"];
        CategoriesVisible = true;
        // The view exists before the collection handler is attached, so items added by LoadAsync
        // are subscribed and the view is refreshed.
        _downloadsView = CreateDownloadsView();
        Items.CollectionChanged += Items_CollectionChanged;
        LocalizationManager.Instance.PropertyChanged += LocalizationChanged;

        _queueScheduler = new QueueSchedulerService(_repository, (queueName, rule) => TryStartQueueAsync(queueName, rule), StopQueue, IsQueueRunning);
        _queueScheduler.Start();
        _synchronizationTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(settings.SynchronizationIntervalMinutes) };
        _synchronizationTimer.Tick += SynchronizationTimer_Tick;
        _synchronizationTimer.Start();

        // Clipboard monitor: a changed clipboard text goes to ProcessClipboardTextAsync while the settings turn it on.
        var lastClipboardText = GetSafeClipboardText();
        var clipboardTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        clipboardTimer.Tick += async (_, _) =>
        {
            // While monitoring is off the last text is not updated, so text copied meanwhile is
            // processed on the first tick after monitoring is turned on.
            if (_shuttingDown || !Settings.ClipboardMonitorEnabled) return;
            var text = GetSafeClipboardText();
            if (text == lastClipboardText) return;
            lastClipboardText = text;
            await ProcessClipboardTextAsync(text);
        };
        clipboardTimer.Start();

        // The constructor does not await loading; callers await Initialization.
        Initialization = LoadAsync();
    }

    /// <summary>Completes when the vault is open and the stored downloads and the category tree are loaded.</summary>
    public Task Initialization { get; }

    private async Task LoadAsync()
    {
        await InitializeVaultAsync();
        // The vault is opened before any stored download is loaded.
        foreach (var entity in await _repository.GetAllDownloadsAsync()) Items.Add(new DownloadItemViewModel(entity));
        await RefreshCategoryTreeAsync();
    }

    /// <summary>Selecting a node of the category tree filters the downloads list by the node's filter.</summary>
    public void SelectCategoryNode(CategoryNodeViewModel node)
    {
        _selectedFilter = node.Filter;
        DownloadsView.Refresh();
        StatusText = node.Name;
    }

    /// <summary>The scheduler window over this view model's repository and queue runs.</summary>
    public SchedulerWindow CreateSchedulerWindow() =>
        new(_repository, queueName => TryStartQueueAsync(queueName), StopQueue, ExecutePostCompletionAction, UpdateQueueConcurrency);

    private void StopQueue(string queueName)
    {
        if (_queueRuns.TryGetValue(queueName, out var runCts)) runCts.Cancel();
    }

    private ICollectionView CreateDownloadsView()
    {
        var view = CollectionViewSource.GetDefaultView(Items);
        // An item is shown only when it passes both the tree filter and the search.
        view.Filter = x => x is DownloadItemViewModel item && MatchesFilter(item) && MatchesSearch(item);
        return view;
    }

    /// <summary>
    /// The search text is trimmed and matched case-insensitively as a substring of the file name or
    /// URL; a blank search matches every item.
    /// </summary>
    private bool MatchesSearch(DownloadItemViewModel item) =>
        string.IsNullOrWhiteSpace(SearchText)
        || item.FileName.Contains(SearchText.Trim(), StringComparison.OrdinalIgnoreCase)
        || item.Url.Contains(SearchText.Trim(), StringComparison.OrdinalIgnoreCase);

    private bool MatchesFilter(DownloadItemViewModel item)
    {
        var filter = _selectedFilter;
        // "Finished" means the status equals the localized "Completed" text.
        var finished = item.Status == LocalizationManager.Instance["Completed"];
        // Category filters compare case-sensitively, e.g. "finished:category:Music" keeps
        // completed items whose category is "Music"; queue filters compare case-insensitively.
        if (filter.StartsWith("unfinished:category:", StringComparison.Ordinal)) return !finished && item.Category == filter["unfinished:category:".Length..];
        if (filter.StartsWith("finished:category:", StringComparison.Ordinal)) return finished && item.Category == filter["finished:category:".Length..];
        if (filter.StartsWith("category:", StringComparison.Ordinal)) return item.Category == filter["category:".Length..];
        if (filter.StartsWith("queue:", StringComparison.Ordinal)) return string.Equals(item.QueueName, filter["queue:".Length..], StringComparison.OrdinalIgnoreCase);
        return filter switch
        {
            "Unfinished" => !finished,
            "Finished" => finished,
            "GrabberProjects" => item.Description.StartsWith("Grabbed (", StringComparison.Ordinal),
            _ => true
        };
    }

    private bool IsQueueRunning(string queueName) => _queueRuns.ContainsKey(queueName);

    /// <summary>The clipboard text, or an empty string when the clipboard holds none or is busy.</summary>
    public static string GetSafeClipboardText()
    {
        try
        {
            return Clipboard.ContainsText() ? Clipboard.GetText() : "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>Adds a category from the download dialog and selects it there.</summary>
    private async Task CreateCategoryFromFileInfoAsync(DownloadFileInfoViewModel info)
    {
        // Without a dialog service the name is null and nothing is added.
        var name = _dialogs?.ShowCategoryName();
        if (string.IsNullOrWhiteSpace(name)) return;
        try
        {
            var category = await _repository.AddCategoryAsync(name);
            // The returned name is added to the dialog's list only when not already there.
            if (!info.Categories.Contains(category.Name)) info.Categories.Add(category.Name);
            info.Category = category.Name;
        }
        catch (Exception ex)
        {
            _dialogs?.ShowMessage(ex.Message);
        }
    }

    /// <summary>Called when the download complete dialog closes; remembers "don't show again".</summary>
    private async Task OnCompleteDialogClosedAsync(bool dontShowAgain)
    {
        if (!dontShowAgain) return;
        // Assigned directly, not through ApplySettings, so the engine, the timer and
        // SettingsChanged are left untouched.
        Settings = Settings with { ShowDownloadCompleteDialog = false };
        try
        {
            await _settingsService.SaveAsync(Settings);
        }
        catch (Exception ex)
        {
            StatusText = ex.Message;
        }
    }
}
