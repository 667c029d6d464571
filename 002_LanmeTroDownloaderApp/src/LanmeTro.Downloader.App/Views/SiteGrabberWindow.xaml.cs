/*
 * Site grabber dialog whose result, and therefore its closing, is set by the view model's close
 * request.
 */
using LanmeTro.Downloader.App.ViewModels;

namespace LanmeTro.Downloader.App.Views;

public partial class SiteGrabberWindow : LocalizedWindow
{
    public SiteGrabberWindow(SiteGrabberViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.CloseRequested += result => DialogResult = result;
    }
}
