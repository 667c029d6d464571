/*
 * Opens the app's windows and its standard file, folder and message dialogs for the view models,
 * all tied to one owner window. Modal dialogs return their view model, a chosen path or a flag
 * only when the user accepts, and null or false otherwise. Progress windows are the exception:
 * they open modeless and are tracked per view model, so a repeated request reuses one window.
 * Every window created here passes through Owned, which centres it on the owner only while the
 * owner is loaded and visible.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using LanmeTro.Downloader.App.ViewModels;
using Microsoft.Win32;

namespace LanmeTro.Downloader.App.Views;

public sealed class WpfDialogService
{
    /// <summary>
    /// Parent for the file dialogs and message boxes, and owner for created windows when Owned
    /// finds it loaded and visible.
    /// </summary>
    private readonly Window _owner;
    /// <summary>
    /// Maps each progress view model to its open window; entries are removed when the window
    /// closes, so each view model has at most one live window.
    /// </summary>
    private readonly Dictionary<ProgressDialogViewModel, DownloadProgressWindow> _progressWindows;

    public WpfDialogService(Window owner)
    {
        _owner = owner;
        _progressWindows = new Dictionary<ProgressDialogViewModel, DownloadProgressWindow>();
    }

    public AddUrlViewModel? ShowAddUrl(string? initialAddress)
    {
        var viewModel = new AddUrlViewModel { Address = initialAddress };
        var window = Owned(new AddUrlWindow(viewModel));
        // ShowDialog returns bool?, so both false and null (closed without a result) yield null
        // here.
        return window.ShowDialog() == true ? viewModel : null;
    }

    public BatchDownloadViewModel? ShowBatchDownload(string? initialText = null)
    {
        var viewModel = new BatchDownloadViewModel();
        // Blank or whitespace-only text is ignored, which leaves the view model's default in
        // place.
        if (!string.IsNullOrWhiteSpace(initialText))
        {
            viewModel.MultiLineUrls = initialText;
        }
        var window = Owned(new BatchDownloadWindow(viewModel));
        return window.ShowDialog() == true ? viewModel : null;
    }

    public SiteGrabberViewModel? ShowSiteGrabber(string? initialUrl = null)
    {
        var viewModel = new SiteGrabberViewModel();
        if (!string.IsNullOrWhiteSpace(initialUrl))
        {
            viewModel.PageUrl = initialUrl;
        }
        var window = Owned(new SiteGrabberWindow(viewModel));
        return window.ShowDialog() == true ? viewModel : null;
    }

    public void ShowAnalytics(AnalyticsViewModel viewModel)
    {
        var window = Owned(new AnalyticsWindow(viewModel));
        // Analytics is view-only, so the dialog result is ignored.
        window.ShowDialog();
    }

    public string? PromptSaveBackupFile()
    {
        // The default name carries today's date as yyyyMMdd, so exports made on different days get
        // different suggested names.
        var dialog = new SaveFileDialog
        {
            Title = "Export LanmeTro Backup Profile",
            Filter = "LanmeTro Backup (*.asfarbackup)|*.asfarbackup",
            DefaultExt = ".asfarbackup",
            FileName = $"LanmeTro_Backup_{DateTime.Now:yyyyMMdd}.asfarbackup"
        };

        return dialog.ShowDialog(_owner) == true ? dialog.FileName : null;
    }

    public string? PromptSaveDiagnosticReportFile()
    {
        // The time is included down to seconds, so several reports made on the same day get
        // distinct default names.
        var dialog = new SaveFileDialog
        {
            Title = Resources.LocalizationManager.Instance["ExportDiagnosticReport"],
            Filter = "JSON Report (*.json)|*.json|Text File (*.txt)|*.txt",
            DefaultExt = ".json",
            FileName = $"LanmeTro_Diagnostics_{DateTime.Now:yyyyMMdd_HHmmss}.json"
        };

        return dialog.ShowDialog(_owner) == true ? dialog.FileName : null;
    }

    public string? PromptOpenBackupFile()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Restore LanmeTro Backup Profile",
            Filter = "LanmeTro Backup (*.asfarbackup)|*.asfarbackup|All Files (*.*)|*.*"
        };

        return dialog.ShowDialog(_owner) == true ? dialog.FileName : null;
    }

    public string? PromptOpenTorrentFile(string? title = null)
    {
        var dialog = new OpenFileDialog
        {
            Title = title ?? Resources.LocalizationManager.Instance["AddTorrentOrMagnet"],
            Filter = "BitTorrent Files (*.torrent)|*.torrent|All Files (*.*)|*.*"
        };

        return dialog.ShowDialog(_owner) == true ? dialog.FileName : null;
    }

    public string? PromptSelectFolder(string? initialFolder = null, string? title = null)
    {
        var dialog = new OpenFolderDialog
        {
            Title = title ?? Resources.LocalizationManager.Instance["PickFolder"]
        };

        if (!string.IsNullOrWhiteSpace(initialFolder))
        {
            // Start from the nearest existing ancestor — the target directory may not
            // have been created yet (e.g. category folders).
            var start = initialFolder;
            // Example: with C:\Data\Video\New where only C:\Data exists, the loop tries
            // C:\Data\Video and then stops at C:\Data. If no ancestor exists, GetDirectoryName of
            // a root returns null and the loop ends.
            while (!string.IsNullOrWhiteSpace(start) && !Directory.Exists(start))
            {
                start = Path.GetDirectoryName(start);
            }
            // Checked again because the loop can end on null or empty; InitialDirectory is then
            // left unset and the dialog picks its own start.
            if (!string.IsNullOrWhiteSpace(start) && Directory.Exists(start))
            {
                dialog.InitialDirectory = start;
            }
        }

        return dialog.ShowDialog(_owner) == true ? dialog.FolderName : null;
    }

    public string? PromptOpenTransferFile()
    {
        var dialog = new OpenFileDialog
        {
            Title = Resources.LocalizationManager.Instance["Import"],
            Filter = "Transfer & Metalink Files (*.ef2;*.txt;*.metalink;*.meta4)|*.ef2;*.txt;*.metalink;*.meta4|Metalink Files (*.metalink;*.meta4)|*.metalink;*.meta4|EF2 Transfer Files (*.ef2)|*.ef2|Text URL Lists (*.txt)|*.txt|All Files (*.*)|*.*"
        };

        return dialog.ShowDialog(_owner) == true ? dialog.FileName : null;
    }

    public string? PromptOpenChecksumManifestFile()
    {
        var dialog = new OpenFileDialog
        {
            Title = Resources.LocalizationManager.Instance["VerifyChecksumFile"],
            Filter = "Checksum Files (SHA256SUMS;*.sha256;*.sha512;*.md5;*.txt)|*SHA256*;*MD5*;*.sha256;*.sha512;*.md5;*.txt|All Files (*.*)|*.*"
        };

        return dialog.ShowDialog(_owner) == true ? dialog.FileName : null;
    }

    public string? PromptSaveTransferFile()
    {
        var dialog = new SaveFileDialog
        {
            Title = Resources.LocalizationManager.Instance["Export"],
            Filter = "EF2 Transfer File (*.ef2)|*.ef2|Text URL List (*.txt)|*.txt",
            DefaultExt = ".ef2",
            FileName = "downloads.ef2"
        };

        return dialog.ShowDialog(_owner) == true ? dialog.FileName : null;
    }

    public bool ShowDownloadFileInfo(DownloadFileInfoViewModel viewModel)
    {
        var window = Owned(new DownloadFileInfoWindow(viewModel));
        return window.ShowDialog() == true;
    }

    public string? ShowQueuePicker(IEnumerable<string> queues, string? selected)
    {
        var viewModel = new QueuePickerViewModel(queues, selected);
        var window = Owned(new QueueSelectionWindow(viewModel));
        // On accept, the picker's SelectedQueue is returned as it is, so it may still be null if
        // nothing was chosen.
        return window.ShowDialog() == true ? viewModel.SelectedQueue : null;
    }

    /// <summary>
    /// Prompts for a new download-category folder name; returns the trimmed name or null if cancelled.
    /// </summary>
    public string? ShowCategoryName()
    {
        var viewModel = new TextEntryViewModel();
        var window = Owned(new CategoryNameWindow(viewModel));
        // Trimming removes surrounding spaces; an accepted name made only of spaces comes back as
        // an empty string, not null.
        return window.ShowDialog() == true ? viewModel.Text.Trim() : null;
    }

    /// <summary>
    /// Modal with no result; the caller reads any edits from the view model afterwards.
    /// </summary>
    public void ShowProperties(PropertiesViewModel vm) => Owned(new PropertiesWindow(vm)).ShowDialog();

    public void ShowComplete(DownloadCompleteViewModel vm) => Owned(new DownloadCompleteWindow(vm)).ShowDialog();

    public DownloadProgressWindow ShowProgress(ProgressDialogViewModel vm)
    {
        // A known view model gets its existing window back: it is shown again if hidden, then
        // brought to the front, and the same instance is returned.
        if (_progressWindows.TryGetValue(vm, out var existing))
        {
            if (!existing.IsVisible)
            {
                existing.Show();
            }

            existing.Activate();
            return existing;
        }

        var window = Owned(new DownloadProgressWindow(vm));
        _progressWindows[vm] = window;
        // Removal on Closed matters because a closed WPF window cannot be shown again; a later
        // call for this view model then builds a fresh window.
        window.Closed += (_, _) => _progressWindows.Remove(vm);
        // Show rather than ShowDialog returns at once, so several progress windows can be open
        // beside the main window.
        window.Show();
        return window;
    }

    public void ShowOptions(OptionsViewModel vm) => Owned(new OptionsWindow(vm)).ShowDialog();

    public string? ShowPasswordPrompt(string title, string prompt)
    {
        var vm = new PasswordPromptViewModel { Title = title, PromptText = prompt };
        var win = Owned(new PasswordPromptWindow(vm));
        // The password comes back as a plain string only on accept; cancelling gives null.
        return win.ShowDialog() == true ? vm.Password : null;
    }

    public bool Confirm(string message)
    {
        // Only a Yes answer gives true; any other outcome is treated as a refusal.
        return MessageBox.Show(
            _owner,
            message,
            Resources.LocalizationManager.Instance["AppTitle"],
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning) == MessageBoxResult.Yes;
    }

    public void ShowMessage(string message)
    {
        MessageBox.Show(
            _owner,
            message,
            Resources.LocalizationManager.Instance["AppTitle"],
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    /// <summary>
    /// Returns the same instance without showing it, so callers can chain ShowDialog or Show
    /// directly.
    /// </summary>
    private T Owned<T>(T window) where T : Window
    {
        // Attach to the owner only while it is loaded and visible; otherwise
        // center the dialog on the screen.
        if (_owner != null && _owner.IsLoaded && _owner.IsVisible)
        {
            window.Owner = _owner;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        return window;
    }
}
