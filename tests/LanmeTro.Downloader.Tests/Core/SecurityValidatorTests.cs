using LanmeTro.Downloader.Core;

namespace LanmeTro.Downloader.Tests.Core;

public sealed class SecurityValidatorTests
{
    [Fact]
    public void Non_media_files_on_a_restricted_platform_stay_allowed()
    {
        Assert.True(IngressPolicyFilter.IsUriAllowed(new Uri("https://about.netflix.com/press/kit.pdf"), out var reason));
        Assert.Null(reason);
        Assert.False(IngressPolicyFilter.IsUriAllowed(new Uri("https://about.netflix.com/title/1.pdf"), out _));
    }

    [Fact]
    public void Destinations_that_leave_their_folder_are_refused()
    {
        var error = Assert.Throws<DownloaderException>(() => SecurityValidator.EnsureSafeDestinationPath(Path.GetTempPath(), "../a.zip"));
        Assert.Equal(DownloadErrorCode.InvalidInput, error.ErrorCode);
    }
}
