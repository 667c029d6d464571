/*
 * Runs DownloadRepository against a real SQLite file in a temporary folder unique to each test
 * instance. InitializeAsync creates and seeds the database before the repository is built from
 * options for the same path. DisposeAsync releases pooled connections before deleting the folder.
 * AddItemAsync stores one download and cuts its byte range into contiguous segments. The tests use
 * it to check seeding, resumable lookup, splitting, claiming, checkpointing and crash recovery of
 * segments, queue rules, deletion, and concurrent checkpoints.
 */
using LanmeTro.Downloader.Data;
using Microsoft.Data.Sqlite;

namespace LanmeTro.Downloader.Tests.Data;

public sealed class DownloadRepositoryTests : IAsyncLifetime
{
    /// <summary>
    /// The Guid in "N" format keeps folder names apart, and xUnit builds a new instance per test,
    /// so every test starts on an empty database.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "lanmetro-data-" + Guid.NewGuid().ToString("N"));
    private string DatabasePath => Path.Combine(_folder, "downloads.db");
    private DownloadRepository _repository = null!;

    public async Task InitializeAsync()
    {
        await DownloaderDbContextFactory.InitializeAsync(DatabasePath);
        _repository = new DownloadRepository(DownloaderDbContextFactory.CreateOptions(DatabasePath));
    }

    public Task DisposeAsync()
    {
        // Pooled connections could keep the database file open and make the recursive delete fail.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, true);
        return Task.CompletedTask;
    }

    private async Task<DownloadItemEntity> AddItemAsync(long total = 1000, int segments = 1)
    {
        var item = await _repository.AddAsync(new DownloadItemEntity
        {
            Id = Guid.NewGuid(),
            Url = "https://example.test/file.bin",
            SavePath = Path.Combine(_folder, "file.bin"),
            TempFolder = Path.Combine(_folder, "tmp"),
            TotalBytes = total
        });
        // Integer division with the last segment taking the remainder: for total 1000 and 3
        // segments, size is 333, giving 0–332, 333–665 and 666–999.
        var size = total / segments;
        for (var i = 0; i < segments; i++)
        {
            await _repository.AddSegmentAsync(new DownloadSegmentEntity
            {
                Id = Guid.NewGuid(),
                DownloadItemId = item.Id,
                Index = i,
                StartByte = i * size,
                EndByte = i == segments - 1 ? total - 1 : (i + 1) * size - 1,
                TempFilePath = Path.Combine(item.TempFolder, $"{i}.part")
            });
        }

        return item;
    }

    [Fact]
    public async Task Initialization_seeds_categories_and_queues_and_can_run_again()
    {
        // Initialization runs a second time here, and the exact lists below show that seeding
        // again adds no duplicate categories or queues.
        await DownloaderDbContextFactory.InitializeAsync(DatabasePath);

        var categories = await _repository.GetCategoriesAsync();
        Assert.Equal(new[] { "Compressed", "Documents", "Music", "Programs", "Video" }, categories.Select(x => x.Name));
        var queues = await _repository.GetQueuesAsync();
        Assert.Collection(queues,
            q => Assert.True(q.Name == "Main queue" && q.IsMain),
            q => Assert.True(q.Name == "Synchronization" && q.IsSync));
    }

    [Fact]
    public async Task Added_download_is_found_again_as_resumable_until_completed()
    {
        var item = await AddItemAsync();

        var found = await _repository.FindResumableAsync(item.Url, item.SavePath);
        Assert.Equal(item.Id, found?.Id);
        Assert.Single(found!.Segments);
        Assert.Equal(nameof(StoredDownloadStatus.Queued), found.Status);

        await _repository.SetStateAsync(item.Id, StoredDownloadStatus.Completed);
        // A completed item drops out of the resumable lookup but can still be read by id, with
        // CompletedAt set.
        Assert.Null(await _repository.FindResumableAsync(item.Url, item.SavePath));
        Assert.NotNull((await _repository.FindByIdAsync(item.Id))!.CompletedAt);
    }

    [Fact]
    public async Task Segment_work_flow_splits_claims_checkpoints_and_recovers()
    {
        var item = await AddItemAsync(total: 1000);

        // A single 1000-byte segment is expected to become four contiguous segments covering
        // 0–999, each end plus one equal to the next start.
        await _repository.PrepareDynamicWorkAsync(item.Id, workers: 4, minChunkBytes: 10);
        var segments = await _repository.GetSegmentsAsync(item.Id);
        Assert.Equal(4, segments.Count);
        Assert.Equal(0, segments[0].StartByte);
        Assert.Equal(999, segments[^1].EndByte);
        Assert.All(segments.Zip(segments.Skip(1)), pair => Assert.Equal(pair.First.EndByte + 1, pair.Second.StartByte));

        // Claiming moves one of the four segments to Active, so the counts are expected as (3, 1).
        var claimed = await _repository.ClaimLargestPendingAsync(item.Id, minChunkBytes: 200);
        Assert.Equal(nameof(StoredSegmentStatus.Active), claimed!.Status);
        Assert.Equal((3, 1), await _repository.GetSegmentStateCountsAsync(item.Id));

        // The checkpoint is far past the segment's length, and the returned total equals that
        // length. Other segments hold nothing yet, so this shows the stored count is capped at the
        // segment's size.
        var total = await _repository.CheckpointAsync(claimed.Id, 100_000, StoredSegmentStatus.Active);
        Assert.Equal(claimed.EndByte - claimed.StartByte + 1, total);

        // After 10 bytes, the split must leave five pending segments still summing to 1000.
        // Downloaded bytes recalculate to 10, so the fetched part is kept while the rest becomes
        // new work.
        await _repository.CheckpointAsync(claimed.Id, 10, StoredSegmentStatus.Active);
        Assert.True(await _repository.SplitFailedActiveSegmentAsync(claimed.Id, minChunkBytes: 10));
        segments = await _repository.GetSegmentsAsync(item.Id);
        Assert.Equal(5, segments.Count);
        Assert.All(segments, s => Assert.Equal(nameof(StoredSegmentStatus.Pending), s.Status));
        Assert.Equal(1000, segments.Sum(s => s.EndByte - s.StartByte + 1));
        Assert.Equal(10, await _repository.RecalculateDownloadedBytesAsync(item.Id));

        var active = await _repository.ClaimLargestPendingAsync(item.Id, minChunkBytes: 1000);
        // Marking the item Downloading with an Active segment mimics a crash. Recovery must return
        // the segment to Pending and the item to Paused.
        await _repository.SetStateAsync(item.Id, StoredDownloadStatus.Downloading);
        await _repository.RecoverInterruptedAsync();
        Assert.Equal(nameof(StoredSegmentStatus.Pending), (await _repository.GetSegmentsAsync(item.Id)).Single(s => s.Id == active!.Id).Status);
        Assert.Equal(nameof(StoredDownloadStatus.Paused), (await _repository.FindByIdAsync(item.Id))!.Status);
    }

