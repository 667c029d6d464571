using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.EntityFrameworkCore;
using System.Windows;
using WF = System.Windows.Forms;
using LanmeTro.Downloader.App.Services;
using LanmeTro.Downloader.App.Resources;
using LanmeTro.Downloader.Core;
using LanmeTro.Downloader.Core.AI;
using LanmeTro.Downloader.Core.Metadata;
using LanmeTro.Downloader.Core.Scheduling;
using LanmeTro.Downloader.Data;

namespace LanmeTro.Downloader.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    [RelayCommand]
    private async Task CleanOrphanedTempFilesAsync()
    {
        await _maintenance.CleanOrphanedTempFilesAsync(_orchestrator);
        _dialogs.ShowMessage(LocalizationManager.Instance["OrphanedTempsCleaned"]);
    }
}
