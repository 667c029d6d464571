using LanmeTro.Downloader.Core;

namespace LanmeTro.Downloader.Tests.Core;

public class CategoryRuleEngineTests
{
    [Fact]
    public void ResolveFolderForFile_uses_the_category_path_and_the_domain_subfolder()
    {
        var videos = Path.Combine(Path.GetTempPath(), "lanmetro-videos");
        var settings = new DownloaderSettings
        {
            CategoryPaths = new(StringComparer.OrdinalIgnoreCase) { ["Video"] = videos },
            SubfolderOrganization = SubfolderOrganizationMode.ByDomain
        };

        Assert.Equal("Video", CategoryRuleEngine.ResolveCategory("clip.MKV", settings.CategoryExtensionRules));
        Assert.Equal(Path.Combine(videos, "cdn.example.com_8443"),
            CategoryRuleEngine.ResolveFolderForFile("clip.mkv", new Uri("https://CDN.example.com:8443/clip.mkv"), settings));
        Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "Music"),
            CategoryRuleEngine.ResolveFolderForFile("song.flac", null, settings));
    }

    [Theory]
    [InlineData("setup.exe", null, "Programs")]
    [InlineData("README", null, "Compressed")]
    [InlineData("data.unknownext", null, "Compressed")]
    [InlineData("show.mkv", "mkv:Anime", "Anime")]
    public void ResolveCategory_applies_custom_rules_before_the_built_in_table(string fileName, string? rules, string expected) =>
        Assert.Equal(expected, CategoryRuleEngine.ResolveCategory(fileName, CategoryRuleEngine.ParseRulesText(rules)));

    [Fact]
    public void A_rule_to_an_absolute_folder_is_used_as_the_folder()
    {
        var papers = Path.Combine(Path.GetTempPath(), "lanmetro-papers");
        var settings = new DownloaderSettings { CategoryExtensionRules = CategoryRuleEngine.ParseRulesText("pdf:" + papers) };

        Assert.Equal(papers, CategoryRuleEngine.ResolveFolderForFile("paper.pdf", null, settings));
    }

    [Fact]
    public void Rules_text_parses_skips_bad_segments_and_formats_back()
    {
        var rules = CategoryRuleEngine.ParseRulesText(".PDF, docx : Papers; mp4:Video\nbroken; :Nothing; zip:");

        Assert.Equal(new Dictionary<string, string> { ["pdf"] = "Papers", ["docx"] = "Papers", ["mp4"] = "Video" }, rules);
        Assert.Equal("pdf,docx:Papers; mp4:Video", CategoryRuleEngine.FormatRulesText(rules));
        Assert.Equal("Music", CategoryRuleEngine.ParseRulesText(CategoryRuleEngine.FormatRulesText(null))["flac"]);
    }
}
