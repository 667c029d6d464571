/*
 * Wraps a grabbed resource item as a selectable list row, copying its fields once in the
 * constructor. Only IsSelected changes afterwards and raises change notifications, and it starts
 * as true.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using LanmeTro.Downloader.Core;

namespace LanmeTro.Downloader.App.ViewModels;

public sealed partial class GrabbedRowViewModel : ObservableObject
{
    [ObservableProperty]
    private bool isSelected = true;

    public GrabbedRowViewModel(GrabbedResourceItem item)
    {
        Uri = item.Uri;
        FileName = item.FileName;
        Category = item.Category;
        Extension = item.Extension;
        SourceTag = item.SourceTag;
    }

    public Uri Uri { get; }

    public string Url => Uri.AbsoluteUri;
    public string FileName { get; }
    public string Category { get; }
    public string Extension { get; }
    public string SourceTag { get; }
}
