using LanmeTro.Downloader.Core;

namespace LanmeTro.Downloader.Tests.Core;

public class Ef2TransferListAndMetalinkTests
{
    private static readonly Ef2TransferItem[] Items =
    [
        new("https://files.example/a.zip", "https://files.example/", "Agent/1.0", "first"),
        new("http://mirror.example/b.iso"),
        new("  ")
    ];

    [Fact]
    public void Ef2_export_imports_back_to_the_same_transfers()
    {
        var ef2 = Ef2TransferListSerializer.SerializeEf2(Items);

        Assert.Equal(Items[..2], Ef2TransferListSerializer.Parse(ef2.Replace("\n", "\r\n")));
        Assert.Equal(["https://files.example/a.zip", "http://mirror.example/b.iso"], Ef2TransferListSerializer.SerializeTextList(Items).Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
    }

    [Fact]
    public void Ef2_parse_takes_bare_links_and_drops_blocks_without_an_http_link()
    {
        var list = Ef2TransferListSerializer.Parse("https://a.example/1.bin\nftp://a.example/2.bin\n<\nnot a url\nreferer: x\n>\n<\nhttps://a.example/3.bin\nDESCRIPTION: third\n>\n");

        Assert.Equal([new Ef2TransferItem("https://a.example/1.bin"), new Ef2TransferItem("https://a.example/3.bin", Description: "third")], list);
        Assert.Empty(Ef2TransferListSerializer.Parse(null));
    }

    [Fact]
    public void Metalink_files_get_mirrors_by_priority_and_the_preferred_hash()
    {
        const string xml = """
            <metalink xmlns="urn:ietf:params:xml:ns:metalink">
              <file name="../tool.zip">
                <size>2048</size>
                <description> The tool </description>
                <hash type="md5">aa</hash>
                <hash type="sha-256">bb</hash>
                <url priority="2">https://two.example/tool.zip</url>
                <url priority="1">https://one.example/tool.zip</url>
                <url>ftp://old.example/tool.zip</url>
                <url>https://last.example/tool.zip</url>
              </file>
              <file name="doc.pdf"><hash type="md5">cc</hash><url>https://d.example/doc.pdf</url></file>
              <file name="nolinks.bin"><url>ftp://x.example/n.bin</url></file>
            </metalink>
            """;

        var files = MetalinkParser.Parse(xml);

        Assert.Equal(2, files.Count);
        var tool = files[0];
        Assert.Equal(("tool.zip", 2048L, "bb", "SHA-256", "The tool"), (tool.FileName, tool.Size, tool.ExpectedHashHex, tool.HashAlgorithm, tool.Description));
        Assert.Equal(["one.example", "two.example", "last.example"], tool.MirrorUris.Select(u => u.Host));
        Assert.Equal(("cc", "MD5", (long?)null), (files[1].ExpectedHashHex, files[1].HashAlgorithm, files[1].Size));
    }
}
