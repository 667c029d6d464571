/*
 * Persists downloads, categories, queues and download segments through Entity Framework Core,
 * opening a new short-lived DownloaderDbContext for each database operation so no tracked entity
 * outlives a call. Downloads are linked to queues by the queue's name rather than its id, so
 * renaming or deleting a queue rewrites QueueName on the affected downloads. Segments cover
 * inclusive byte ranges from StartByte to EndByte, with DownloadedBytes counted from StartByte.
 * The segment-scheduling methods that split or claim ranges and record checkpoints run one at a
 * time through a shared semaphore, each inside a transaction. Statuses are stored as enum member
 * names.
 */
using Microsoft.EntityFrameworkCore;
using System.IO;

namespace LanmeTro.Downloader.Data;

/// <summary>
/// Provides download persistence operations.
/// </summary>
public sealed class DownloadRepository
{
    /// <summary>
    /// Kept so each method can build its own context; no context instance is shared between calls.
    /// </summary>
    private readonly DbContextOptions<DownloaderDbContext> _options;
    /// <summary>
    /// Single-slot gate taken by CheckpointAsync, PrepareDynamicWorkAsync (once per split),
    /// ClaimLargestPendingAsync and SplitFailedActiveSegmentAsync, so their segment
    /// read-modify-write steps never interleave within this repository instance. Other methods that
    /// write segments, such as ResetActiveSegmentAsync, AddSegmentAsync, ResetSegmentsAsync and
    /// RecoverInterruptedAsync, do not take it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>Smallest supported value for queue-level concurrency.</summary>
    public const int MinQueueConcurrency = 1;

    /// <summary>Largest supported value for queue-level concurrency.</summary>
    public const int MaxQueueConcurrency = 32;

    /// <summary>Initializes the repository.</summary>
    public DownloadRepository(DbContextOptions<DownloaderDbContext> options) => _options = options;

    /// <summary>Inserts a new download.</summary>
    public async Task<DownloadItemEntity> AddAsync(DownloadItemEntity item, CancellationToken ct = default)
    {
        await using var db = new DownloaderDbContext(_options);
        // Add also marks untracked entities reachable from the item, such as those in its Segments
        // collection, for insertion. The caller's own instance is returned after saving.
        db.Downloads.Add(item);
        await db.SaveChangesAsync(ct);
        return item;
    }

