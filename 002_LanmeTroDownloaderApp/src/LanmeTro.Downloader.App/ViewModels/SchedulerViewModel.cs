/*
 * Backs a scheduler screen for download queues. It loads the queues from the repository and lets
 * the user pick one. It edits the queue's name, concurrency limit and schedule rule, and it
 * reorders or deletes the files in that queue. Picking a queue runs LoadSelectedQueueAsync, which
 * copies the stored limit and the deserialized schedule into the editable properties and fills
 * QueueFiles. Commands write through the repository and then update the entity in memory or reload
 * the list through RefreshQueuesAsync. Start, stop and concurrency changes go to caller-supplied
 * delegates keyed by queue name, and errors appear as StatusMessage text instead of propagating.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using LanmeTro.Downloader.App.Resources;
using LanmeTro.Downloader.Core.Scheduling;
using LanmeTro.Downloader.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace LanmeTro.Downloader.App.ViewModels;

public sealed partial class SchedulerViewModel : ObservableObject
{
    private readonly DownloadRepository _repository;
    /// <summary>
    /// Awaited by StartQueueAsync with the selected queue's name.
    /// </summary>
    private readonly Func<string, Task> _startQueue;
    private readonly Action<string> _stopQueue;
    /// <summary>
    /// Called with the queue name and the new limit, and only after the repository write succeeds.
    /// </summary>
    private readonly Action<string, int> _updateConcurrency;
    private QueueEntity? _selectedQueue;
    private DownloadItemEntity? _selectedFile;
    private ScheduleFrequency _frequency;
    private int _retryAttempts;
    private PostCompletionAction _selectedPostCompletionAction;
    private string _queueName = "";
    private bool _isBusy;
    /// <summary>
    /// Used only until a queue loads, which overwrites it with that queue's stored MaxSimultaneous.
    /// </summary>
    private int _maxSimultaneous = 4;
    private DateTime _startDate = DateTime.Today;
    /// <summary>
    /// Times are held as text in HH:mm form and are parsed only when the schedule is saved.
    /// </summary>
    private string _startTimeText = "09:00";
    private string _stopTimeText = "17:00";
    private int _repeatEveryHours = 1;
    private string _statusMessage = "";

    public SchedulerViewModel(
        DownloadRepository repository,
        Func<string, Task> startQueue,
        Action<string> stopQueue,
        Action<PostCompletionAction> postAction,
        Action<string, int> updateConcurrency)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _startQueue = startQueue ?? throw new ArgumentNullException(nameof(startQueue));
        _stopQueue = stopQueue ?? throw new ArgumentNullException(nameof(stopQueue));
        _updateConcurrency = updateConcurrency ?? throw new ArgumentNullException(nameof(updateConcurrency));
        ArgumentNullException.ThrowIfNull(postAction);
        var localization = LocalizationManager.Instance;
        // Each option pairs an enum value with a label looked up once, here in the constructor.
        Frequencies =
        [
            new FrequencyOption(ScheduleFrequency.OneTime, localization["SchedulerOneTime"]),
            new FrequencyOption(ScheduleFrequency.Daily, localization["SchedulerDaily"]),
        ];
        PostActions =
        [
            new PostActionOption(PostCompletionAction.None, localization["SchedulerActionNone"]),
            new PostActionOption(PostCompletionAction.ExitApp, localization["SchedulerActionExit"]),
            new PostActionOption(PostCompletionAction.Shutdown, localization["SchedulerActionShutdown"]),
            new PostActionOption(PostCompletionAction.Sleep, localization["SchedulerActionSleep"]),
            new PostActionOption(PostCompletionAction.Hibernate, localization["SchedulerActionHibernate"])
        ];
        // The days are listed Monday to Sunday, so SaveScheduleAsync writes SelectedDays in that
        // order whatever order they were ticked in.
        Days.Add(new DaySelectionViewModel(DayOfWeek.Monday, localization["SchedulerMonday"]));
        Days.Add(new DaySelectionViewModel(DayOfWeek.Tuesday, localization["SchedulerTuesday"]));
        Days.Add(new DaySelectionViewModel(DayOfWeek.Wednesday, localization["SchedulerWednesday"]));
        Days.Add(new DaySelectionViewModel(DayOfWeek.Thursday, localization["SchedulerThursday"]));
        Days.Add(new DaySelectionViewModel(DayOfWeek.Friday, localization["SchedulerFriday"]));
        Days.Add(new DaySelectionViewModel(DayOfWeek.Saturday, localization["SchedulerSaturday"]));
        Days.Add(new DaySelectionViewModel(DayOfWeek.Sunday, localization["SchedulerSunday"]));
    }

    public event EventHandler? CloseRequested;

    public ObservableCollection<QueueEntity> Queues { get; } = [];
    public ObservableCollection<DownloadItemEntity> QueueFiles { get; } = [];
    public IReadOnlyList<FrequencyOption> Frequencies { get; }
    public IReadOnlyList<PostActionOption> PostActions { get; }
    public ObservableCollection<DaySelectionViewModel> Days { get; } = [];

    public QueueEntity? SelectedQueue
    {
        get => _selectedQueue;
        set
        {
            // SetProperty returns false for the current value, so picking the same queue again
            // neither resets QueueName nor reloads.
            if (SetProperty(ref _selectedQueue, value))
            {
                QueueName = value?.Name ?? "";
                if (value is not null)
                {
                    // The load is started without awaiting. Its own catch puts errors into
                    // StatusMessage, and it checks the selection after its await so stale results
                    // are dropped. A null selection clears only QueueName, and the file list and
                    // schedule fields keep their last values.
                    _ = LoadSelectedQueueAsync(value.Id);
                }
                // These derived properties read SelectedQueue but have no setter of their own, so
                // their change events must be raised here.
                OnPropertyChanged(nameof(CanEditSelectedQueue));
                OnPropertyChanged(nameof(HasSelectedQueue));
                OnPropertyChanged(nameof(QueueCaption));
                OnPropertyChanged(nameof(CanStartQueue));
                OnPropertyChanged(nameof(CanStopQueue));
            }
        }
    }

    public DownloadItemEntity? SelectedFile { get => _selectedFile; set => SetProperty(ref _selectedFile, value); }
    public string QueueName { get => _queueName; set => SetProperty(ref _queueName, value); }
    public int MaxSimultaneous { get => _maxSimultaneous; set => SetProperty(ref _maxSimultaneous, value); }
    public ScheduleFrequency Frequency { get => _frequency; set => SetProperty(ref _frequency, value); }
    public DateTime StartDate { get => _startDate; set => SetProperty(ref _startDate, value); }
    public string StartTimeText { get => _startTimeText; set => SetProperty(ref _startTimeText, value); }
    public string StopTimeText { get => _stopTimeText; set => SetProperty(ref _stopTimeText, value); }
    public int RepeatEveryHours { get => _repeatEveryHours; set => SetProperty(ref _repeatEveryHours, value); }
    public int RetryAttempts { get => _retryAttempts; set => SetProperty(ref _retryAttempts, value); }
    public PostCompletionAction SelectedPostCompletionAction { get => _selectedPostCompletionAction; set => SetProperty(ref _selectedPostCompletionAction, value); }
    public bool IsBusy { get => _isBusy; private set => SetProperty(ref _isBusy, value); }
    public string StatusMessage { get => _statusMessage; private set => SetProperty(ref _statusMessage, value); }
    /// <summary>
    /// Main and sync queues can't be renamed or deleted. RenameQueueAsync and DeleteQueueAsync
    /// check this again before acting.
    /// </summary>
    public bool CanEditSelectedQueue => SelectedQueue is not null && !SelectedQueue.IsMain && !SelectedQueue.IsSync;
    public bool HasSelectedQueue => SelectedQueue is not null;
    /// <summary>
    /// Start and stop only need some queue selected, so these match HasSelectedQueue.
    /// </summary>
    public bool CanStartQueue => SelectedQueue is not null;
    public bool CanStopQueue => SelectedQueue is not null;
    public string QueueCaption => SelectedQueue?.Name ?? "";

    public async Task InitializeAsync()
    {
        IsBusy = true;
        try
        {
            var queues = await _repository.GetQueuesAsync();
            Queues.Clear();
            foreach (var queue in queues)
            {
                Queues.Add(queue);
            }
            // The main queue is preferred; otherwise the first queue is used. An empty list leaves
            // nothing selected.
            var selected = Queues.FirstOrDefault(x => x.IsMain) ?? Queues.FirstOrDefault();
            if (selected is not null)
            {
                // The field is assigned directly instead of through SelectedQueue so the load
                // below is awaited, not fired off. That means every notification the setter would
                // raise has to be repeated by hand.
                _selectedQueue = selected;
                OnPropertyChanged(nameof(SelectedQueue));
                QueueName = selected.Name;
                OnPropertyChanged(nameof(CanEditSelectedQueue));
                OnPropertyChanged(nameof(HasSelectedQueue));
                OnPropertyChanged(nameof(QueueCaption));
                OnPropertyChanged(nameof(CanStartQueue));
                OnPropertyChanged(nameof(CanStopQueue));
                await LoadSelectedQueueAsync(selected.Id);
            }
        }
        catch (Exception exception)
        {
            StatusMessage = exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Finds the queue in Queues, not in the repository, so an id missing from the current list
    /// makes this return without doing anything.
    /// </summary>
    private async Task LoadSelectedQueueAsync(Guid queueId)
    {
        try
        {
            var queue = Queues.FirstOrDefault(x => x.Id == queueId);
            if (queue is null)
            {
                return;
            }
            IsBusy = true;
            // These fields are set before the await, so they already show the requested queue even
            // if the file result is dropped below.
            MaxSimultaneous = queue.MaxSimultaneous;
            var rule = DeserializeSchedule(queue.ScheduleJson);
            ApplyRule(rule);
            var files = await _repository.GetQueueDownloadsAsync(queue.Name);
            // If the user picked another queue while files were loading, this result is discarded.
            // Otherwise a slow earlier request could overwrite the newer queue's file list.
            if (SelectedQueue?.Id != queueId)
            {
                return;
            }
            QueueFiles.Clear();
            foreach (var file in files)
            {
                QueueFiles.Add(file);
            }
            // Selects the first file, or null when the queue has no files.
            SelectedFile = QueueFiles.FirstOrDefault();
            StatusMessage = "";
        }
        catch (Exception exception)
        {
            StatusMessage = exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void ApplyRule(ScheduleRule rule)
    {
        Frequency = rule.Frequency;
        // A default DateOnly means no start date was stored, so today is shown instead. A stored
        // 2024-03-01 becomes that date at midnight.
        StartDate = rule.StartDate == default ? DateTime.Today : rule.StartDate.ToDateTime(TimeOnly.MinValue);
        StartTimeText = rule.StartTime.ToString("HH:mm", CultureInfo.InvariantCulture);
        StopTimeText = rule.StopTime.ToString("HH:mm", CultureInfo.InvariantCulture);
        // Clamps old or odd stored values. A RepeatEveryHours of 0 shows as 1 and negative retries
        // show as 0. The upper limits are checked only in SaveScheduleAsync.
        RepeatEveryHours = Math.Max(1, rule.RepeatEveryHours);
        RetryAttempts = Math.Max(0, rule.RetryAttempts);
        SelectedPostCompletionAction = rule.PostCompletionAction;
        foreach (var day in Days)
        {
            // Days missing from the rule are unticked, so no selection carries over from the
            // previous queue.
            day.IsSelected = rule.SelectedDays.Contains(day.Day);
        }
    }

    /// <summary>
    /// An empty or whitespace string, the JSON literal null and JSON that throws JsonException all
    /// fall back to the default rule, so a bad stored schedule still loads.
    /// </summary>
    private static ScheduleRule DeserializeSchedule(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return CreateDefaultSchedule();
        }
        try
        {
            return JsonSerializer.Deserialize<ScheduleRule>(json) ?? CreateDefaultSchedule();
        }
        catch (JsonException)
        {
            return CreateDefaultSchedule();
        }
    }

    private static ScheduleRule CreateDefaultSchedule()
    {
        // Today from 09:00 to 17:00, matching the field initializers. Every other property keeps
        // ScheduleRule's own defaults.
        return new ScheduleRule
        {
            StartDate = DateOnly.FromDateTime(DateTime.Today),
            StartTime = new TimeOnly(9, 0),
            StopTime = new TimeOnly(17, 0)
        };
    }

    [RelayCommand]
    private async Task AddQueueAsync()
    {
        try
        {
            IsBusy = true;
            // Creates the queue from the current QueueName text, which holds the selected queue's
            // name unless the user edited it. The refresh then selects the new queue by id, which
            // loads it.
            var queue = await _repository.CreateQueueAsync(QueueName);
            await RefreshQueuesAsync(queue.Id);
            StatusMessage = "";
        }
        catch (Exception exception)
        {
            StatusMessage = exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task RenameQueueAsync()
    {
        var selected = SelectedQueue;
        if (selected is null || !CanEditSelectedQueue)
        {
            return;
        }
        try
        {
            IsBusy = true;
            // The refresh reselects by id, so the renamed queue stays selected.
            await _repository.RenameQueueAsync(selected.Id, QueueName);
            await RefreshQueuesAsync(selected.Id);
            StatusMessage = "";
        }
        catch (Exception exception)
        {
            StatusMessage = exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task DeleteQueueAsync()
    {
        var selected = SelectedQueue;
        if (selected is null || !CanEditSelectedQueue)
        {
            return;
        }
        try
        {
            IsBusy = true;
            await _repository.DeleteQueueAsync(selected.Id);
            // Main is looked up in the list from before the refresh. RefreshQueuesAsync falls back
            // to main or the first queue anyway if this is null.
            var main = Queues.FirstOrDefault(x => x.IsMain);
            await RefreshQueuesAsync(main?.Id);
            StatusMessage = "";
        }
        catch (Exception exception)
        {
            StatusMessage = exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task SaveMaxSimultaneousAsync()
    {
        var selected = SelectedQueue;
        if (selected is null)
        {
            return;
        }
        // The bounds come from the repository's constants. An out-of-range value is reported
        // without being saved, and the field keeps what the user typed.
        if (MaxSimultaneous is < DownloadRepository.MinQueueConcurrency or > DownloadRepository.MaxQueueConcurrency)
        {
            StatusMessage = LocalizationManager.Instance["SchedulerConcurrencyRange"];
            return;
        }
        try
        {
            IsBusy = true;
            await _repository.UpdateQueueMaxSimultaneousAsync(selected.Id, MaxSimultaneous);
            // Patching the entity in memory lets a later reload of this queue show the new limit
            // without fetching the list again.
            selected.MaxSimultaneous = MaxSimultaneous;
            _updateConcurrency(selected.Name, MaxSimultaneous);
            StatusMessage = "";
        }
        catch (Exception exception)
        {
            StatusMessage = exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task SaveScheduleAsync()
    {
        var selected = SelectedQueue;
        if (selected is null)
        {
            return;
        }
        // Both times must match HH:mm exactly in invariant culture. For example, 17:30 parses and
        // 25:00 fails, and either failure stops the save with a format message.
        if (!TimeOnly.TryParseExact(StartTimeText, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var startTime) ||
            !TimeOnly.TryParseExact(StopTimeText, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var stopTime))
        {
            StatusMessage = LocalizationManager.Instance["SchedulerTimeFormat"];
            return;
        }
        // Allowed ranges are a repeat of 1 to 24 hours and 0 to 99 retries.
        if (RepeatEveryHours is < 1 or > 24 || RetryAttempts is < 0 or > 99)
        {
            StatusMessage = LocalizationManager.Instance["SchedulerValuesRange"];
            return;
        }
        var selectedDays = Days.Where(x => x.IsSelected).Select(x => x.Day).ToList();
        // A one-time schedule may have no days, but a daily one needs at least one ticked day.
        if (Frequency == ScheduleFrequency.Daily && selectedDays.Count == 0)
        {
            StatusMessage = LocalizationManager.Instance["SchedulerChooseDays"];
            return;
        }
        var rule = new ScheduleRule
        {
            Frequency = Frequency,
            StartDate = DateOnly.FromDateTime(StartDate),
            StartTime = startTime,
            StopTime = stopTime,
            RepeatEveryHours = RepeatEveryHours,
            RetryAttempts = RetryAttempts,
            PostCompletionAction = SelectedPostCompletionAction,
            SelectedDays = selectedDays
        };
        try
        {
            // Validate runs inside the try and before anything is written, so any exception it
            // throws becomes the status message and nothing is saved.
            ScheduleCalculator.Validate(rule);
            IsBusy = true;
            selected.ScheduleJson = JsonSerializer.Serialize(rule);
            // The post-completion action is stored as its enum name, for example "Shutdown", next
            // to the full rule JSON.
            selected.PostAction = rule.PostCompletionAction.ToString();
            await _repository.UpdateQueueScheduleAsync(selected.Id, selected.ScheduleJson, selected.PostAction);
            StatusMessage = LocalizationManager.Instance["SchedulerSaved"];
        }
        catch (Exception exception)
        {
            StatusMessage = exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task StartQueueAsync()
    {
        var selected = SelectedQueue;
        if (selected is null)
        {
            return;
        }
        try
        {
            IsBusy = true;
            // Queues are started by name, not id, so the name on the entity is the key the
            // delegate receives.
            await _startQueue(selected.Name);
            StatusMessage = "";
        }
        catch (Exception exception)
        {
            StatusMessage = exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void StopQueue()
    {
        var selected = SelectedQueue;
        if (selected is null)
        {
            return;
        }
        try
        {
            // Stopping is synchronous, so IsBusy isn't raised. Exceptions from the delegate still
            // become the status message.
            _stopQueue(selected.Name);
            StatusMessage = "";
        }
        catch (Exception exception)
        {
            StatusMessage = exception.Message;
        }
    }

    [RelayCommand]
    private async Task MoveFileUpAsync()
    {
        await MoveFileAsync(-1);
    }

    [RelayCommand]
    private async Task MoveFileDownAsync()
    {
        await MoveFileAsync(1);
    }

    /// <summary>
    /// A delta of -1 moves the selected file up and +1 moves it down. With three files, index 0 and
    /// -1 gives a target of -1, and index 2 and +1 gives 3, equal to Count. Both cases return
    /// without changes, as does having no selected file or queue.
    /// </summary>
    private async Task MoveFileAsync(int delta)
    {
        var index = SelectedFile is null ? -1 : QueueFiles.IndexOf(SelectedFile);
        var target = index + delta;
        if (index < 0 || target < 0 || target >= QueueFiles.Count || SelectedQueue is not { } queue)
        {
            return;
        }
        try
        {
            IsBusy = true;
            var moved = QueueFiles[index];
            // The list is reordered locally first. The repository then receives every id in the
            // new order, not just the two that swapped.
            QueueFiles.Move(index, target);
            await _repository.ReorderQueueDownloadsAsync(queue.Name, QueueFiles.Select(x => x.Id).ToArray());
            // Reassigned after the move so the moved file is still the selected one.
            SelectedFile = moved;
            StatusMessage = "";
        }
        catch (Exception exception)
        {
            StatusMessage = exception.Message;
            // The local move has already happened, so on failure the queue is reloaded to show the
            // stored order again.
            if (SelectedQueue is { } queueToReload)
            {
                await LoadSelectedQueueAsync(queueToReload.Id);
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task DeleteFileAsync()
    {
        var file = SelectedFile;
        if (file is null)
        {
            return;
        }
        try
        {
            IsBusy = true;
            // The repository delete comes first, so the local list changes only on success. The
            // selection then goes to the first file, not to the deleted file's neighbour.
            await _repository.DeleteDownloadAsync(file.Id);
            QueueFiles.Remove(file);
            SelectedFile = QueueFiles.FirstOrDefault();
            StatusMessage = "";
        }
        catch (Exception exception)
        {
            StatusMessage = exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Close()
    {
        // With no handler attached, nothing happens.
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Replaces the list, then selects by id, else the main queue, else the first; a null id skips
    /// the first match. Assigning through SelectedQueue loads the queue when the found object
    /// differs from the current one.
    /// </summary>
    private async Task RefreshQueuesAsync(Guid? selectedId)
    {
        var queues = await _repository.GetQueuesAsync();
        Queues.Clear();
        foreach (var queue in queues)
        {
            Queues.Add(queue);
        }
        var selected = Queues.FirstOrDefault(x => x.Id == selectedId)
            ?? Queues.FirstOrDefault(x => x.IsMain)
            ?? Queues.FirstOrDefault();
        SelectedQueue = selected;
    }

    /// <summary>
    /// Label pairs for the frequency and post-action pickers. The UI shows Label and binds Value.
    /// </summary>
    public sealed record FrequencyOption(ScheduleFrequency Value, string Label);
    public sealed record PostActionOption(PostCompletionAction Value, string Label);
}
