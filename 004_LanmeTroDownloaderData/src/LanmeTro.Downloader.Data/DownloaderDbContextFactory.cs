using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using System.Linq;

namespace LanmeTro.Downloader.Data;

public sealed class DesignTimeFactory : IDesignTimeDbContextFactory<DownloaderDbContext>
{
    public DownloaderDbContext CreateDbContext(string[] args)
    {
        // Design-time tools work on a throwaway database in the temp folder and never open the
        // user's downloads.db.
        var options = DownloaderDbContextFactory.CreateOptions(Path.Combine(Path.GetTempPath(), "lanmetro-design.db"));
        return new DownloaderDbContext(options);
    }
}

public static class DownloaderDbContextFactory
{
    /// <summary>
    /// The marker file is checked on every access, so every path derived from it follows the file
    /// as it is at that moment.
    /// </summary>
    public static bool IsPortableMode => File.Exists(Path.Combine(AppContext.BaseDirectory, "portable.mode"));

    public static string DefaultDataDirectory => IsPortableMode
        ? Path.Combine(AppContext.BaseDirectory, "PortableData")
        : Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "LanmeTro",
            "Downloader");

    public static string DefaultDatabasePath => Path.Combine(DefaultDataDirectory, "downloads.db");

    public static DbContextOptions<DownloaderDbContext> CreateOptions(string? databasePath = null)
    {
        // A null path falls back to the default; for example, in portable mode this gives the
        // PortableData folder under the program's folder with downloads.db inside it.
        var path = Path.GetFullPath(databasePath ?? DefaultDatabasePath);
        var folder = Path.GetDirectoryName(path)!;
        // Opening a SQLite file in a missing folder fails, so the folder is created first; this
        // does nothing if it already exists.
        Directory.CreateDirectory(folder);

        return new DbContextOptionsBuilder<DownloaderDbContext>()
            .UseSqlite($"Data Source={path};Cache=Shared;Pooling=True")
            .Options;
    }

    public static async Task InitializeAsync(string? databasePath = null, CancellationToken cancellationToken = default)
    {
        var options = CreateOptions(databasePath);
        await using var db = new DownloaderDbContext(options);

        // WAL mode is stored in the database file. The synchronous level is a per-connection
        // setting and is not saved in the file.
        await db.Database.ExecuteSqlRawAsync("PRAGMA journal_mode=WAL;", cancellationToken);
        await db.Database.ExecuteSqlRawAsync("PRAGMA synchronous=FULL;", cancellationToken);
        await db.Database.MigrateAsync(cancellationToken);

        await EnsureTorrentColumnsExistAsync(db, cancellationToken);

        await SeedCategoriesAsync(db, cancellationToken);
        await SeedQueuesAsync(db, cancellationToken);
    }

    private static async Task EnsureTorrentColumnsExistAsync(DownloaderDbContext db, CancellationToken ct)
    {
        // SQLite has no "add column if missing", so each ALTER fails once its column exists. The
        // empty catch ignores that failure, letting this run on every start.
        var sqls = new[]
        {
            "ALTER TABLE Downloads ADD COLUMN IsTorrent INTEGER NOT NULL DEFAULT 0;",
            "ALTER TABLE Downloads ADD COLUMN TorrentInfoHash TEXT;",
            "ALTER TABLE Downloads ADD COLUMN TorrentMagnetUri TEXT;",
            "ALTER TABLE Downloads ADD COLUMN UploadedBytes INTEGER NOT NULL DEFAULT 0;",
            "ALTER TABLE Downloads ADD COLUMN SeedersCount INTEGER;",
            "ALTER TABLE Downloads ADD COLUMN LeechersCount INTEGER;"
        };

        foreach (var sql in sqls)
        {
            try { await db.Database.ExecuteSqlRawAsync(sql, ct); }
            catch { }
        }
    }

    private static async Task SeedCategoriesAsync(DownloaderDbContext db, CancellationToken ct)
    {
        // Seeding depends only on the table being empty, so if the user deletes every category,
        // the five defaults come back on the next start.
        if (await db.Categories.AnyAsync(ct))
            return;

        var defaults = new[] { "Compressed", "Documents", "Music", "Programs", "Video" };
        foreach (var name in defaults)
            db.Categories.Add(new CategoryEntity { Id = Guid.NewGuid(), Name = name });

        await db.SaveChangesAsync(ct);
    }

    private static async Task SeedQueuesAsync(DownloaderDbContext db, CancellationToken ct)
    {
        if (await db.Queues.AnyAsync(ct))
            return;

        // The main queue runs up to four downloads at once and the synchronization queue one;
        // Order puts the main queue first.
        db.Queues.AddRange(
            new QueueEntity { Id = Guid.NewGuid(), Name = "Main queue", IsMain = true, MaxSimultaneous = 4, Order = 0 },
            new QueueEntity { Id = Guid.NewGuid(), Name = "Synchronization", IsSync = true, MaxSimultaneous = 1, Order = 1 }
        );

        await db.SaveChangesAsync(ct);
    }
}
