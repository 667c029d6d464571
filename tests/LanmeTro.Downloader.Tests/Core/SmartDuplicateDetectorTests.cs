/*
 * Checks SmartDuplicateDetector against one completed download whose file exists in a temporary
 * folder. It covers matching by URL, by ETag or by file name plus size, and ignoring history
 * entries whose file is gone when asked to. It also builds the organised save folder for each
 * subfolder mode.
 */
using LanmeTro.Downloader.Core;

namespace LanmeTro.Downloader.Tests.Core;

public sealed class SmartDuplicateDetectorTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("lanmetro-dup-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// The history entry's URL has a trailing slash and its ETag has no quotes. Even so, the first
    /// row matches with a fragment added and the second with a quoted ETag. The last row shares the
    /// file name but has another size and ETag, so nothing matches.
    /// </summary>
    [Theory]
    [InlineData("https://files.example/a/setup.zip#top", null, null, "URL")]
    [InlineData("https://mirror.example/other.zip", "\"v1\"", null, "ETag")]
    [InlineData("https://mirror.example/setup.zip", null, 1234L, "FileNameAndSize")]
    [InlineData("https://mirror.example/setup.zip", "\"v2\"", 999L, null)]
    public void CheckForDuplicate_matches_by_etag_url_or_name_and_size(string url, string? etag, long? size, string? reason)
    {
        var saved = Path.Combine(_folder, "setup.zip");
        File.WriteAllText(saved, "x");
        var history = new[] { new CompletedDownloadCandidate("https://files.example/a/setup.zip/", saved, 1234, "v1") };

        // The final true requires the recorded file to still exist; it does here, so the metadata
        // alone decides.
        var result = SmartDuplicateDetector.CheckForDuplicate(new Uri(url), "setup.zip", size, etag, history, true);

        Assert.Equal((reason is not null, reason, reason is null ? null : saved), (result.IsDuplicate, result.MatchReason, result.ExistingFilePath));
    }

    [Fact]
    public void A_completed_download_whose_file_is_gone_is_not_a_duplicate()
    {
        var history = new[] { new CompletedDownloadCandidate("https://files.example/a.zip", Path.Combine(_folder, "gone.zip"), 1, null) };

        Assert.False(SmartDuplicateDetector.CheckForDuplicate(new Uri("https://files.example/a.zip"), "a.zip", null, null, history, true).IsDuplicate);
        // With the existence check turned off, the same entry counts as a duplicate even though
        // its file is missing.
        Assert.True(SmartDuplicateDetector.CheckForDuplicate(new Uri("https://files.example/a.zip"), "a.zip", null, null, history, false).IsDuplicate);
    }

    [Theory]
    [InlineData(SubfolderOrganizationMode.None, "")]
    [InlineData(SubfolderOrganizationMode.ByYearMonth, "2024-03")]
    [InlineData(SubfolderOrganizationMode.ByDomain, "files.example")]
    public void ResolveOrganizedFolder_adds_the_subfolder_of_the_mode(SubfolderOrganizationMode mode, string subfolder) =>
        Assert.Equal(Path.Combine(_folder, subfolder).TrimEnd(Path.DirectorySeparatorChar),
            SmartDuplicateDetector.ResolveOrganizedFolder(_folder, new Uri("https://Files.Example/x.zip"), mode, new DateTime(2024, 3, 9)));

    [Fact]
    public void ResolveOrganizedFolder_requires_a_base_folder()
    {
        // A blank base folder is refused with an error code even when no URL is given.
        var error = Assert.Throws<ArgumentException>(() => SmartDuplicateDetector.ResolveOrganizedFolder(" ", null, SubfolderOrganizationMode.None));
        Assert.Equal(DownloadErrorCode.DuplicateDetectorFolderRequired, error.GetErrorCode());
    }
}
