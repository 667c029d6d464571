/*
 * Checks the URL and path policies: the ingress filter's decisions for different paths on a
 * restricted platform, the switches that block adult and music domains, and the refusal of
 * destinations that leave their folder.
 */
using LanmeTro.Downloader.Core;

namespace LanmeTro.Downloader.Tests.Core;

public sealed class SecurityValidatorTests
{
    [Fact]
    public void Non_media_files_on_a_restricted_platform_stay_allowed()
    {
        // On the same host a press-kit PDF passes with no reason while a title path is refused, so
        // the decision depends on the path and not only on the host.
        Assert.True(IngressPolicyFilter.IsUriAllowed(new Uri("https://about.netflix.com/press/kit.pdf"), out var reason));
        Assert.Null(reason);
        Assert.False(IngressPolicyFilter.IsUriAllowed(new Uri("https://about.netflix.com/title/1.pdf"), out _));
    }

    [Fact]
    public void Family_shield_and_music_switches_decide_their_domains()
    {
        var adult = new Uri("https://www.pornhub.com/video.mp4");
        var music = new Uri("https://open.spotify.com/track/1");
        // The switches are static and shared by all tests, so the finally block puts both back to
        // true even when an assertion fails.
        try
        {
            SecurityValidator.FamilyContentShieldEnabled = true;
            SecurityValidator.BlockMusicPlatformsEnabled = true;
            Assert.False(SecurityValidator.CheckEthicalPolicy(adult, out var adultReason));
            // The reason carries the matched wildcard pattern, and for the music domain an
            // alternative URL as well.
            Assert.Equal("*porn*", adultReason!.Pattern);
            Assert.False(SecurityValidator.CheckEthicalPolicy(music, out var musicReason));
            Assert.Equal(("*.spotify.com", "https://spotify.com/"), (musicReason!.Pattern, musicReason.AlternativeUrl));

            SecurityValidator.FamilyContentShieldEnabled = false;
            SecurityValidator.BlockMusicPlatformsEnabled = false;
            Assert.True(SecurityValidator.CheckEthicalPolicy(adult, out _));
            Assert.True(SecurityValidator.CheckEthicalPolicy(music, out _));
        }
        finally
        {
            SecurityValidator.FamilyContentShieldEnabled = true;
            SecurityValidator.BlockMusicPlatformsEnabled = true;
        }
    }

    [Fact]
    public void Destinations_that_leave_their_folder_are_refused()
    {
        // The ../ name resolves outside the temp folder, so it is refused with InvalidInput.
        var error = Assert.Throws<DownloaderException>(() => SecurityValidator.EnsureSafeDestinationPath(Path.GetTempPath(), "../a.zip"));
        Assert.Equal(DownloadErrorCode.InvalidInput, error.ErrorCode);
    }
}
