using LanmeTro.Downloader.Core;

namespace LanmeTro.Downloader.Tests.Core;

public sealed class SecurityValidatorTests
{
    [Theory]
    [InlineData("https://files.example.org/setup.zip", true)]
    [InlineData("  http://mirror.example.org/a.iso  ", true)]
    [InlineData("ftp://files.example.org/setup.zip", false)]
    [InlineData("file:///etc/passwd", false)]
    [InlineData("/relative/path.zip", false)]
    [InlineData(null, false)]
    public void Only_http_and_https_addresses_pass_the_ingress_filter(string? url, bool allowed)
    {
        Assert.Equal(allowed, IngressPolicyFilter.IsUrlAllowed(url, out var uri, out var reason));
        Assert.Equal(allowed, uri is not null);
        Assert.Null(reason);
    }

    [Theory]
    [InlineData("https://www.netflix.com/watch/80100172", "/watch/*", "https://netflix.com/")]
    [InlineData("https://shahid.mbc.net/en/player/episodes/1", "/*/player/*", "https://shahid.mbc.net/")]
    [InlineData("https://cdn.nflxvideo.net/range/0-1000", "*.nflxvideo.net", "https://nflxvideo.net/")]
    public void Restricted_streaming_media_is_blocked_with_reasons_in_both_languages(string url, string pattern, string alternative)
    {
        Assert.False(IngressPolicyFilter.IsUrlAllowed(url, out var uri, out var reason));

        Assert.Null(uri);
        Assert.Equal(DownloadErrorCode.EthicalPolicyBlocked, reason!.ErrorCode);
        Assert.Equal(new Uri(url).Host, reason.Domain);
        Assert.Equal(pattern, reason.Pattern);
        Assert.Equal(alternative, reason.AlternativeUrl);
        Assert.Contains("official", reason.GetMessage("en"));
        Assert.Contains("الرسمي", reason.GetMessage("ar"));
        Assert.False(SecurityValidator.IsEthicalAndAuthorizedUri(new Uri(url), out var message));
        Assert.Equal(reason.GetMessage(), message);
    }

    [Fact]
    public void Non_media_files_on_a_restricted_platform_stay_allowed()
    {
        Assert.True(IngressPolicyFilter.IsUriAllowed(new Uri("https://about.netflix.com/press/kit.pdf"), out var reason));
        Assert.Null(reason);
        Assert.False(IngressPolicyFilter.IsUriAllowed(new Uri("https://about.netflix.com/title/1.pdf"), out _));
    }

    [Fact]
    public void Family_shield_and_music_switches_decide_their_domains()
    {
        var adult = new Uri("https://www.pornhub.com/video.mp4");
        var music = new Uri("https://open.spotify.com/track/1");
        try
        {
            SecurityValidator.FamilyContentShieldEnabled = true;
            SecurityValidator.BlockMusicPlatformsEnabled = true;
            Assert.False(SecurityValidator.CheckEthicalPolicy(adult, out var adultReason));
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
    public void Batch_filtering_keeps_each_allowed_address_once_and_counts_the_rest()
    {
        var allowed = IngressPolicyFilter.FilterBatchUrls(
            new[] { "https://a.example.org/1.zip", "https://a.example.org/1.zip", "https://www.netflix.com/watch/1", "not a url", "https://b.example.org/2.zip" },
            out var rejected).ToList();

        Assert.Equal(new[] { "https://a.example.org/1.zip", "https://b.example.org/2.zip" }, allowed.Select(u => u.AbsoluteUri));
        Assert.Equal(2, rejected);
        Assert.Empty(IngressPolicyFilter.FilterBatchUrls(null, out rejected));
    }

    [Theory]
    [InlineData("\"https://a.example.org/f.zip\"\r\n", "https://a.example.org/f.zip")]
    [InlineData("# from the browser\n<https://a.example.org/f.zip>\nhttps://b.example.org/", "https://a.example.org/f.zip")]
    [InlineData("   ", null)]
    public void Dropped_text_is_read_from_its_first_link_line(string dropped, string? expected)
    {
        Assert.Equal(expected is not null, IngressPolicyFilter.ValidateDroppedUrl(dropped, out var uri, out _));
        Assert.Equal(expected, uri?.AbsoluteUri);
    }

    [Theory]
    [InlineData(@"..\..\Windows\evil.exe", "evil.exe")]
    [InlineData("../../etc/passwd", "passwd")]
    [InlineData("re<po>rt:v1?.pdf", "re_po_rt_v1_.pdf")]
    [InlineData("CON.txt", "_CON.txt")]
    [InlineData("notes. . ", "notes")]
    [InlineData("..", "download.bin")]
    [InlineData("  ", "download.bin")]
    [InlineData(null, "download.bin")]
    public void File_names_are_reduced_to_one_safe_name(string? name, string expected) =>
        Assert.Equal(expected, SecurityValidator.SanitizeFileName(name));

    [Fact]
    public void Long_file_names_are_cut_with_their_extension_kept()
    {
        var name = SecurityValidator.SanitizeFileName(new string('a', 300) + ".tar.gz", "x", 20);
        Assert.Equal(new string('a', 17) + ".gz", name);
        Assert.Equal("example.org_8080", SecurityValidator.SanitizeHostFolderName("example.org:8080"));
    }

    [Fact]
    public void Destinations_stay_inside_their_folder_and_never_collide()
    {
        var folder = Directory.CreateTempSubdirectory("lanmetro-dest-").FullName;
        try
        {
            Assert.Equal(Path.Combine(folder, "a.zip"), SecurityValidator.EnsureSafeDestinationPath(folder, "a.zip"));
            foreach (var escape in new[] { "../a.zip", "sub/../../a.zip", "/etc/a.zip", "" })
            {
                var error = Assert.Throws<DownloaderException>(() => SecurityValidator.EnsureSafeDestinationPath(folder, escape));
                Assert.Equal(DownloadErrorCode.InvalidInput, error.ErrorCode);
            }

            var path = Path.Combine(folder, "a.zip");
            Assert.Equal(path, SecurityValidator.GetUniqueNonCollidingPath(path));
            File.WriteAllText(path, "1");
            File.WriteAllText(Path.Combine(folder, "a (1).zip"), "2");
            Assert.Equal(Path.Combine(folder, "a (2).zip"), SecurityValidator.GetUniqueNonCollidingPath(path));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Theory]
    [InlineData("setup.EXE", true)]
    [InlineData("install.ps1", true)]
    [InlineData("report.pdf", false)]
    [InlineData("archive", false)]
    public void Programs_and_scripts_are_recognized(string path, bool executable) =>
        Assert.Equal(executable, SecurityValidator.IsExecutableOrScriptFile(path));
}
