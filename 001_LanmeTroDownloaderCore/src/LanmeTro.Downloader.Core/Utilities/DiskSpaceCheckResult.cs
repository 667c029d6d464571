/*
 * Holds a free-space check result; IsSufficient and TargetDriveFreeBytes repeat HasEnoughSpace and
 * AvailableFreeBytes.
 */
namespace LanmeTro.Downloader.Core;

public sealed record DiskSpaceCheckResult(bool HasEnoughSpace, long AvailableFreeBytes, long RequiredBytes, string? DriveName, string? ErrorMessage)
{
    public bool IsSufficient => HasEnoughSpace;
    public long TargetDriveFreeBytes => AvailableFreeBytes;
}
