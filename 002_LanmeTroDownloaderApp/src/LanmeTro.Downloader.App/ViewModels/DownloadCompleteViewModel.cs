/*
 * Backs the finished-download dialog. It copies the item's name, save path and size text once at
 * construction. Its commands open the file, show its folder in Explorer, or bring up the Windows
 * "Open with" chooser. Closing first awaits the supplied callback with the "don't show again"
 * choice, then raises CloseRequested so the view can close.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace LanmeTro.Downloader.App.ViewModels;

public sealed partial class DownloadCompleteViewModel : ObservableObject
{
    private readonly Func<bool, Task> _closed;

    [ObservableProperty]
    private bool dontShowAgain;

    public DownloadCompleteViewModel(DownloadItemViewModel item, Func<bool, Task> closed)
    {
        FileName = item.FileName;
        FilePath = item.SavePath;
        SizeText = item.SizeText;
        _closed = closed;
    }

    public string FileName { get; }
    public string FilePath { get; }
    public string SizeText { get; }
    public event Action? CloseRequested;

    [RelayCommand]
    private void OpenFile()
    {
        // The path is checked again when the command runs, so a file moved or deleted since
        // completion makes this do nothing instead of starting a process.
        if (File.Exists(FilePath))
        {
            Process.Start(new ProcessStartInfo(FilePath) { UseShellExecute = true });
        }
    }

    [RelayCommand]
    private void OpenFolder()
    {
        var folder = Path.GetDirectoryName(FilePath);
        if (folder is not null && Directory.Exists(folder))
        {
            Process.Start(new ProcessStartInfo("explorer.exe", folder) { UseShellExecute = true });
        }
    }

    [RelayCommand]
    private void OpenWith()
    {
        if (File.Exists(FilePath))
        {
            Process.Start(new ProcessStartInfo("rundll32.exe", $"shell32.dll,OpenAs_RunDLL \"{FilePath}\"") { UseShellExecute = true });
        }
    }

    [RelayCommand]
    private async Task CloseAsync()
    {
        // The callback is awaited before CloseRequested fires, so the choice is handled while the
        // dialog is still open; if the callback throws, no close is requested.
        await _closed(DontShowAgain);
        CloseRequested?.Invoke();
    }
}
