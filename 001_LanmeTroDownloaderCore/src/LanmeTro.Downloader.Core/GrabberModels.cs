/*
 * Immutable record describing one grabbed resource and exposing its absolute URL.
 */
namespace LanmeTro.Downloader.Core;

public sealed record GrabbedResourceItem(
    Uri Uri,
    string FileName,
    string Category,
    string Extension,
    string SourceTag)
{
    public string Url => Uri.AbsoluteUri;
}
