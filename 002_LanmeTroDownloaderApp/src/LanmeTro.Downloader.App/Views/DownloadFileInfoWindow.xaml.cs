/*
 * Lets the user review a download's details and choose where to save it. Metadata loads
 * asynchronously after the window has loaded. The dialog closes when the view model raises
 * CloseRequested, succeeding unless its Action is "Cancel". Two pickers rewrite SaveAs: the folder
 * picker swaps only the directory and keeps the file name, while the save dialog replaces the
 * whole path. Both pickers start from the nearest existing ancestor of the current path.
 */
using System.IO;
using System.Windows;
using LanmeTro.Downloader.App.Resources;
using LanmeTro.Downloader.App.ViewModels;
using Microsoft.Win32;

namespace LanmeTro.Downloader.App.Views;

public partial class DownloadFileInfoWindow : LocalizedWindow
{
    private readonly DownloadFileInfoViewModel _viewModel;

    public DownloadFileInfoWindow(DownloadFileInfoViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        viewModel.CloseRequested += CloseDialog;
        Closed += (_, _) => viewModel.CloseRequested -= CloseDialog;
        Loaded += async (_, _) => await viewModel.LoadMetadataAsync();
    }

    private void CloseDialog()
    {
        DialogResult = _viewModel.Action != "Cancel";
    }

    private void PickFolder_Click(object sender, RoutedEventArgs e)
    {
        // Separators are trimmed first, so a SaveAs ending in a slash yields its last folder name
        // instead of an empty name. "download" covers a name that is still blank.
        var fileName = Path.GetFileName(_viewModel.SaveAs.TrimEnd('\\', '/'));
        if (string.IsNullOrWhiteSpace(fileName))
            fileName = "download";

        var dialog = new OpenFolderDialog
        {
            Title = LocalizationManager.Instance["PickFolder"]
        };
        // Walks up the parents until one exists, so C:\a\gone\x.zip tries C:\a\gone and then C:\a.
        // GetDirectoryName returns null above the root, which ends the loop.
        var initialFolder = Path.GetDirectoryName(_viewModel.SaveAs);
        while (!string.IsNullOrWhiteSpace(initialFolder) && !Directory.Exists(initialFolder))
            initialFolder = Path.GetDirectoryName(initialFolder);
        if (!string.IsNullOrWhiteSpace(initialFolder) && Directory.Exists(initialFolder))
            dialog.InitialDirectory = initialFolder;

        if (dialog.ShowDialog(this) == true && !string.IsNullOrWhiteSpace(dialog.FolderName))
        {
            _viewModel.SaveAs = Path.Combine(dialog.FolderName, fileName);
        }
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var initialFolder = Path.GetDirectoryName(_viewModel.SaveAs);
        while (!string.IsNullOrWhiteSpace(initialFolder) && !Directory.Exists(initialFolder))
            initialFolder = Path.GetDirectoryName(initialFolder);

        // OverwritePrompt is off, so choosing an existing file returns without asking for
        // confirmation.
        var dialog = new SaveFileDialog
        {
            FileName = Path.GetFileName(_viewModel.SaveAs),
            InitialDirectory = initialFolder ?? "",
            OverwritePrompt = false
        };
        if (dialog.ShowDialog(this) == true)
        {
            _viewModel.SaveAs = dialog.FileName;
        }
    }
}
