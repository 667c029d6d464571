using LanmeTro.Downloader.Core;

namespace LanmeTro.Downloader.Tests.Core;

public class FileSignatureInspectorTests
{
    [Fact]
    public async Task InspectFileAsync_flags_an_executable_behind_a_document_extension()
    {
        var path = Path.Combine(Path.GetTempPath(), $"lanmetro-{Guid.NewGuid():N}-invoice.pdf");
        File.WriteAllBytes(path, [0x4D, 0x5A, 0x90, 0x00, 0x03]);
        try
        {
            var report = await FileSignatureInspector.InspectFileAsync(path);

            Assert.Equal(("Windows Executable (PE/MZ)", true, true), (report.DetectedFormat, report.IsExecutablePayload, report.IsSpoofedExtension));
            Assert.Contains("'.pdf'", report.SecurityWarning);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Theory]
    [InlineData("4D5A9000", 0, ".EXE", "Windows Executable (PE/MZ)", true)]
    [InlineData("7F454C46", 0, "", "Linux ELF Binary", true)]
    [InlineData("25504446", 0, ".pdf", "PDF Document", false)]
    [InlineData("504B0304", 0, ".docx", "ZIP-Based Package (DOCX)", false)]
    [InlineData("504B0304", 0, ".zip", "ZIP Archive", false)]
    [InlineData("377ABCAF271C", 0, ".7z", "7-Zip Archive", false)]
    [InlineData("526172211A07", 0, ".rar", "RAR Archive", false)]
    [InlineData("1F8B0800", 0, ".gz", "GZIP Compressed File", false)]
    [InlineData("7573746172", 257, ".tar", "POSIX TAR Archive", false)]
    [InlineData("4344303031", 32769, ".iso", "ISO-9660 Disc Image", false)]
    [InlineData("89504E47", 0, ".png", "PNG Image", false)]
    [InlineData("FFD8FFE0", 0, ".jpg", "JPEG Image", false)]
    [InlineData("6674797069736F6D", 4, ".mp4", "MP4 Media Container", false)]
    [InlineData("0102", 0, ".bin", "Unknown / Small File", false)]
    [InlineData("01020304", 0, ".bin", "Binary / Data File", false)]
    public void InspectHeaderBytes_recognises_the_magic_bytes(string hex, int offset, string extension, string format, bool executable)
    {
        var magic = Convert.FromHexString(hex);
        var header = new byte[offset + magic.Length];
        magic.CopyTo(header, offset);

        var report = FileSignatureInspector.InspectHeaderBytes(header, "file" + extension);

        Assert.Equal((format, executable, false), (report.DetectedFormat, report.IsExecutableBinary, report.IsExtensionMismatch));
    }
}
