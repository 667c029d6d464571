/*
 * Accepts dragged links and files and offers quick actions through callbacks. Drag-over feedback
 * and the drop itself both use TryGetDroppedLink, so the copy cursor appears only for payloads
 * that a drop will accept. An accepted drop raises LinkDropped with the link or file path. The
 * window is its own DataContext and raises PropertyChanged for SpeedText and HasActivity so its
 * XAML can bind to them. It derives from Window rather than LocalizedWindow, so on language
 * changes it only swaps its hint text.
 */
using System.Linq;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using LanmeTro.Downloader.App.Resources;

namespace LanmeTro.Downloader.App.Views;

public partial class DropTargetWindow : Window, INotifyPropertyChanged
{
    private bool _hasActivity;
    private string _speedText = "Ready";

    public event Action<string>? LinkDropped;
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Each action may be null, in which case its button does nothing, except Hide, which falls
    /// back to hiding this window.
    /// </summary>
    public Action? OpenCallback { get; set; }
    public Action? PauseAllCallback { get; set; }
    public Action? ToggleSpeedLimiterCallback { get; set; }
    public Action? HideCallback { get; set; }
    public Action? ExitCallback { get; set; }

    public string SpeedText
    {
        get => _speedText;
        set
        {
            if (_speedText == value) return;
            // A null value is stored as an empty string, so the getter never returns null.
            _speedText = value ?? string.Empty;
            OnPropertyChanged();
        }
    }

    public bool HasActivity
    {
        get => _hasActivity;
        set
        {
            if (_hasActivity == value) return;
            _hasActivity = value;
            OnPropertyChanged();
        }
    }

    public DropTargetWindow(
        Action? open = null,
        Action? pauseAll = null,
        Action? toggleSpeedLimiter = null,
        Action? hide = null,
        Action? exit = null)
    {
        InitializeComponent();
        DataContext = this;
        OpenCallback = open;
        PauseAllCallback = pauseAll;
        ToggleSpeedLimiterCallback = toggleSpeedLimiter;
        HideCallback = hide;
        ExitCallback = exit;
        LocalizationManager.Instance.PropertyChanged += OnLanguageChanged;
        Closed += OnWindowClosed;
        RefreshLocalizedHint();
    }

