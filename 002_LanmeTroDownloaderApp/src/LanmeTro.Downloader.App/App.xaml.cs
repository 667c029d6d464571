using System.Windows;

namespace LanmeTro.Downloader.App;

public partial class App : Application
{
}
