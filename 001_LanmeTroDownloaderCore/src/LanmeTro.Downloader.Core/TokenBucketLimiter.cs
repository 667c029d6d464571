/*
 * Throttles callers so that bytes pass at no more than a configured rate, using a token bucket
 * that refills from a stopwatch in proportion to elapsed time. SetLimit can change the rate at any
 * time, and a rate of zero turns throttling off. WaitAsync takes tokens under a one-slot
 * semaphore, so the token count and the last refill time are only changed by one caller at a time.
 * Any sleep happens after the semaphore is released, so other callers can keep going.
 */
using System.Diagnostics;

namespace LanmeTro.Downloader.Core;

/// <summary>Thread-safe asynchronous token bucket expressed in KiB/s. Null or zero means unlimited.</summary>
public sealed class TokenBucketLimiter
{
    private long _bytesPerSecond;
    private long _capacity;
    private readonly int _burstSeconds;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly SemaphoreSlim _gate = new(1, 1);
    private double _tokens;
    private long _lastTicks;

    public TokenBucketLimiter(int? kibibytesPerSecond, int? burstSeconds = null)
    {
        // Bucket depth in seconds of traffic, kept between 1 and 10. Burst 0 becomes 1, and 30
        // becomes 10.
        _burstSeconds = Math.Clamp(burstSeconds ?? 1, 1, 10);
        _lastTicks = _clock.ElapsedTicks;
        SetLimit(kibibytesPerSecond);
        // Starts full, so the first burst passes at once. SetLimit never refills or trims tokens,
        // so after a rate change the refill in WaitAsync caps them to the new capacity.
        if (_bytesPerSecond > 0) _tokens = _capacity;
    }

    public void SetLimit(int? kibibytesPerSecond)
    {
        if (kibibytesPerSecond is < 0)
            throw new ArgumentOutOfRangeException(nameof(kibibytesPerSecond));

        long newBytesPerSecond = kibibytesPerSecond is null ? 0 : checked(kibibytesPerSecond.Value * 1024L);
        Interlocked.Exchange(ref _bytesPerSecond, newBytesPerSecond);
        // Example: 100 KiB/s gives 102400 B/s, and with a burst of 2 the capacity is 204800 bytes.
        Interlocked.Exchange(ref _capacity, newBytesPerSecond == 0 ? 0 : checked(newBytesPerSecond * _burstSeconds));
    }

    public async ValueTask WaitAsync(int bytes, CancellationToken cancellationToken = default)
    {
        if (bytes < 0) throw new ArgumentOutOfRangeException(nameof(bytes));
        int remaining = bytes;
        while (remaining > 0)
        {
            // Checked here without the lock so unlimited callers skip the semaphore. It is checked
            // again under the lock because SetLimit may run in between.
            if (Interlocked.Read(ref _bytesPerSecond) == 0) return;

            await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            TimeSpan delay;
            try
            {
                long currentLimit = Interlocked.Read(ref _bytesPerSecond);
                if (currentLimit == 0)
                {
                    _tokens = 0;
                    remaining = 0;
                    delay = TimeSpan.Zero;
                }
                else
                {
                    long capacity = Interlocked.Read(ref _capacity);
                    long now = _clock.ElapsedTicks;
                    double elapsed = (now - _lastTicks) / (double)Stopwatch.Frequency;
                    _tokens = Math.Min(capacity, _tokens + elapsed * currentLimit);
                    _lastTicks = now;

                    // Only whole tokens are spent, so a large request is paid in parts across
                    // several loop passes.
                    int consume = Math.Min(remaining, (int)Math.Min(int.MaxValue, Math.Floor(_tokens)));
                    _tokens -= consume;
                    remaining -= consume;
                    delay = remaining > 0
                        // At least one byte can be taken on the next iteration; avoid spinning for
                        // repeated sub-millisecond waits when the limiter remains over-subscribed.
                        ? TimeSpan.FromSeconds(Math.Min(0.25, Math.Max(0.001, (1 - _tokens) / currentLimit)))
                        : TimeSpan.Zero;
                }
            }
            finally { _gate.Release(); }

            if (delay > TimeSpan.Zero) await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
        }
    }
}
