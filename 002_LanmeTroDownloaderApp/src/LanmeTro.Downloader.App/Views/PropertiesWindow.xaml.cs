/*
 * Shows a properties view by making the supplied view model the window's data context.
 */
using LanmeTro.Downloader.App.ViewModels;

namespace LanmeTro.Downloader.App.Views;

public partial class PropertiesWindow : LocalizedWindow
{
    public PropertiesWindow(PropertiesViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
