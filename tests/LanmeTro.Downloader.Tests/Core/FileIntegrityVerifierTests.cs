using LanmeTro.Downloader.Core;

namespace LanmeTro.Downloader.Tests.Core;

public sealed class FileIntegrityVerifierTests : IDisposable
{
    private const string AbcSha256 = "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad";
    private const string AbcMd5 = "900150983cd24fb0d6963f7d28e17f72";
    private readonly string _folder = Directory.CreateTempSubdirectory("lanmetro-integrity-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    private string Write(string name, string text)
    {
        var path = Path.Combine(_folder, name);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public async Task Hashes_a_file_and_writes_a_sidecar_that_verifies()
    {
        var path = Write("abc.bin", "abc");
        var report = await FileIntegrityVerifier.ComputeHashesAsync(path);
        Assert.Equal((AbcSha256, AbcMd5, 3L), (report.Sha256Hex, report.Md5Hex, report.FileSizeBytes));
        Assert.StartsWith("ddaf35a193617aba", report.Sha512Hex);

        var sidecar = await FileIntegrityVerifier.WriteSha256SidecarAsync(path);
        Assert.Equal($"{AbcSha256}  abc.bin\n", File.ReadAllText(sidecar));
    }

    [Theory]
    [InlineData(AbcSha256, true)]
    [InlineData(AbcMd5, true)]
    [InlineData("0000000000000000000000000000000000000000000000000000000000000000", false)]
    [InlineData("not-a-hash", false)]
    public async Task VerifyHash_checks_expected_hash(string expected, bool match)
    {
        Assert.Equal(match, await FileIntegrityVerifier.VerifyHashAsync(Write("abc.bin", "abc"), expected));
    }

    [Fact]
    public async Task Manifest_reports_matching_mismatching_and_missing_files()
    {
        Write("good.iso", "abc");
        Write("bad.iso", "abd");
        var manifest = Write("SHA256SUMS", $"# release\n{AbcSha256}  good.iso\n{AbcSha256} *bad.iso\n\n{AbcMd5}  gone.iso\n");

        var report = await FileIntegrityVerifier.VerifyChecksumManifestFileAsync(manifest);

        Assert.Equal(["good.iso", "bad.iso", "gone.iso"], report.Items.Select(x => x.FileName));
        Assert.Equal([true, false, false], report.Items.Select(x => x.IsMatch));
    }
}