    private void Surface_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState != MouseButtonState.Pressed) return;
        try
        {
            // Lets the user move the window by dragging this surface. An exception is swallowed,
            // so a failed drag simply does nothing.
            DragMove();
        }
        catch (InvalidOperationException)
        {
            // DragMove can throw if called outside of the left-button press context.
        }
        e.Handled = true;
    }

    private void Window_DragEnter(object sender, DragEventArgs e)
    {
        UpdateDragEffect(e);
    }

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        UpdateDragEffect(e);
    }

    private static void UpdateDragEffect(DragEventArgs e)
    {
        // Runs the full extraction on every DragOver, so the cursor matches exactly what Drop
        // would accept.
        e.Effects = TryGetDroppedLink(e.Data, out _)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    private void Window_Drop(object sender, DragEventArgs e)
    {
        if (TryGetDroppedLink(e.Data, out var link))
        {
            LinkDropped?.Invoke(link);
            e.Effects = DragDropEffects.Copy;
        }
        else
        {
            e.Effects = DragDropEffects.None;
        }
        e.Handled = true;
    }

    /// <summary>
    /// Single source of truth for accepted external drag payloads.
    /// Accepts an existing .torrent, .metalink, .meta4 or .ef2 file, a magnet link,
    /// or text/URL data whose first line is an http:// or https:// link.
    /// </summary>
    public static bool TryExtractDroppedTarget(System.Windows.IDataObject data, out string link)
    {
        return TryGetDroppedLink(data, out link);
    }

    private static bool TryGetDroppedLink(System.Windows.IDataObject data, out string link)
    {
        link = string.Empty;

        // Only the first dropped file is considered, and it must exist and end in one of the four
        // extensions, compared case-insensitively. Any other file drop still falls through to the
        // text formats.
        if (data.GetDataPresent(DataFormats.FileDrop, autoConvert: true)
            && data.GetData(DataFormats.FileDrop, autoConvert: true) is string[] files
            && files.Length > 0)
        {
            var file = files[0];
            var isTransferDefinition =
                file.EndsWith(".torrent", StringComparison.OrdinalIgnoreCase)
                || file.EndsWith(".metalink", StringComparison.OrdinalIgnoreCase)
                || file.EndsWith(".meta4", StringComparison.OrdinalIgnoreCase)
                || file.EndsWith(".ef2", StringComparison.OrdinalIgnoreCase);
            if (isTransferDefinition && File.Exists(file))
            {
                link = file;
                return true;
            }
        }

        object? raw = null;
        // Formats are tried in this order, and the first present one that yields non-null data
        // wins. Unicode text is preferred over ANSI text, and the W URL format over the plain one.
        string[] formats =
        {
            DataFormats.UnicodeText,
            DataFormats.Text,
            DataFormats.StringFormat,
            "UniformResourceLocatorW",
            "UniformResourceLocator"
        };
        foreach (var format in formats)
        {
            if (data.GetDataPresent(format, autoConvert: true))
            {
                raw = data.GetData(format, autoConvert: true);
                // Some formats deliver raw bytes in a MemoryStream. The W variant is decoded as
                // UTF-16 and the others with Encoding.Default.
                if (raw is MemoryStream stream)
                    raw = (format == "UniformResourceLocatorW" ? System.Text.Encoding.Unicode : System.Text.Encoding.Default).GetString(stream.ToArray());
                if (raw is not null) break;
            }
        }

        if (raw is not string text || string.IsNullOrWhiteSpace(text))
            return false;

        var firstLine = text
            .Trim()
            .Trim('\0')
            .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault()?.Trim();

        if (string.IsNullOrEmpty(firstLine))
            return false;

        // Magnet links are returned unchanged, with no further validation.
        if (firstLine.StartsWith("magnet:?", StringComparison.OrdinalIgnoreCase))
        {
            link = firstLine;
            return true;
        }

        if (Uri.TryCreate(firstLine, UriKind.Absolute, out var uri) &&
            (uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
             uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) &&
            !string.IsNullOrWhiteSpace(uri.Host))
        {
            link = uri.AbsoluteUri;
            return true;
        }

        return false;
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        OpenCallback?.Invoke();
    }

    private void PauseAll_Click(object sender, RoutedEventArgs e)
    {
        PauseAllCallback?.Invoke();
    }

    private void SpeedLimiter_Click(object sender, RoutedEventArgs e)
    {
        ToggleSpeedLimiterCallback?.Invoke();
    }

    private void Hide_Click(object sender, RoutedEventArgs e)
    {
        if (HideCallback is not null) HideCallback();
        else Hide();
    }

    private void Exit_Click(object sender, RoutedEventArgs e)
    {
        ExitCallback?.Invoke();
    }

    private void OnLanguageChanged(object? sender, PropertyChangedEventArgs e)
    {
        // "Item[]" is the usual notification name for indexer changes, so a reload of translated
        // strings also refreshes the hint.
        if (e.PropertyName is nameof(LocalizationManager.Language) or "Item[]")
            RefreshLocalizedHint();
    }

    private void RefreshLocalizedHint()
    {
        // Picks one of two fixed hint strings by language code instead of looking the text up, and
        // only "ar" selects the Arabic text.
        DropHint.Text = LocalizationManager.Instance.Language == "ar" ? "أسقط رابطاً أو ملف تورنت هنا" : "Drop HTTP(S) or Torrent link here";
    }

    private void OnWindowClosed(object? sender, EventArgs e)
    {
        LocalizationManager.Instance.PropertyChanged -= OnLanguageChanged;
        Closed -= OnWindowClosed;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
