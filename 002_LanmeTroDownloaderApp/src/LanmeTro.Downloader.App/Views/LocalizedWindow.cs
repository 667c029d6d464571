/*
 * Base for the program's dialogs that sets a shared icon, font and text rendering, and keeps
 * FlowDirection in step with LocalizationManager. Because this constructor runs before a derived
 * window's InitializeComponent, the layout direction is already set when the XAML content loads.
 * The subscription to the singleton is dropped on Closed so it does not keep the window alive.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LanmeTro.Downloader.App.Resources;

namespace LanmeTro.Downloader.App.Views;

public class LocalizedWindow : Window
{
    /// <summary>The program's window icon, also used by the main window's tray icon.</summary>
    protected const string IconPackUri = "pack://application:,,,/LanmeTroDownloader;component/Resources/asfartech.ico";

    public LocalizedWindow()
    {
        // Any failure while loading the icon or fonts is ignored, so the window still opens with
        // default visuals.
        try
        {
            Icon = new BitmapImage(new Uri(IconPackUri, UriKind.Absolute));
            // Prefers the application's AppPrimaryFontFamily resource and otherwise builds a
            // fallback font chain from the packaged fonts folder.
            FontFamily = Application.Current?.Resources["AppPrimaryFontFamily"] as FontFamily ??
                         new FontFamily(new Uri("pack://application:,,,/LanmeTroDownloader;component/Resources/Fonts/"), "./#Noto Sans Arabic, Segoe UI Variable Text, Segoe UI");
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Ideal);
            TextOptions.SetTextRenderingMode(this, TextRenderingMode.ClearType);
        }
        catch { }
        ApplyLanguage();
        LocalizationManager.Instance.PropertyChanged += LocalizationChanged;
        Closed += OnClosed;
    }

    private void LocalizationChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null property name means all properties changed, so it also triggers a refresh.
        if (e.PropertyName is nameof(LocalizationManager.FlowDirection) or null)
            ApplyLanguage();
    }

    private void ApplyLanguage()
    {
        FlowDirection = LocalizationManager.Instance.FlowDirection;
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        LocalizationManager.Instance.PropertyChanged -= LocalizationChanged;
        Closed -= OnClosed;
    }
}
