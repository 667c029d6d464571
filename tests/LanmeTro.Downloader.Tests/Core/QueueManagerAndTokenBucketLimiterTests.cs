using System.Diagnostics;
using LanmeTro.Downloader.Core;

namespace LanmeTro.Downloader.Tests.Core;

public class QueueManagerAndTokenBucketLimiterTests
{
    [Fact]
    public async Task QueueManager_holds_downloads_past_the_queue_limit_until_a_lease_ends()
    {
        var queues = new QueueManager();
        var first = await queues.AcquireAsync("Main queue", 2);
        var second = await queues.AcquireAsync("MAIN QUEUE", 2);
        var third = queues.AcquireAsync("Main queue", 2).AsTask();
        var other = await queues.AcquireAsync("Synchronization", 2);

        Assert.False(third.IsCompleted);
        first.Dispose();
        first.Dispose();
        using var granted = await third.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal((2, 1), (queues.GetActiveCount("main queue"), queues.GetActiveCount("Synchronization")));

        var fourth = queues.AcquireAsync("Main queue", 2).AsTask();
        queues.SetMaxSimultaneous("Main queue", 3);
        (await fourth.WaitAsync(TimeSpan.FromSeconds(5))).Dispose();
        second.Dispose();
        other.Dispose();
        Assert.Equal(1, queues.GetActiveCount("Main queue"));
    }

    [Fact]
    public async Task QueueManager_drops_a_cancelled_waiter_and_refuses_bad_limits()
    {
        var queues = new QueueManager();
        using var only = await queues.AcquireAsync("q", 1);
        using var cts = new CancellationTokenSource();
        var waiting = queues.AcquireAsync("q", 1, cts.Token).AsTask();

        cts.Cancel();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => waiting);
        Assert.Equal(1, queues.GetActiveCount("q"));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => queues.AcquireAsync("q", 33).AsTask());
        Assert.Throws<ArgumentOutOfRangeException>(() => queues.SetMaxSimultaneous("q", 0));
    }

    [Fact]
    public async Task TokenBucketLimiter_lets_a_burst_through_then_paces_to_the_limit()
    {
        var limiter = new TokenBucketLimiter(200);
        var clock = Stopwatch.StartNew();

        await limiter.WaitAsync(200 * 1024);
        var burst = clock.Elapsed;
        await limiter.WaitAsync(60 * 1024);

        Assert.True(burst < TimeSpan.FromMilliseconds(200), $"burst took {burst}");
        Assert.True(clock.Elapsed >= TimeSpan.FromMilliseconds(250), $"paced read took {clock.Elapsed}");
    }

    [Fact]
    public async Task TokenBucketLimiter_without_a_limit_never_waits_and_refuses_bad_values()
    {
        var limiter = new TokenBucketLimiter(1);
        limiter.SetLimit(null);

        await limiter.WaitAsync(int.MaxValue).AsTask().WaitAsync(TimeSpan.FromSeconds(1));
        Assert.Throws<ArgumentOutOfRangeException>(() => limiter.SetLimit(-1));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => limiter.WaitAsync(-1).AsTask());
    }

    [Fact]
    public async Task TokenBucketLimiter_takes_a_zero_limit_as_unlimited()
    {
        var limiter = new TokenBucketLimiter(0);
        await limiter.WaitAsync(int.MaxValue).AsTask().WaitAsync(TimeSpan.FromSeconds(1));

        limiter.SetLimit(1);
        limiter.SetLimit(0);
        await limiter.WaitAsync(int.MaxValue).AsTask().WaitAsync(TimeSpan.FromSeconds(1));
    }
}
