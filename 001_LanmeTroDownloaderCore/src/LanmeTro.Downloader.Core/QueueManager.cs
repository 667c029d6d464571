/*
 * Limits how many leases can be held at once per named queue, with names compared
 * case-insensitively. All state sits behind one lock. A caller gets a lease from AcquireAsync and
 * disposes it to free its slot, and each release or limit change hands freed slots to queued
 * waiters in FIFO order. AcquireAsync first sets the queue's limit to the value passed, so the
 * latest caller's limit applies to everyone in that queue.
 */
using System.Runtime.CompilerServices;

namespace LanmeTro.Downloader.Core;

/// <summary>
/// Counting semaphore per queue name so downloads can respect per-queue parallelism (default 4, max 32).
/// </summary>
public sealed class QueueManager
{
    private readonly object _sync = new();

    private readonly Dictionary<string, QueueState> _queues = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Raising the limit wakes queued waiters at once. Lowering it revokes no leases, so Active can
    /// exceed Limit until enough releases bring it down.
    /// </summary>
    public void SetMaxSimultaneous(string queueName, int maxSimultaneous)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(queueName);
        ValidateLimit(maxSimultaneous);

        lock (_sync)
        {
            var state = GetState(queueName);
            state.Limit = maxSimultaneous;
            GrantWaiters(queueName, state);
        }
    }

    public async ValueTask<IDisposable> AcquireAsync(
        string queueName,
        int maxSimultaneous,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(queueName);
        ValidateLimit(maxSimultaneous);
        cancellationToken.ThrowIfCancellationRequested();
        // This runs under its own lock before the acquire lock, so another caller may change the
        // limit in between.
        SetMaxSimultaneous(queueName, maxSimultaneous);

        Waiter waiter;

        lock (_sync)
        {
            var state = GetState(queueName);

            // The empty-queue check keeps FIFO order: a newcomer cannot take a free slot ahead of
            // someone already waiting.
            if (state.Active < state.Limit && state.Waiters.Count == 0)
            {
                state.Active++;
                return new Lease(this, queueName);
            }

            waiter = new Waiter();
            waiter.Node = state.Waiters.AddLast(waiter);
        }

        try
        {
            return await waiter.Completion.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            lock (_sync)
            {
                var state = GetState(queueName);
                // A node that is still linked means the waiter was never granted, so it is
                // unlinked and granting is re-run.
                if (waiter.Node?.List is not null)
                {
                    state.Waiters.Remove(waiter.Node);
                    waiter.Node = null;
                    GrantWaiters(queueName, state);
                }
                else if (waiter.Completion.Task.IsCompletedSuccessfully)
                {
                    // Otherwise a grant raced with the cancellation; disposing that lease returns
                    // the slot. The lock is reentrant, so Release can take it again here.
                    waiter.Completion.Task.Result.Dispose();
                }
            }

            throw;
        }
    }

    public int GetActiveCount(string queueName)
    {
        // Does not create state for unknown names and reports 0 for them.
        lock (_sync) return _queues.TryGetValue(queueName, out var state) ? state.Active : 0;
    }

    private static void ValidateLimit(int maxSimultaneous)
    {
        if (maxSimultaneous < 1 || maxSimultaneous > 32)
        {
            throw new ArgumentOutOfRangeException(nameof(maxSimultaneous));
        }
    }

    /// <summary>
    /// Callers must already hold _sync. A new queue starts with the default limit of 4.
    /// </summary>
    private QueueState GetState(string name)
    {
        if (!_queues.TryGetValue(name, out var state))
        {
            _queues[name] = state = new QueueState();
        }

        return state;
    }

    private void Release(string queueName)
    {
        lock (_sync)
        {
            var state = GetState(queueName);
            // Guards the count from going negative; a single Lease cannot reach this twice because
            // of its Interlocked dispose.
            if (state.Active <= 0)
            {
                throw new InvalidOperationException("Queue concurrency lease was released more than once.");
            }

            state.Active--;
            GrantWaiters(queueName, state);
        }
    }

    /// <summary>
    /// Callers must hold _sync. Active is counted before the waiter is completed, so the slot is
    /// reserved. Asynchronous continuations keep the woken code from running inside the lock.
    /// </summary>
    private void GrantWaiters(string queueName, QueueState state)
    {
        while (state.Active < state.Limit)
        {
            LinkedListNode<Waiter>? node = state.Waiters.First;
            if (node is null)
            {
                break;
            }

            Waiter waiter = node.Value;
            state.Waiters.RemoveFirst();
            waiter.Node = null;
            state.Active++;
            waiter.Completion.TrySetResult(new Lease(this, queueName));
        }
    }

    private sealed class QueueState
    {
        public int Active;

        public LinkedList<Waiter> Waiters { get; } = new();

        public int Limit = 4;
    }

    private sealed class Waiter
    {
        public LinkedListNode<Waiter>? Node { get; set; }
        public TaskCompletionSource<IDisposable> Completion { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private sealed class Lease : IDisposable
    {
        private string queueName;
        private QueueManager? _owner;

        public Lease(QueueManager owner, string queueName)
        {
            this.queueName = queueName;
            _owner = owner;
        }

        /// <summary>
        /// Clearing the owner atomically makes Dispose idempotent and thread-safe, so a lease
        /// releases its slot at most once.
        /// </summary>
        public void Dispose() =>
            Interlocked.Exchange(ref _owner, null)?.Release(queueName);
    }
}
