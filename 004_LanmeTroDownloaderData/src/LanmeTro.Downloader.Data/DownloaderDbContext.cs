/*
 * Maps six entity sets to a SQLite-backed model and sets their keys, lookup indexes, required text
 * columns and relations. A download owns its segment rows, and categories can nest under a parent
 * category. Categories, queues and site logins are each kept unique by one column.
 */
using Microsoft.EntityFrameworkCore;

namespace LanmeTro.Downloader.Data;

public sealed class DownloaderDbContext : DbContext
{
    public DownloaderDbContext(DbContextOptions<DownloaderDbContext> options) : base(options) { }

    public DbSet<DownloadItemEntity> Downloads => Set<DownloadItemEntity>();
    public DbSet<DownloadSegmentEntity> Segments => Set<DownloadSegmentEntity>();
    public DbSet<CategoryEntity> Categories => Set<CategoryEntity>();
    public DbSet<QueueEntity> Queues => Set<QueueEntity>();
    public DbSet<SiteLoginEntity> SiteLogins => Set<SiteLoginEntity>();
    public DbSet<GrabberProjectEntity> GrabberProjects => Set<GrabberProjectEntity>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<DownloadItemEntity>(e =>
        {
            e.HasKey(x => x.Id);
            e.HasIndex(x => x.SavePath);
            e.HasIndex(x => x.Status);
            e.Property(x => x.Url).IsRequired();
            e.Property(x => x.SavePath).IsRequired();
            e.Property(x => x.TempFolder).IsRequired();

            // Deleting a download row also deletes all its segment rows through the cascade rule.
            e.HasMany(x => x.Segments)
                .WithOne(x => x.DownloadItem)
                .HasForeignKey(x => x.DownloadItemId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<DownloadSegmentEntity>(e =>
        {
            e.HasKey(x => x.Id);
            // No two segments of the same download may have the same start and end bytes; saving
            // such a duplicate fails when SaveChanges runs.
            e.HasIndex(x => new { x.DownloadItemId, x.StartByte, x.EndByte }).IsUnique();
            e.Property(x => x.TempFilePath).IsRequired();
        });

        modelBuilder.Entity<CategoryEntity>(e =>
        {
            e.HasKey(x => x.Id);
            e.HasIndex(x => x.Name).IsUnique();
            // A category with child categories cannot be deleted until the children are removed or
            // moved. WithMany() has no navigation, so a parent holds no list of its children.
            e.HasOne(x => x.Parent)
                .WithMany()
                .HasForeignKey(x => x.ParentId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<QueueEntity>(e =>
        {
            e.HasKey(x => x.Id);
            e.HasIndex(x => x.Name).IsUnique();
        });

        modelBuilder.Entity<SiteLoginEntity>(e =>
        {
            e.HasKey(x => x.Id);
            // Only one login row may exist for each site pattern.
            e.HasIndex(x => x.SitePattern).IsUnique();
        });

        modelBuilder.Entity<GrabberProjectEntity>(e =>
        {
            e.HasKey(x => x.Id);
            // Unlike category and queue names, project names are indexed but not unique, so two
            // projects may share a name.
            e.HasIndex(x => x.Name);
        });
    }
}
