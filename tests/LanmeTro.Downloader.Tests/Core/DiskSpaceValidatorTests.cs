using LanmeTro.Downloader.Core;

namespace LanmeTro.Downloader.Tests.Core;

public class DiskSpaceValidatorTests
{
    private static readonly string Target = Path.Combine(Path.GetTempPath(), "lanmetro-space", "file.bin");

    [Fact]
    public void CheckDownloadDiskSpace_passes_what_fits_and_refuses_what_does_not()
    {
        var fits = DiskSpaceValidator.CheckDownloadDiskSpace(Target, 1024, Path.GetTempPath(), false, 32L * 1024 * 1024);
        var tooBig = DiskSpaceValidator.CheckDownloadDiskSpace(Target, long.MaxValue / 4, Path.GetTempPath(), false, 32L * 1024 * 1024);

        Assert.True(fits.IsSufficient);
        Assert.Equal(1024 + 32L * 1024 * 1024, fits.RequiredBytes);
        Assert.False(tooBig.IsSufficient);
        Assert.Contains("Insufficient disk space", tooBig.ErrorMessage);
    }

    [Fact]
    public void EnsureSufficientDiskSpace_throws_a_tagged_io_error()
    {
        var error = Assert.Throws<IOException>(() => DiskSpaceValidator.EnsureSufficientDiskSpace(Target, long.MaxValue / 4));

        Assert.Equal(DownloadErrorCode.InsufficientDiskSpace, error.GetErrorCode());
    }

    [Fact]
    public void Drive_summary_for_the_destination()
    {
        Assert.StartsWith($"Selected Drive ({Path.GetPathRoot(Path.GetTempPath())}) — Available Free Space: ", DiskSpaceValidator.GetDriveFreeSpaceSummary(Target, false));
        Assert.Equal("", DiskSpaceValidator.GetDriveFreeSpaceSummary(" ", false));
    }
}
