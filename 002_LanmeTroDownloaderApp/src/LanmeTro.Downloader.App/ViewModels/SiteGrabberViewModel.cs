/*
 * Scans a validated web page through SiteGrabberService and lists the results as selectable rows,
 * keeping only those that match the category filter. Accept copies the selected rows into
 * AcceptedItems and raises CloseRequested(true), while Cancel raises false. The host reads
 * AcceptedItems after the event. The filter applies only at scan time, so changing it shows
 * nothing new until the next scan.
 */
using System.Collections.ObjectModel;
using System.Linq;
using LanmeTro.Downloader.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace LanmeTro.Downloader.App.ViewModels;

public sealed partial class SiteGrabberViewModel : ObservableObject
{
    [ObservableProperty] private string pageUrl = "https://downloads.example";
    [ObservableProperty] private string selectedCategoryFilter = "All";
    [ObservableProperty] private bool startImmediately;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string statusMessage = "Enter a webpage URL and click Scan Page to discover media, archives, and documents.";

    public ObservableCollection<GrabbedRowViewModel> DiscoveredItems { get; } = new();
    public IReadOnlyList<string> CategoryFilters { get; } = new[] { "All", "Video", "Music", "Compressed", "Documents", "Images", "Web Pages" };
    public IReadOnlyList<GrabbedRowViewModel> AcceptedItems { get; private set; } = Array.Empty<GrabbedRowViewModel>();
    public event Action<bool>? CloseRequested;

    [RelayCommand]
    private async Task ScanPageAsync()
    {
        // A rejected URL returns before IsBusy is set, so the view never enters the busy state.
        if (!SecurityValidator.IsSafeHttpUri(PageUrl, out var uri))
        {
            StatusMessage = "Please enter a valid HTTP or HTTPS webpage URL.";
            return;
        }

        IsBusy = true;
        StatusMessage = $"Scanning {uri.Host}...";
        try
        {
            // A new service is created and disposed for each scan.
            using var service = new SiteGrabberService();
            var results = await service.GrabPageAsync(uri);
            // The list is cleared only after the grab succeeds, so a failed scan keeps the earlier
            // results on screen.
            DiscoveredItems.Clear();
            foreach (var item in results)
            {
                // "All" is matched case-sensitively against the filter, while item categories are
                // compared ignoring case.
                if (SelectedCategoryFilter == "All" || item.Category.Equals(SelectedCategoryFilter, StringComparison.OrdinalIgnoreCase))
                {
                    DiscoveredItems.Add(new GrabbedRowViewModel(item));
                }
            }

            StatusMessage = $"Discovered {DiscoveredItems.Count} downloadable resource(s) on {uri.Host}.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Scan error: {ex.Message}";
        }
        finally
        {
            // Runs after errors too, so a failed scan still re-enables the view.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void SelectAll()
    {
        foreach (var row in DiscoveredItems) row.IsSelected = true;
    }

    [RelayCommand]
    private void ClearSelection()
    {
        foreach (var row in DiscoveredItems) row.IsSelected = false;
    }

    [RelayCommand]
    private void Accept()
    {
        // ToList takes a snapshot, so toggling rows afterwards does not change AcceptedItems.
        var selected = DiscoveredItems.Where(x => x.IsSelected).ToList();
        if (selected.Count == 0)
        {
            StatusMessage = "Select at least one resource to add to the download queue.";
            return;
        }

        AcceptedItems = selected;
        // AcceptedItems is set even if no handler is attached. In that case nothing closes.
        CloseRequested?.Invoke(true);
    }

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(false);
}
