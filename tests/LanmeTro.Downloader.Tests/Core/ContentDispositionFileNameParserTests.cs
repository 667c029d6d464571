using LanmeTro.Downloader.Core;

namespace LanmeTro.Downloader.Tests.Core;

public class ContentDispositionFileNameParserTests
{
    [Theory]
    [InlineData("attachment; filename*=UTF-8''%D8%AA%D9%82%D8%B1%D9%8A%D8%B1.pdf; filename=\"old.pdf\"", "https://files.example/x.bin", "تقرير.pdf")]
    [InlineData("attachment; filename=\"My Report.pdf\"", "https://files.example/x.bin", "My Report.pdf")]
    [InlineData("attachment; filename=plain%20name.zip; size=3", null, "plain name.zip")]
    [InlineData("attachment; filename=\"=?UTF-8?B?2KrZgtix2YrYsS5wZGY=?=\"", null, "تقرير.pdf")]
    [InlineData("attachment; filename=\"../../etc/passwd\"", null, "passwd")]
    [InlineData("attachment; filename=\"a<b>:c?.txt\"", null, "a_b__c_.txt")]
    [InlineData("inline", "https://files.example/dl/from%2Durl.iso?x=1", "from-url.iso")]
    [InlineData(null, "https://files.example/dl/", "fallback.bin")]
    [InlineData(null, null, "fallback.bin")]
    public void ExtractFileName_prefers_the_header_then_the_url_then_the_fallback(string? header, string? url, string expected)
    {
        using var content = new ByteArrayContent([]);
        if (header is not null) content.Headers.TryAddWithoutValidation("Content-Disposition", header);

        var name = ContentDispositionFileNameParser.ExtractFileName(content.Headers, url is null ? null : new Uri(url), "fallback.bin");

        Assert.Equal(expected, name);
    }
}
