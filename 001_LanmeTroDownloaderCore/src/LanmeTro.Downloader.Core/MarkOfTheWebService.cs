using System.Text;

namespace LanmeTro.Downloader.Core;

/// <summary>
/// Writes the Windows Mark-of-the-Web (the <c>Zone.Identifier</c> alternate data stream) on downloaded files,
/// so that Windows warns before opening them. Elsewhere there is no such stream and nothing is written.
/// </summary>
public static class MarkOfTheWebService
{
    private const string ZoneStreamSuffix = ":Zone.Identifier";

    /// <summary>Marks a saved file as coming from the Internet zone (ZoneId=3), with its source and referrer.</summary>
    public static bool TryApplyMarkOfTheWeb(string filePath, Uri? sourceUri, Uri? referrerUri = null, bool enabled = true)
    {
        if (!enabled || !OperatingSystem.IsWindows() || !File.Exists(filePath))
        {
            return false;
        }

        var zone = new StringBuilder("[ZoneTransfer]\r\nZoneId=3\r\n");
        if (referrerUri is not null)
        {
            zone.Append("ReferrerUrl=").Append(referrerUri.AbsoluteUri).Append("\r\n");
        }

        if (sourceUri is not null)
        {
            zone.Append("HostUrl=").Append(sourceUri.AbsoluteUri).Append("\r\n");
        }

        try
        {
            File.WriteAllText(filePath + ZoneStreamSuffix, zone.ToString(), Encoding.ASCII);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>Copies the archive's zone stream onto a file extracted from it.</summary>
    public static bool TryPropagateMarkOfTheWeb(string sourceArchivePath, string extractedFilePath, bool enabled = true)
    {
        if (!enabled || !OperatingSystem.IsWindows() || !File.Exists(extractedFilePath))
        {
            return false;
        }

        try
        {
            var zone = File.ReadAllText(sourceArchivePath + ZoneStreamSuffix, Encoding.ASCII);
            File.WriteAllText(extractedFilePath + ZoneStreamSuffix, zone, Encoding.ASCII);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return false;
        }
    }
}
