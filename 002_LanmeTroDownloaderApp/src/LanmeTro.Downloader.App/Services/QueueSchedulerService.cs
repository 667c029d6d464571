/*
 * Polls stored queue schedules every 20 seconds on the WPF dispatcher and starts or stops queues
 * through delegates the owner supplies. Each tick reads every queue from the repository and skips
 * blank or invalid schedule JSON. It stops a running queue that is past its stop time on a
 * schedule day, and starts an idle queue whose due run is at most two minutes old. A set of fired
 * due times keeps one slot from starting twice.
 */
using System.Text.Json;
using LanmeTro.Downloader.Core.Scheduling;
using LanmeTro.Downloader.Data;
using System.Windows.Threading;

namespace LanmeTro.Downloader.App.Services;

/// <summary>
/// Database-backed queue scheduler that starts and stops queues according to
/// their stored schedule rules.
/// </summary>
public sealed class QueueSchedulerService : IDisposable
{
    private readonly DownloadRepository _repository;
    private readonly Func<string, ScheduleRule, Task> _startQueue;
    private readonly Action<string> _stopQueue;
    private readonly Func<string, bool> _isQueueRunning;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Entries are keyed by queue and due time, so a queue stopped by hand is not restarted for the
    /// same slot on later ticks.
    /// </summary>
    private readonly HashSet<(Guid QueueId, DateTime DueTime)> _fired = [];
    /// <summary>
    /// OnTick awaits, so the timer can tick again mid-pass; this flag drops the overlapping ticks.
    /// </summary>
    private bool _tickRunning;
    private bool _disposed;

    public QueueSchedulerService(
        DownloadRepository repository,
        Func<string, ScheduleRule, Task> startQueue,
        Action<string> stopQueue,
        Func<string, bool> isQueueRunning)
    {
        _repository = repository;
        _startQueue = startQueue;
        _stopQueue = stopQueue;
        _isQueueRunning = isQueueRunning;
        _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(20) };
        _timer.Tick += OnTick;
    }

    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _timer.Start();
        // Runs the first check immediately instead of waiting 20 seconds.
        OnTick(this, EventArgs.Empty);
    }

    private async void OnTick(object? sender, EventArgs e)
    {
        if (_tickRunning || _disposed) return;
        _tickRunning = true;
        try
        {
            var now = DateTime.Now;
            // ConfigureAwait(true) resumes on the dispatcher thread, so the delegates and _fired
            // are only touched from that thread.
            var queues = await _repository.GetQueuesAsync().ConfigureAwait(true);
            foreach (var queue in queues)
            {
                if (string.IsNullOrWhiteSpace(queue.ScheduleJson)) continue;
                ScheduleRule? rule;
                try
                {
                    rule = JsonSerializer.Deserialize<ScheduleRule>(queue.ScheduleJson);
                    if (rule is null) continue;
                    ScheduleCalculator.Validate(rule);
                }
                catch (Exception ex) when (ex is JsonException or ArgumentException or InvalidOperationException)
                {
                    continue;
                }

                var inScheduleDay = rule.Frequency == ScheduleFrequency.OneTime
                    ? DateOnly.FromDateTime(now) == rule.StartDate
                    : DateOnly.FromDateTime(now) >= rule.StartDate && rule.SelectedDays.Contains(now.DayOfWeek);
                if (inScheduleDay && now.TimeOfDay > rule.StopTime.ToTimeSpan() && _isQueueRunning(queue.Name)) _stopQueue(queue.Name);

                if (_isQueueRunning(queue.Name)) continue;
                var dueTime = ScheduleCalculator.GetDueRun(rule, now);
                // This is the grace window. For a run due at 08:00, a tick at 08:01:30 is 90 s
                // late and starts it, while a tick at 08:02:10 is 130 s late and skips it.
                if (dueTime is null || now - dueTime.Value > TimeSpan.FromMinutes(2)) continue;
                if (!_fired.Add((queue.Id, dueTime.Value))) continue;
                try { await _startQueue(queue.Name, rule).ConfigureAwait(true); }
                catch { _fired.Remove((queue.Id, dueTime.Value)); throw; }
            }
        }
        catch
        {
            // A scheduler poll must not crash the WPF process. The next tick retries.
        }
        finally
        {
            _tickRunning = false;
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _timer.Stop();
        _timer.Tick -= OnTick;
    }
}
