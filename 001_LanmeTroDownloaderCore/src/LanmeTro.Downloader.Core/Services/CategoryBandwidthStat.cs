namespace LanmeTro.Downloader.Core;

/// <summary>
/// Statistical result record representing the load distribution of a category.
/// Provides file count details and the bytes footprint of the category.
/// </summary>
/// <param name="Category">The name label of the category.</param>
/// <param name="FileCount">Aggregated total number of files in this category.</param>
/// <param name="TotalBytes">Aggregated total bytes consumed from this category.</param>
/// <param name="PercentageOfTotal">The proportion of consumed bytes relative to all categories combined.</param>
public sealed record CategoryBandwidthStat(
    string Category,
    int FileCount,
    long TotalBytes,
    double PercentageOfTotal);
