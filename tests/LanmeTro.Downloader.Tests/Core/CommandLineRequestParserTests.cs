using LanmeTro.Downloader.Core;

namespace LanmeTro.Downloader.Tests.Core;

public class CommandLineRequestParserTests
{
    private const string Magnet = "magnet:?xt=urn:btih:0123456789abcdef0123456789abcdef01234567&dn=Ubuntu";

    [Fact]
    public void ParseArguments_reads_every_option_of_the_process_arguments()
    {
        var result = CommandLineRequestParser.ParseArguments(["/D", "https://files.example/a b.zip", "/p", @"C:\Down loads\", "/f", "renamed.zip", "/q", "/a", "/s"]);

        Assert.True(result.Success, string.Join("; ", result.Errors));
        Assert.Equal(new CommandLineRequest("https://files.example/a%20b.zip", @"C:\Down loads\", "renamed.zip", true, true, true), result.Request);
    }

    [Theory]
    [InlineData("https://files.example/a.zip", "https://files.example/a.zip")]
    [InlineData("\"https://files.example/a.zip\"", "https://files.example/a.zip")]
    [InlineData(Magnet, Magnet)]
    [InlineData("/d \"" + Magnet + "\"", Magnet)]
    public void A_bare_url_or_magnet_is_a_request_of_its_own(string commandLine, string url)
    {
        var result = CommandLineRequestParser.Parse(commandLine);

        Assert.True(result.Success, string.Join("; ", result.Errors));
        Assert.Equal((url, (string?)null, (string?)null, false, false), (result.Request!.Url, result.Request.Path, result.Request.Filename, result.Request.AddToQueue, result.Request.StartQueue));
    }

    [Theory]
    [InlineData(" ", "Command line is empty.")]
    [InlineData("/d https://a.example/x.zip", "The value for '/d' must be enclosed in double quotes.")]
    [InlineData("/d \"\"", "The value for '/d' cannot be empty.")]
    [InlineData("/d", "Option '/d' requires a quoted value.")]
    [InlineData("/p \"C:\\dl\" /q", "Required option /d \"URL\" is missing.")]
    [InlineData("/d \"https://a.example/x.zip\" /x", "Unknown option '/x'.")]
    [InlineData("/d \"https://a.example/x.zip\" /q /q", "Option '/q' was specified more than once.")]
    [InlineData("stray /d \"https://a.example/x.zip\"", "Unexpected argument 'stray'.")]
    [InlineData("/d \"ftp://a.example/x.zip\"", "The /d value must be an absolute HTTP or HTTPS URL")]
    [InlineData("/d \"https://www.netflix.com/watch/1\"", "Netflix")]
    [InlineData("/d \"https://a.example/x.zip\" /f \"sub\\x.zip\"", "The /f value must be a filename, not a path")]
    [InlineData("/d \"https://a.example/x.zip\" /p \"C:\\a|b\"", "The /p value contains invalid path characters.")]
    [InlineData("/d \"https://a.example/x.zip", "a double quote was not closed.")]
    [InlineData("/d \"https://a.example/x.zip\"tail", "non-whitespace text follows a closing quote.")]
    [InlineData("magnet:?xt=urn:btih:nothex", "could not be loaded")]
    public void A_malformed_command_line_is_refused_with_the_reason(string commandLine, string error)
    {
        var result = CommandLineRequestParser.Parse(commandLine);

        Assert.False(result.Success);
        Assert.Null(result.Request);
        Assert.Contains(result.Errors, e => e.Contains(error));
    }
}
