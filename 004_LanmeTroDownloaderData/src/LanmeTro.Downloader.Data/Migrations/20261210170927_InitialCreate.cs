/*
 * Creates the initial SQLite schema through Entity Framework Core. Up creates six tables:
 * Categories, Downloads, GrabberProjects, Queues, SiteLogins and Segments, then adds their
 * indexes. Down drops the same six tables. Guid and DateTimeOffset columns are stored as TEXT, and
 * bool columns as INTEGER. Segments is the only table with a foreign key to another table, and
 * Categories references itself.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace LanmeTro.Downloader.Data.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Categories form a tree through the nullable ParentId; a null value marks a top-level
            // category. Extensions is required text, while DefaultFolder and Icon may be null.
            migrationBuilder.CreateTable(
                name: "Categories",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    ParentId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Extensions = table.Column<string>(type: "TEXT", nullable: false),
                    DefaultFolder = table.Column<string>(type: "TEXT", nullable: true),
                    Icon = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Categories", x => x.Id);
                    // Restrict means the database refuses to delete a category that still has
                    // child categories pointing at it.
                    table.ForeignKey(
                        name: "FK_Categories_Categories_ParentId",
                        column: x => x.ParentId,
                        principalTable: "Categories",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // One row per download. TotalBytes is nullable so an unknown size can be stored, while
            // DownloadedBytes always has a value. Status is TEXT, and the torrent columns share
            // this table, marked by IsTorrent.
            migrationBuilder.CreateTable(
                name: "Downloads",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Url = table.Column<string>(type: "TEXT", nullable: false),
                    Referer = table.Column<string>(type: "TEXT", nullable: true),
                    UserAgent = table.Column<string>(type: "TEXT", nullable: true),
                    SavePath = table.Column<string>(type: "TEXT", nullable: false),
                    TempFolder = table.Column<string>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    Category = table.Column<string>(type: "TEXT", nullable: false),
                    QueueName = table.Column<string>(type: "TEXT", nullable: false),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    TotalBytes = table.Column<long>(type: "INTEGER", nullable: true),
                    DownloadedBytes = table.Column<long>(type: "INTEGER", nullable: false),
                    ResumeCapability = table.Column<bool>(type: "INTEGER", nullable: false),
                    MaxConnections = table.Column<int>(type: "INTEGER", nullable: false),
                    SpeedLimitKbps = table.Column<int>(type: "INTEGER", nullable: true),
                    QueueOrder = table.Column<int>(type: "INTEGER", nullable: false),
                    ETag = table.Column<string>(type: "TEXT", nullable: true),
                    LastModified = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    ErrorMessage = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    CompletedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    IsTorrent = table.Column<bool>(type: "INTEGER", nullable: false),
                    TorrentInfoHash = table.Column<string>(type: "TEXT", nullable: true),
                    TorrentMagnetUri = table.Column<string>(type: "TEXT", nullable: true),
                    UploadedBytes = table.Column<long>(type: "INTEGER", nullable: false),
                    SeedersCount = table.Column<int>(type: "INTEGER", nullable: true),
                    LeechersCount = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    // Only a primary key: Category and QueueName are plain text with no foreign
                    // key, so the database does not check them against Categories or Queues.
                    table.PrimaryKey("PK_Downloads", x => x.Id);
                });

            // A grabber project keeps its settings in one JSON text column, SettingsJson.
            migrationBuilder.CreateTable(
                name: "GrabberProjects",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    StartUrl = table.Column<string>(type: "TEXT", nullable: false),
                    SettingsJson = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_GrabberProjects", x => x.Id);
                });

            // Queues hold an explicit Order column and a nullable ScheduleJson. A queue may have
            // no PostAction.
            migrationBuilder.CreateTable(
                name: "Queues",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    IsMain = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsSync = table.Column<bool>(type: "INTEGER", nullable: false),
                    MaxSimultaneous = table.Column<int>(type: "INTEGER", nullable: false),
                    ScheduleJson = table.Column<string>(type: "TEXT", nullable: true),
                    PostAction = table.Column<string>(type: "TEXT", nullable: true),
                    Order = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Queues", x => x.Id);
                });

            // One stored login per site pattern (see the unique index below). The password column
            // holds text named EncryptedPassword.
            migrationBuilder.CreateTable(
                name: "SiteLogins",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    SitePattern = table.Column<string>(type: "TEXT", nullable: false),
                    Username = table.Column<string>(type: "TEXT", nullable: false),
                    EncryptedPassword = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SiteLogins", x => x.Id);
                });

            // Segments are byte ranges of one download. Each has its own temporary file, a count
            // of downloaded bytes and a status stored as TEXT.
            migrationBuilder.CreateTable(
                name: "Segments",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    DownloadItemId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Index = table.Column<int>(type: "INTEGER", nullable: false),
                    StartByte = table.Column<long>(type: "INTEGER", nullable: false),
                    EndByte = table.Column<long>(type: "INTEGER", nullable: false),
                    DownloadedBytes = table.Column<long>(type: "INTEGER", nullable: false),
                    TempFilePath = table.Column<string>(type: "TEXT", nullable: false),
                    Status = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Segments", x => x.Id);
                    // Cascade: deleting a download row also deletes all of its segment rows.
                    table.ForeignKey(
                        name: "FK_Segments_Downloads_DownloadItemId",
                        column: x => x.DownloadItemId,
                        principalTable: "Downloads",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Unique, so inserting a second category with an existing name fails.
            migrationBuilder.CreateIndex(
                name: "IX_Categories_Name",
                table: "Categories",
                column: "Name",
                unique: true);

            // Supports finding the children of a category through ParentId.
            migrationBuilder.CreateIndex(
                name: "IX_Categories_ParentId",
                table: "Categories",
                column: "ParentId");

            // Non-unique: several download rows may share a SavePath.
            migrationBuilder.CreateIndex(
                name: "IX_Downloads_SavePath",
                table: "Downloads",
                column: "SavePath");

            migrationBuilder.CreateIndex(
                name: "IX_Downloads_Status",
                table: "Downloads",
                column: "Status");

            // Not unique, so two grabber projects may have the same name.
            migrationBuilder.CreateIndex(
                name: "IX_GrabberProjects_Name",
                table: "GrabberProjects",
                column: "Name");

            // Unique queue names; downloads refer to their queue by this name in QueueName.
            migrationBuilder.CreateIndex(
                name: "IX_Queues_Name",
                table: "Queues",
                column: "Name",
                unique: true);

            // Unique per download and byte range, so the same StartByte and EndByte pair cannot be
            // stored twice for one download. Because it leads with DownloadItemId, it also serves
            // lookups of a download's segments.
            migrationBuilder.CreateIndex(
                name: "IX_Segments_DownloadItemId_StartByte_EndByte",
                table: "Segments",
                columns: new[] { "DownloadItemId", "StartByte", "EndByte" },
                unique: true);

            // Unique, so a second login row for the same site pattern is rejected.
            migrationBuilder.CreateIndex(
                name: "IX_SiteLogins_SitePattern",
                table: "SiteLogins",
                column: "SitePattern",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Categories only references itself, so it can be dropped first.
            migrationBuilder.DropTable(
                name: "Categories");

            migrationBuilder.DropTable(
                name: "GrabberProjects");

            migrationBuilder.DropTable(
                name: "Queues");

            // Segments is dropped before Downloads because its foreign key points at Downloads.
            migrationBuilder.DropTable(
                name: "Segments");

            migrationBuilder.DropTable(
                name: "SiteLogins");

            // Dropped last, after Segments, the only table that references it.
            migrationBuilder.DropTable(
                name: "Downloads");
        }
    }
}