    [Fact]
    public async Task Small_failed_segment_is_only_made_pending_again()
    {
        var item = await AddItemAsync(total: 100);
        // A 100-byte segment with a 100-byte minimum cannot be split. The split call returns false
        // and the segment only goes back to Pending.
        var claimed = await _repository.ClaimLargestPendingAsync(item.Id, minChunkBytes: 100);

        Assert.False(await _repository.SplitFailedActiveSegmentAsync(claimed!.Id, minChunkBytes: 100));
        Assert.Equal(nameof(StoredSegmentStatus.Pending), Assert.Single(await _repository.GetSegmentsAsync(item.Id)).Status);
    }

    [Fact]
    public async Task Queue_rules_create_rename_reorder_and_delete()
    {
        // Names are trimmed, duplicates are found regardless of case, an order of 0 is refused,
        // concurrency above MaxQueueConcurrency is refused, and a 65-character name is refused.
        var queue = await _repository.CreateQueueAsync("  Night  ", 2);
        Assert.Equal("Night", queue.Name);
        Assert.Equal(2, queue.Order);
        await Assert.ThrowsAsync<InvalidOperationException>(() => _repository.CreateQueueAsync("night"));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => _repository.CreateQueueAsync("Day", 0));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => _repository.UpdateQueueMaxSimultaneousAsync(queue.Id, DownloadRepository.MaxQueueConcurrency + 1));
        await Assert.ThrowsAsync<ArgumentException>(() => _repository.CreateQueueAsync(new string('q', 65)));

        var first = await AddItemAsync();
        var second = await AddItemAsync();
        foreach (var item in new[] { first, second })
        {
            // The queue is chosen by its name, "Night", which is why the rename below must carry
            // both downloads to "Late".
            await _repository.UpdateDownloadDetailsAsync(item.Id, item.Category, null, "Night", item.SavePath);
        }

        await _repository.RenameQueueAsync(queue.Id, "Late");
        await _repository.ReorderQueueDownloadsAsync("Late", new[] { second.Id, first.Id });
        Assert.Equal(new[] { second.Id, first.Id }, (await _repository.GetQueueDownloadsAsync("Late")).Select(x => x.Id));
        // A reorder list that leaves out one of the queue's downloads is rejected.
        await Assert.ThrowsAsync<ArgumentException>(() => _repository.ReorderQueueDownloadsAsync("Late", new[] { first.Id }));

        // Deleting a queue moves its downloads into "Main queue", which then holds both items.
        await _repository.DeleteQueueAsync(queue.Id);
        Assert.Equal(2, (await _repository.GetQueueDownloadsAsync("Main queue")).Count);

        var main = (await _repository.GetQueuesAsync()).Single(q => q.IsMain);
        await Assert.ThrowsAsync<InvalidOperationException>(() => _repository.RenameQueueAsync(main.Id, "Other"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => _repository.DeleteQueueAsync(main.Id));
    }

    [Fact]
    public async Task Deleting_a_download_removes_its_segments_and_temp_folder()
    {
        var item = await AddItemAsync(segments: 3);
        // A part file makes the temp folder non-empty, so the delete must remove it recursively.
        Directory.CreateDirectory(item.TempFolder);
        await File.WriteAllTextAsync(Path.Combine(item.TempFolder, "0.part"), "x");

        await _repository.DeleteDownloadAsync(item.Id);

        Assert.Null(await _repository.FindByIdAsync(item.Id));
        Assert.Empty(await _repository.GetSegmentsAsync(item.Id));
        Assert.False(Directory.Exists(item.TempFolder));
    }

    [Fact]
    public async Task Concurrent_checkpoints_store_the_sum_of_the_segments()
    {
        var item = await AddItemAsync(total: 8000, segments: 8);
        var segments = await _repository.GetSegmentsAsync(item.Id);

        // Each round runs eight parallel checkpoints with the absolute value round*10, not an
        // increment. Round 3 expects 8 × 30 = 240, so no concurrent update may be lost.
        for (var round = 1; round <= 20; round++)
        {
            await Task.WhenAll(segments.Select(s => Task.Run(() => _repository.CheckpointAsync(s.Id, round * 10, StoredSegmentStatus.Active))));
            Assert.Equal(8 * round * 10, (await _repository.FindByIdAsync(item.Id))!.DownloadedBytes);
        }
    }
}
