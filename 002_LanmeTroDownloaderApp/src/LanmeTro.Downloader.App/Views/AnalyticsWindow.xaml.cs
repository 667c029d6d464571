/*
 * Binds the analytics window to the supplied view model and holds no further logic.
 */
using LanmeTro.Downloader.App.ViewModels;

namespace LanmeTro.Downloader.App.Views;

public partial class AnalyticsWindow : LocalizedWindow
{
    public AnalyticsWindow(AnalyticsViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