    /// <summary>Looks up a download by unique identifier.</summary>
    public async Task<DownloadItemEntity?> FindByIdAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = new DownloaderDbContext(_options);
        // Segments are loaded eagerly because the context is disposed on return.
        // SingleOrDefaultAsync returns null for an unknown id and throws if more than one row
        // matches.
        return await db.Downloads
            .Include(x => x.Segments)
            .SingleOrDefaultAsync(x => x.Id == id, ct);
    }

    /// <summary>Looks up an incomplete download with identical source URL and destination.</summary>
    public async Task<DownloadItemEntity?> FindResumableAsync(string url, string destination, CancellationToken ct = default)
    {
        // Normalised to an absolute path so it compares equal to SavePath, which
        // UpdateDownloadDetailsAsync also stores through GetFullPath. For example, a relative
        // "file.zip" becomes the current directory plus "file.zip".
        var path = Path.GetFullPath(destination);
        await using var db = new DownloaderDbContext(_options);
        // Every incomplete row for the pair is loaded, with its segments. Completed is excluded by
        // comparing against the stored status name.
        var matches = await db.Downloads.Include(x => x.Segments)
            .Where(x => x.Url == url && x.SavePath == path &&
                        x.Status != StoredDownloadStatus.Completed.ToString())
            .ToListAsync(ct);
        // When several incomplete matches exist, the one with the latest CreatedAt is chosen.
        // Sorting happens in memory after loading.
        return matches.OrderByDescending(x => x.CreatedAt).FirstOrDefault();
    }

    /// <summary>Returns all incomplete downloads ordered by creation time.</summary>
    public async Task<IReadOnlyList<DownloadItemEntity>> GetIncompleteAsync(CancellationToken ct = default)
    {
        await using var db = new DownloaderDbContext(_options);
        var items = await db.Downloads.Include(x => x.Segments)
            .Where(x => x.Status != StoredDownloadStatus.Completed.ToString())
            .ToListAsync(ct);
        // Oldest first, sorted in memory after the filtered rows are loaded.
        return items.OrderBy(x => x.CreatedAt).ToList();
    }

    /// <summary>Returns every download, including completed ones, newest first.</summary>
    public async Task<IReadOnlyList<DownloadItemEntity>> GetAllDownloadsAsync(CancellationToken ct = default)
    {
        await using var db = new DownloaderDbContext(_options);
        var items = await db.Downloads.Include(x => x.Segments).ToListAsync(ct);
        // Newest first, sorted in memory. Every row is loaded with its segments.
        return items.OrderByDescending(x => x.CreatedAt).ToList();
    }

    /// <summary>Returns categories ordered by name.</summary>
    public async Task<IReadOnlyList<CategoryEntity>> GetCategoriesAsync(CancellationToken ct = default)
    {
        await using var db = new DownloaderDbContext(_options);
        return await db.Categories.OrderBy(x => x.Name).ToListAsync(ct);
    }

    /// <summary>
    /// Returns the existing category with a matching name, or creates it.
    /// </summary>
    public async Task<CategoryEntity> AddCategoryAsync(string name, CancellationToken ct = default)
    {
        // A whitespace-only name trims to length 0 and is rejected. For example, "  Video  " is
        // checked and stored as "Video".
        var trimmed = name.Trim();
        if (trimmed.Length is < 1 or > 64)
        {
            throw new ArgumentException("Category name must contain 1–64 characters.", nameof(name));
        }

        await using var db = new DownloaderDbContext(_options);
        // The match is on the trimmed name with plain equality and no case folding, unlike the
        // queue-name checks. An existing row is returned without any change.
        var existing = await db.Categories.SingleOrDefaultAsync(x => x.Name == trimmed, ct);
        if (existing is not null)
        {
            return existing;
        }

        // The id is generated here, not by the database.
        var category = new CategoryEntity { Id = Guid.NewGuid(), Name = trimmed };
        db.Categories.Add(category);
        await db.SaveChangesAsync(ct);
        return category;
    }

    /// <summary>Returns queues ordered by user-defined sequence.</summary>
    public async Task<IReadOnlyList<QueueEntity>> GetQueuesAsync(CancellationToken ct = default)
    {
        await using var db = new DownloaderDbContext(_options);
        // Queues that share an Order value are listed alphabetically by Name.
        return await db.Queues.OrderBy(x => x.Order).ThenBy(x => x.Name).ToListAsync(ct);
    }

    /// <summary>Adds a user queue at the end of the queue order.</summary>
    public async Task<QueueEntity> CreateQueueAsync(string name, int maxSimultaneous = 4,
        CancellationToken ct = default)
    {
        // Validation runs before a context is opened, so bad input fails without touching the
        // database. The trimmed name is the one stored.
        var trimmed = ValidateQueueName(name);
        ValidateQueueConcurrency(maxSimultaneous);
        await using var db = new DownloaderDbContext(_options);
        // Both sides are lowered, so "Music" and "music" count as the same queue.
        if (await db.Queues.AnyAsync(x => x.Name.ToLower() == trimmed.ToLower(), ct))
        {
            throw new InvalidOperationException($"A queue named '{trimmed}' already exists.");
        }

        // The cast to int? makes MaxAsync return null on an empty table instead of throwing, so
        // the first queue gets 0. With existing orders 0, 1 and 4, the new queue gets 5.
        var nextOrder = (await db.Queues.Select(x => (int?)x.Order).MaxAsync(ct) ?? -1) + 1;
        var queue = new QueueEntity
        {
            Id = Guid.NewGuid(),
            Name = trimmed,
            MaxSimultaneous = maxSimultaneous,
            Order = nextOrder
        };
        db.Queues.Add(queue);
        await db.SaveChangesAsync(ct);
        return queue;
    }

    /// <summary>Renames a user queue and synchronizes all associated downloads.</summary>
    public async Task RenameQueueAsync(Guid queueId, string name, CancellationToken ct = default)
    {
        // Unlike DeleteQueueAsync, an unknown id throws here because SingleAsync is used.
        var trimmed = ValidateQueueName(name);
        await using var db = new DownloaderDbContext(_options);
        var queue = await db.Queues.SingleAsync(x => x.Id == queueId, ct);
        if (queue.IsMain || queue.IsSync)
        {
            throw new InvalidOperationException("The Main queue and Synchronization queue cannot be renamed.");
        }

        // The queue's own row is excluded, so a case-only rename such as "music" to "Music"
        // passes.
        if (await db.Queues.AnyAsync(x => x.Id != queueId && x.Name.ToLower() == trimmed.ToLower(), ct))
        {
            throw new InvalidOperationException($"A queue named '{trimmed}' already exists.");
        }

        // This query must run before queue.Name changes two lines below, because it finds the
        // downloads by the old name. The download updates and the rename are then saved together
        // by one SaveChangesAsync call.
        foreach (var download in await db.Downloads.Where(x => x.QueueName == queue.Name).ToListAsync(ct))
        {
            download.QueueName = trimmed;
        }

        queue.Name = trimmed;
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Deletes a user queue and orphans its downloads into the Main queue.</summary>
    public async Task DeleteQueueAsync(Guid queueId, CancellationToken ct = default)
    {
        await using var db = new DownloaderDbContext(_options);
        // An unknown id is a no-op rather than an error.
        var queue = await db.Queues.SingleOrDefaultAsync(x => x.Id == queueId, ct);
        if (queue is null)
        {
            return;
        }

        if (queue.IsMain || queue.IsSync)
        {
            throw new InvalidOperationException("The Main queue and Synchronization queue cannot be deleted.");
        }

        // Downloads are matched by the deleted queue's name, since that is the only link to it.
        var downloads = await db.Downloads.Where(x => x.QueueName == queue.Name).ToListAsync(ct);
        if (downloads.Count > 0)
        {
            // The Main queue is looked up only when there are downloads to move, so an empty queue
            // can be deleted even if no Main queue exists. More than one queue flagged IsMain
            // makes this call throw.
            var mainQueue = await db.Queues.Where(x => x.IsMain).Select(x => x.Name).SingleOrDefaultAsync(ct);
            if (mainQueue is null)
            {
                throw new InvalidOperationException("Cannot delete a queue containing downloads because the Main queue is missing.");
            }

            foreach (var download in downloads)
            {
                download.QueueName = mainQueue;
            }
        }

        // Moving the downloads and removing the queue are saved together in one SaveChangesAsync
        // call.
        db.Queues.Remove(queue);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Updates the maximum number of simultaneous downloads allowed by one queue.</summary>
    public async Task UpdateQueueMaxSimultaneousAsync(Guid queueId, int maxSimultaneous,
        CancellationToken ct = default)
    {
        // The accepted range is 1 to 32 inclusive; 0 or 33 throws before the database is touched.
        ValidateQueueConcurrency(maxSimultaneous);
        await using var db = new DownloaderDbContext(_options);
        var queue = await db.Queues.SingleAsync(x => x.Id == queueId, ct);
        queue.MaxSimultaneous = maxSimultaneous;
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Updates the schedule configuration for a queue.</summary>
    public async Task UpdateQueueScheduleAsync(Guid queueId, string? scheduleJson, string postAction, CancellationToken ct = default)
    {
        await using var db = new DownloaderDbContext(_options);
        var queue = await db.Queues.SingleAsync(x => x.Id == queueId, ct);
        // Both values are stored as given. A null scheduleJson clears the schedule, and postAction
        // is not checked.
        queue.ScheduleJson = scheduleJson;
        queue.PostAction = postAction;
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Replaces the queue-local order for all downloads in a queue.</summary>
    public async Task ReorderQueueDownloadsAsync(
        string queueName,
        IReadOnlyList<Guid> orderedDownloadIds,
        CancellationToken ct = default)
    {
        // The trimmed name is used for every lookup below.
        var trimmed = ValidateQueueName(queueName);
        ArgumentNullException.ThrowIfNull(orderedDownloadIds);
        // For example, [A, A, B] has 2 distinct ids against a count of 3, so it is rejected.
        if (orderedDownloadIds.Distinct().Count() != orderedDownloadIds.Count)
        {
            throw new ArgumentException("Download IDs must not contain duplicates.", nameof(orderedDownloadIds));
        }

        await using var db = new DownloaderDbContext(_options);
        // Existence is checked with plain equality, without the lower-casing that CreateQueueAsync
        // and RenameQueueAsync use.
        if (!await db.Queues.AnyAsync(x => x.Name == trimmed, ct))
        {
            throw new InvalidOperationException($"Queue '{trimmed}' does not exist.");
        }

        var downloads = await db.Downloads.Where(x => x.QueueName == trimmed).ToListAsync(ct);
        // Because duplicates were already rejected, equal counts plus every stored id being
        // present means the list is a permutation of the queue's downloads. For a queue holding A,
        // B and C, [C, A] fails the count and [C, A, D] fails because B is missing.
        if (downloads.Count != orderedDownloadIds.Count ||
            downloads.Any(x => !orderedDownloadIds.Contains(x.Id)))
        {
            throw new ArgumentException(
                "The order must contain every download in the queue exactly once.",
                nameof(orderedDownloadIds));
        }

        // Each list position becomes that download's QueueOrder. For example, [C, A, B] gives C 0,
        // A 1 and B 2.
        var byId = downloads.ToDictionary(x => x.Id);
        for (var index = 0; index < orderedDownloadIds.Count; index++)
        {
            byId[orderedDownloadIds[index]].QueueOrder = index;
        }

        await db.SaveChangesAsync(ct);
    }

    /// <summary>Returns all downloads assigned to a queue, ordered for presentation.</summary>
    public async Task<IReadOnlyList<DownloadItemEntity>> GetQueueDownloadsAsync(
        string queueName,
        CancellationToken ct = default)
    {
        var trimmed = ValidateQueueName(queueName);
        await using var db = new DownloaderDbContext(_options);
        var downloads = await db.Downloads.Include(x => x.Segments)
            .Where(x => x.QueueName == trimmed).ToListAsync(ct);
        // CreatedAt and then Id break ties, so downloads that share a QueueOrder value still come
        // back in a stable order.
        return downloads.OrderBy(x => x.QueueOrder).ThenBy(x => x.CreatedAt).ThenBy(x => x.Id)
            .ToList();
    }

    /// <summary>
    /// Shared by the queue methods. A null name throws ArgumentNullException, and the trimmed value
    /// must be 1 to 64 characters.
    /// </summary>
    private static string ValidateQueueName(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        var trimmed = name.Trim();
        if (trimmed.Length is < 1 or > 64)
        {
            throw new ArgumentException("Queue name must contain 1–64 characters.", nameof(name));
        }

        return trimmed;
    }

    /// <summary>
    /// Both bounds are inclusive, taken from the public constants.
    /// </summary>
    private static void ValidateQueueConcurrency(int maxSimultaneous)
    {
        if (maxSimultaneous is < MinQueueConcurrency or > MaxQueueConcurrency)
        {
            throw new ArgumentOutOfRangeException(
                nameof(maxSimultaneous),
                $"Queue concurrency must be between {MinQueueConcurrency} and {MaxQueueConcurrency}.");
        }
    }

    /// <summary>Removes a download, its child segment metadata and its temporary files.</summary>
    public async Task DeleteDownloadAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = new DownloaderDbContext(_options);
        // An unknown id does nothing. Segments are loaded so their temp files can be removed
        // first.
        var item = await db.Downloads.Include(x => x.Segments).SingleOrDefaultAsync(x => x.Id == id, ct);
        if (item is not null)
        {
            foreach (var segment in item.Segments)
            {
                // Only IOException is swallowed, so a missing or locked file does not stop the
                // delete. Other exceptions, such as UnauthorizedAccessException, propagate before
                // the row is removed.
                try
                {
                    if (File.Exists(segment.TempFilePath))
                    {
                        File.Delete(segment.TempFilePath);
                    }
                }
                catch (IOException)
                {
                }
            }

            try
            {
                if (Directory.Exists(item.TempFolder))
                {
                    // Recursive delete removes everything in the folder, not only the segment
                    // files.
                    Directory.Delete(item.TempFolder, true);
                }
            }
            catch (IOException)
            {
            }

            // The database row is removed only after the file clean-up above has finished.
            db.Downloads.Remove(item);
            await db.SaveChangesAsync(ct);
        }
    }

    /// <summary>Updates the user-editable properties of a download.</summary>
    public async Task UpdateDownloadDetailsAsync(
        Guid id,
        string category,
        string? description,
        string queueName,
        string savePath,
        CancellationToken ct = default)
    {
        await using var db = new DownloaderDbContext(_options);
        // SingleAsync throws for an unknown id. Category and queue name are stored without
        // checking that a matching row exists.
        var item = await db.Downloads.SingleAsync(x => x.Id == id, ct);
        item.Category = category;
        item.Description = description;
        item.QueueName = queueName;
        // Normalised so the path lookups, which also use GetFullPath, can find this download
        // again.
        item.SavePath = Path.GetFullPath(savePath);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Stores the directory holding a download's temporary data.</summary>
    public async Task UpdateTempFolderAsync(Guid id, string tempFolder, CancellationToken ct = default)
    {
        await using var db = new DownloaderDbContext(_options);
        // An unknown id is silently ignored here, unlike most of the update methods.
        var item = await db.Downloads.SingleOrDefaultAsync(x => x.Id == id, ct);
        if (item is not null)
        {
            item.TempFolder = Path.GetFullPath(tempFolder);
            await db.SaveChangesAsync(ct);
        }
    }

    /// <summary>Replaces a download source URL with one supplied by the user.</summary>
    public async Task UpdateDownloadAddressAsync(Guid id, string newUrl, string? referer = null, CancellationToken ct = default)
    {
        // Only absolute http or https addresses pass. A relative path or an ftp URL throws before
        // the database is opened.
        if (!Uri.TryCreate(newUrl, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            throw new ArgumentException("A valid HTTP or HTTPS URL is required.", nameof(newUrl));
        }

        await using var db = new DownloaderDbContext(_options);
        var item = await db.Downloads.SingleAsync(x => x.Id == id, ct);
        item.Url = uri.AbsoluteUri;
        // A null or blank referer keeps the existing one, so this method cannot clear it.
        if (!string.IsNullOrWhiteSpace(referer))
        {
            item.Referer = referer;
        }

        await db.SaveChangesAsync(ct);
    }

    /// <summary>Updates the per-download speed limit.</summary>
    public async Task UpdateSpeedLimitAsync(Guid id, int? speedLimitKbps, CancellationToken ct = default)
    {
        // A null value does not match the pattern, so null is accepted and stored. Zero or a
        // negative value throws.
        if (speedLimitKbps is <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(speedLimitKbps));
        }

        await using var db = new DownloaderDbContext(_options);
        var item = await db.Downloads.SingleAsync(x => x.Id == id, ct);
        item.SpeedLimitKbps = speedLimitKbps;
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Records server metadata discovered by probing.</summary>
    public async Task UpdateMetadataAsync(Guid id, long? total, bool resume, string? etag, DateTimeOffset? modified, CancellationToken ct = default)
    {
        await using var db = new DownloaderDbContext(_options);
        var item = await db.Downloads.SingleAsync(x => x.Id == id, ct);
        // All four fields are overwritten, so null arguments clear previously stored metadata.
        item.TotalBytes = total;
        item.ResumeCapability = resume;
        item.ETag = etag;
        item.LastModified = modified;
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Records the downloaded bytes of a download that keeps no segments.</summary>
    public async Task UpdateDownloadedBytesAsync(Guid id, long downloadedBytes, CancellationToken ct = default)
    {
        await using var db = new DownloaderDbContext(_options);
        var item = await db.Downloads.SingleAsync(x => x.Id == id, ct);
        // The value is stored as given, with no clamp against TotalBytes.
        item.DownloadedBytes = downloadedBytes;
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Updates the lifecycle state and optional failure message.</summary>
    public async Task SetStateAsync(Guid id, StoredDownloadStatus state, string? error = null, CancellationToken ct = default)
    {
        await using var db = new DownloaderDbContext(_options);
        var item = await db.Downloads.SingleAsync(x => x.Id == id, ct);
        // The error is overwritten on every call, so a call without one clears an earlier message.
        item.Status = state.ToString();
        item.ErrorMessage = error;
        // CompletedAt is set only on Completed and is left unchanged by any other state.
        if (state == StoredDownloadStatus.Completed)
        {
            item.CompletedAt = DateTimeOffset.UtcNow;
        }

        await db.SaveChangesAsync(ct);
    }

    /// <summary>Persists a segment's latest progress and updates the aggregate item progress.</summary>
    public async Task<long> CheckpointAsync(Guid segmentId, long downloadedBytes, StoredSegmentStatus status, CancellationToken ct = default)
    {
        // The wait sits outside the try block, so a cancelled wait never releases a slot it did
        // not acquire.
        await _gate.WaitAsync(ct);
        try
        {
            await using var db = new DownloaderDbContext(_options);
            await using var tx = await db.Database.BeginTransactionAsync(ct);
            var segment = await db.Segments.SingleAsync(x => x.Id == segmentId, ct);
            // Ranges are inclusive: StartByte 0 and EndByte 999 give a maximum of 1000. A reported
            // 1200 is stored as 1000, and -5 as 0.
            var maximum = segment.EndByte - segment.StartByte + 1;
            segment.DownloadedBytes = Math.Clamp(downloadedBytes, 0, maximum);
            segment.Status = status.ToString();
            var itemId = segment.DownloadItemId;
            // Within the same context, the included Segments collection resolves to the already
            // tracked segment, so the sum below sees the new DownloadedBytes.
            var item = await db.Downloads.Include(x => x.Segments).SingleAsync(x => x.Id == itemId, ct);
            item.DownloadedBytes = item.Segments.Sum(x => x.DownloadedBytes);
            await db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            // The returned total is the sum of all this download's segment checkpoints just saved.
            return item.DownloadedBytes;
        }
        finally
        {
            // Released in finally so an exception or cancellation does not leave the gate held.
            _gate.Release();
        }
    }

    /// <summary>Recalculates aggregate progress from all segment checkpoints.</summary>
    public async Task<long> RecalculateDownloadedBytesAsync(Guid itemId, CancellationToken ct = default)
    {
        // Computes the same aggregate as CheckpointAsync without changing a segment. It runs
        // outside the gate.
        await using var db = new DownloaderDbContext(_options);
        var item = await db.Downloads.Include(x => x.Segments).SingleAsync(x => x.Id == itemId, ct);
        item.DownloadedBytes = item.Segments.Sum(x => x.DownloadedBytes);
        await db.SaveChangesAsync(ct);
        return item.DownloadedBytes;
    }

    /// <summary>
    /// Splits the largest pending work units until the file has one unit per worker,
    /// or until no pending unit is large enough to split.
    /// </summary>
    public async Task PrepareDynamicWorkAsync(Guid itemId, int workers, long minChunkBytes, CancellationToken ct = default)
    {
        // The segment count is read once and then incremented locally after each split. Each
        // iteration takes the gate and its own transaction for exactly one split. If workers is
        // not greater than the current count, nothing happens; one segment and 4 workers allow up
        // to 3 splits.
        for (var count = await CountSegmentsAsync(itemId, ct).ConfigureAwait(false); count < workers; count++)
        {
            await _gate.WaitAsync(ct);
            try
            {
                await using var db = new DownloaderDbContext(_options);
                await using var tx = await db.Database.BeginTransactionAsync(ct);
                // EndByte - StartByte - DownloadedBytes equals the remaining bytes minus one, so
                // this orders by remaining size. Ties go to the lowest StartByte, and only Pending
                // segments are considered.
                var segment = await db.Segments
                    .Where(x => x.DownloadItemId == itemId &&
                                x.Status == StoredSegmentStatus.Pending.ToString())
                    .OrderByDescending(x => (x.EndByte - x.StartByte - x.DownloadedBytes))
                    .ThenBy(x => x.StartByte)
                    .FirstOrDefaultAsync(ct);
                if (segment is null)
                {
                    await tx.CommitAsync(ct);
                    return;
                }

                var nextByte = segment.StartByte + segment.DownloadedBytes;
                var remaining = segment.EndByte - nextByte + 1;
                // The largest pending segment is checked, so if it is too small to halve, no other
                // pending segment can be, and the loop stops.
                if (remaining <= 2 * minChunkBytes)
                {
                    await tx.CommitAsync(ct);
                    return;
                }

                var originalEnd = segment.EndByte;
                // Example: StartByte 0, EndByte 9,999,999, DownloadedBytes 2,000,000,
                // minChunkBytes 1,000,000. Then nextByte is 2,000,000, remaining is 8,000,000 and
                // split is 4,000,000. The head now ends at 5,999,999 and keeps its progress. The
                // new segment covers 6,000,000 to 9,999,999. With an odd remainder the tail gets
                // the extra byte.
                var split = remaining / 2;
                segment.EndByte = nextByte + split - 1;
                var item = await db.Downloads.SingleAsync(x => x.Id == itemId, ct);
                // Index is the segment count read from the database before this insert. The new
                // part file gets a random name inside the item's TempFolder.
                db.Segments.Add(new DownloadSegmentEntity
                {
                    Id = Guid.NewGuid(),
                    DownloadItemId = itemId,
                    Index = await db.Segments.CountAsync(x => x.DownloadItemId == itemId, ct),
                    StartByte = segment.EndByte + 1,
                    EndByte = originalEnd,
                    DownloadedBytes = 0,
                    TempFilePath = Path.Combine(item.TempFolder, $"{Guid.NewGuid():N}.part"),
                    Status = StoredSegmentStatus.Pending.ToString()
                });
                await db.SaveChangesAsync(ct);
                await tx.CommitAsync(ct);
            }
            finally
            {
                _gate.Release();
            }
        }
    }

    /// <summary>
    /// Uses its own context, outside the gate and any transaction.
    /// </summary>
    private async Task<int> CountSegmentsAsync(Guid itemId, CancellationToken ct)
    {
        await using var db = new DownloaderDbContext(_options);
        return await db.Segments.CountAsync(x => x.DownloadItemId == itemId, ct);
    }

    /// <summary>Atomically claims the pending segment with the largest remaining byte range.</summary>
    public async Task<DownloadSegmentEntity?> ClaimLargestPendingAsync(Guid itemId, long minChunkBytes, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            await using var db = new DownloaderDbContext(_options);
            await using var tx = await db.Database.BeginTransactionAsync(ct);
            // This uses the same selection as PrepareDynamicWorkAsync: the pending segment with
            // the most bytes left, with ties going to the lowest StartByte.
            var segment = await db.Segments
                .Where(x => x.DownloadItemId == itemId &&
                            x.Status == StoredSegmentStatus.Pending.ToString())
                .OrderByDescending(x => (x.EndByte - x.StartByte - x.DownloadedBytes))
                .ThenBy(x => x.StartByte)
                .FirstOrDefaultAsync(ct);
            if (segment is null)
            {
                await tx.CommitAsync(ct);
                return null;
            }

            var nextByte = segment.StartByte + segment.DownloadedBytes;
            var remaining = segment.EndByte - nextByte + 1;
            // A segment too small to halve is claimed whole and marked Active.
            if (remaining <= 2 * minChunkBytes)
            {
                segment.Status = StoredSegmentStatus.Active.ToString();
                await db.SaveChangesAsync(ct);
                await tx.CommitAsync(ct);
                return segment;
            }

            // A large segment is split. The head keeps its progress and stays Pending, and the new
            // tail is returned already Active to this caller. Example: 0 to 999 with nothing
            // downloaded and minChunkBytes 100 leaves the head at 0 to 499 and claims 500 to 999.
            var split = remaining / 2;
            var originalEnd = segment.EndByte;
            segment.EndByte = nextByte + split - 1;
            var item = await db.Downloads.SingleAsync(x => x.Id == itemId, ct);
            var tail = new DownloadSegmentEntity
            {
                Id = Guid.NewGuid(),
                DownloadItemId = itemId,
                Index = await db.Segments.CountAsync(x => x.DownloadItemId == itemId, ct),
                StartByte = segment.EndByte + 1,
                EndByte = originalEnd,
                DownloadedBytes = 0,
                TempFilePath = Path.Combine(item.TempFolder, $"{Guid.NewGuid():N}.part"),
                Status = StoredSegmentStatus.Active.ToString()
            };
            db.Segments.Add(tail);
            await db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            return tail;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Terminates the failed active segment and publishes its unfinished byte range as
    /// two pending scheduling units in one transaction. Returns false when the range is
    /// too small to split and the segment was only made pending again.
    /// </summary>
    public async Task<bool> SplitFailedActiveSegmentAsync(
        Guid segmentId,
        long minChunkBytes,
        CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            await using var db = new DownloaderDbContext(_options);
            await using var tx = await db.Database.BeginTransactionAsync(ct);
            // The segment is loaded by id whatever its current status.
            var segment = await db.Segments.SingleAsync(x => x.Id == segmentId, ct);

            var nextByte = segment.StartByte + segment.DownloadedBytes;
            var remaining = segment.EndByte - nextByte + 1;
            // When there is too little left to halve, the segment is only returned to Pending.
            // False tells the caller no split happened.
            if (remaining <= 2 * minChunkBytes)
            {
                segment.Status = StoredSegmentStatus.Pending.ToString();
                await db.SaveChangesAsync(ct);
                await tx.CommitAsync(ct);
                return false;
            }

            var originalEnd = segment.EndByte;
            var split = remaining / 2;
            segment.EndByte = nextByte + split - 1;
            // The head stays Pending with its progress kept, and the tail below is also Pending,
            // so both can be claimed again.
            segment.Status = StoredSegmentStatus.Pending.ToString();

            var item = await db.Downloads.SingleAsync(
                x => x.Id == segment.DownloadItemId,
                ct);
            db.Segments.Add(new DownloadSegmentEntity
            {
                Id = Guid.NewGuid(),
                DownloadItemId = segment.DownloadItemId,
                Index = await db.Segments.CountAsync(
                    x => x.DownloadItemId == segment.DownloadItemId,
                    ct),
                StartByte = segment.EndByte + 1,
                EndByte = originalEnd,
                DownloadedBytes = 0,
                TempFilePath = Path.Combine(item.TempFolder, $"{Guid.NewGuid():N}.part"),
                Status = StoredSegmentStatus.Pending.ToString()
            });
            await db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Adds a segment.</summary>
    public async Task AddSegmentAsync(DownloadSegmentEntity segment, CancellationToken ct = default)
    {
        await using var db = new DownloaderDbContext(_options);
        // Saved directly, without the gate or a transaction.
        db.Segments.Add(segment);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Returns download segments ordered by byte position.</summary>
    public async Task<IReadOnlyList<DownloadSegmentEntity>> GetSegmentsAsync(Guid itemId, CancellationToken ct = default)
    {
        await using var db = new DownloaderDbContext(_options);
        // Sorted by StartByte, not Index, because split tails get higher indexes than later
        // ranges. For example, with index 0 covering 0 to 999 and index 1 covering 1000 to 1999,
        // splitting index 0 creates index 2 covering 500 to 999, so byte order is 0, 2, 1.
        return await db.Segments.Where(x => x.DownloadItemId == itemId).OrderBy(x => x.StartByte).ToListAsync(ct);
    }

    /// <summary>Returns the number of persisted scheduling units in each allocation state.</summary>
    public async Task<(int Pending, int Active)> GetSegmentStateCountsAsync(Guid itemId, CancellationToken ct = default)
    {
        await using var db = new DownloaderDbContext(_options);

        // nameof yields the same enum member name that ToString stores. The two counts are
        // separate queries rather than one snapshot.
        var pending = await db.Segments.CountAsync(
            x => x.DownloadItemId == itemId &&
                 x.Status == nameof(StoredSegmentStatus.Pending),
            ct);

        var active = await db.Segments.CountAsync(
            x => x.DownloadItemId == itemId &&
                 x.Status == nameof(StoredSegmentStatus.Active),
            ct);

        return (pending, active);
    }

    /// <summary>Deletes cached segment metadata so the source can be probed again.</summary>
    public async Task ResetSegmentsAsync(Guid itemId, CancellationToken ct = default)
    {
        await using var db = new DownloaderDbContext(_options);
        var item = await db.Downloads.Include(x => x.Segments).SingleAsync(x => x.Id == itemId, ct);
        // Only the database rows and the aggregate are reset. Part files on disk and TotalBytes
        // are left as they are.
        db.Segments.RemoveRange(item.Segments);
        item.DownloadedBytes = 0;
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Looks up an incomplete download by destination path only.</summary>
    public async Task<DownloadItemEntity?> FindBySavePathAsync(string path, CancellationToken ct = default)
    {
        // Unlike FindResumableAsync, the URL is not compared and Segments are not loaded.
        var fullPath = Path.GetFullPath(path);
        await using var db = new DownloaderDbContext(_options);
        var matches = await db.Downloads.Where(x => x.SavePath == fullPath &&
                                                     x.Status !=
                                                     StoredDownloadStatus.Completed.ToString())
                                                .ToListAsync(ct);
        return matches.OrderByDescending(x => x.CreatedAt).FirstOrDefault();
    }

    /// <summary>Resets any operation that was mid-flight when the process stopped.</summary>
    public async Task RecoverInterruptedAsync(CancellationToken ct = default)
    {
        await using var db = new DownloaderDbContext(_options);
        // This releases every Active segment of every download, including any that a running
        // worker may still hold.
        var active = await db.Segments.Where(x => x.Status == StoredSegmentStatus.Active.ToString()).ToListAsync(ct);
        foreach (var segment in active)
        {
            segment.Status = StoredSegmentStatus.Pending.ToString();
        }

        // Only these three states are moved to Paused; every other status is left untouched.
        var downloading = await db.Downloads.Where(x =>
                x.Status == StoredDownloadStatus.Downloading.ToString() ||
                x.Status == StoredDownloadStatus.Connecting.ToString() ||
                x.Status == StoredDownloadStatus.Assembling.ToString())
                                                .ToListAsync(ct);
        foreach (var item in downloading)
        {
            item.Status = StoredDownloadStatus.Paused.ToString();
        }

        await db.SaveChangesAsync(ct);
    }

    /// <summary>Marks an active segment pending again so another worker can claim it.</summary>
    public async Task ResetActiveSegmentAsync(Guid segmentId, CancellationToken ct = default)
    {
        await using var db = new DownloaderDbContext(_options);
        var segment = await db.Segments.SingleAsync(x => x.Id == segmentId, ct);
        // The status changes whatever it was before. The range and progress are kept, and the gate
        // is not taken.
        segment.Status = StoredSegmentStatus.Pending.ToString();
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Updates torrent-specific progress and peer metrics.</summary>
    public async Task UpdateTorrentProgressAsync(Guid id, long downloadedBytes, long uploadedBytes, long? totalBytes, int seeds, int leechers, CancellationToken ct = default)
    {
        await using var db = new DownloaderDbContext(_options);
        var item = await db.Downloads.SingleOrDefaultAsync(x => x.Id == id, ct);
        if (item is not null)
        {
            item.DownloadedBytes = downloadedBytes;
            item.UploadedBytes = uploadedBytes;
            // A null or non-positive total keeps the stored TotalBytes. Every other field here is
            // always overwritten.
            if (totalBytes.HasValue && totalBytes.Value > 0)
            {
                item.TotalBytes = totalBytes.Value;
            }
            item.SeedersCount = seeds;
            item.LeechersCount = leechers;
            await db.SaveChangesAsync(ct);
        }
    }

    /// <summary>Updates torrent metadata obtained from a magnet link or info dictionary.</summary>
    public async Task UpdateTorrentMetadataAsync(Guid id, string infoHash, string magnetUri, CancellationToken ct = default)
    {
        await using var db = new DownloaderDbContext(_options);
        var item = await db.Downloads.SingleOrDefaultAsync(x => x.Id == id, ct);
        if (item is not null)
        {
            // An unknown id is ignored. Otherwise the item is flagged as a torrent and both values
            // are stored as given.
            item.IsTorrent = true;
            item.TorrentInfoHash = infoHash;
            item.TorrentMagnetUri = magnetUri;
            await db.SaveChangesAsync(ct);
        }
    }
}
