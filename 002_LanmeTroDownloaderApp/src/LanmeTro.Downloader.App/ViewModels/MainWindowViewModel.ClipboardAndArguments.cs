using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Timers;
using System.Windows;
using System.Text.RegularExpressions;
using LanmeTro.Downloader.App.Helpers;
using LanmeTro.Downloader.App.Resources;
using LanmeTro.Downloader.App.Services;
using LanmeTro.Downloader.Core;
using LanmeTro.Downloader.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace LanmeTro.Downloader.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject {
    /// <summary>
    /// Prompts for at most one URL per clipboard text: the first allowed URL with a monitored
    /// extension.
    /// </summary>
    private async Task ProcessClipboardTextAsync(string? text) {
        if (!Settings.ClipboardMonitorEnabled || string.IsNullOrWhiteSpace(text) || _dialogs is null) {
            return;
        }

        try {
            // The pattern stops at whitespace, angle brackets and quotes.
            foreach (Match match in Regex.Matches(text, @"https?://[^\s<>""']+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) {
                var candidate = match.Value.TrimEnd('.', ',', ';', ')', ']', '}');
                if (!IngressPolicyFilter.IsUrlAllowed(candidate, out var uri, out _) || uri is null) {
                    continue;
                }

                string ext;
                try {
                    ext = Path.GetExtension(uri.AbsolutePath);
                } catch {
                    continue;
                }

                if (!IsMonitoredExtension(ext)) {
                    continue;
                }

                // The same URL within 8 s is ignored. This returns rather than continuing, so
                // later URLs in the same text are not tried either.
                if (candidate.Equals(_lastClipboardUrl, StringComparison.OrdinalIgnoreCase)
                    && DateTimeOffset.UtcNow - _lastClipboardPrompt < TimeSpan.FromSeconds(8)) {
                    return;
                }

                _lastClipboardUrl = candidate;
                _lastClipboardPrompt = DateTimeOffset.UtcNow;
                await OnIntegrationNewDownloadAsync(uri);
                return;
            }
        } catch (Exception ex) {
            _dialogs?.ShowMessage(ExceptionTranslator.GetUserFriendlyMessage(ex));
        }
    }

    /// <summary>
    /// Checks in order: browser JSON, the single switches, metalink/ef2 import files, then classic
    /// command-line parsing.
    /// </summary>
    public async Task HandleLaunchArgumentsAsync(IEnumerable<string> arguments) {
        try {
            var args = arguments.ToArray();
            if (args.Length == 0) {
                return;
            }

            // "--browser-json <payload>" carries one message in args[1]; any further arguments are
            // ignored.
            if (args.Length >= 2 && args[0].Equals("--browser-json", StringComparison.OrdinalIgnoreCase)) {
                var message = BrowserNativeMessagingProtocol.DeserializeMessage(args[1]);
                if (message is null) {
                    return;
                }

                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (!string.IsNullOrWhiteSpace(message.Referer)) {
                    headers["Referer"] = message.Referer;
                }

                if (!string.IsNullOrWhiteSpace(message.UserAgent)) {
                    headers["User-Agent"] = message.UserAgent;
                }

                var headerMap = headers.Count > 0 ? headers : null;
                // Batch URLs go to "Main queue" without starting, and blocked URLs are only
                // counted and reported.
                if (message.Type.Equals("batch", StringComparison.OrdinalIgnoreCase) && message.Urls is { Count: > 0 }) {
                    var okUris = new List<Uri>();
                    var policyBlocked = 0;
                    foreach (var u in message.Urls) {
                        if (IngressPolicyFilter.IsUrlAllowed(u, out var parsed, out _)) {
                            okUris.Add(parsed!);
                        } else {
                            policyBlocked++;
                        }
                    }

                    foreach (var uri in okUris) {
                        await CreateQuickDownloadAsync(uri, queueName: "Main queue", startNow: false, headers: headerMap,
                            description: message.Description);
                    }

                    if (policyBlocked > 0) {
                        var skipped = string.Format(LocalizationManager.Instance["BatchLinksSkippedPolicy"], policyBlocked);
                        StatusText = $"Added {okUris.Count} browser download(s) ({skipped})";
                        _dialogs?.ShowMessage(skipped);
                    } else {
                        StatusText = $"Added {okUris.Count} browser download(s).";
                    }
                } else if (!string.IsNullOrWhiteSpace(message.Url)) {
                    // Torrent sources skip the URL policy check and use the interactive add.
                    if (TorrentParser.IsTorrentSource(message.Url)) {
                        await AddAddressInteractiveAsync(message.Url, string.Empty, string.Empty, false);
                    } else if (!IngressPolicyFilter.IsUrlAllowed(message.Url, out var uri, out var policy)) {
                        var ex = policy is not null
                            ? new DownloaderException(DownloadErrorCode.InvalidInput, policy.GetMessage(), policyReason: policy)
                            : new DownloaderException(DownloadErrorCode.InvalidUrl, "Invalid or unsupported URL address.");
                        _dialogs?.ShowMessage(ExceptionTranslator.GetUserFriendlyMessage(ex));
                    } else {
                        await CreateQuickDownloadAsync(uri!, requestedFileName: message.FileName, queueName: "Main queue",
                            startNow: !message.QueueOnly, headers: headerMap, description: message.Description);
                    }
                }

                return;
            }

            if (args.Length == 1 && args[0].Equals("--open-grabber", StringComparison.OrdinalIgnoreCase)) {
                await OpenGrabberAsync();
                return;
            }

            if (args.Length == 1 && args[0].Equals("--add-url", StringComparison.OrdinalIgnoreCase)) {
                await AddUrlAsync();
                return;
            }

            // A switch is exactly two characters starting with '/', such as "/d". Without
            // switches, arguments are rejoined with spaces, so an unquoted path like C:\My
            // Files\a.meta4 split by the shell is restored.
            var hasNoSwitches = !args.Any(a => a.StartsWith("/", StringComparison.Ordinal) && a.Length == 2);
            if (hasNoSwitches) {
                var protocolText = (args.Length == 1 ? args[0] : string.Join(" ", args)).Trim().Trim('"');
                if ((protocolText.EndsWith(".metalink", StringComparison.OrdinalIgnoreCase)
                     || protocolText.EndsWith(".meta4", StringComparison.OrdinalIgnoreCase)
                     || protocolText.EndsWith(".ef2", StringComparison.OrdinalIgnoreCase))
                    && File.Exists(protocolText)) {
                    await ImportEf2TransfersFromPathAsync(protocolText);
                    return;
                }
            }

            var classic = CommandLineRequestParser.ParseArguments(args);
            if (!classic.Success || classic.Request is null) {
                _dialogs?.ShowMessage(string.Join(Environment.NewLine, classic.Errors));
                return;
            }

            var req = classic.Request;
            // Set as soon as parsing succeeds, even if the URL is rejected afterwards.
            _exitAfterCompletion = req.ExitAfterCompletion;
            if (hasNoSwitches && TorrentParser.IsTorrentSource(req.Url!)) {
                await AddAddressInteractiveAsync(req.Url!, string.Empty, string.Empty, false);
                return;
            }

            if (!IngressPolicyFilter.IsUrlAllowed(req.Url!, out var parsedUri, out var blockReason)) {
                var ex = blockReason is not null
                    ? new DownloaderException(DownloadErrorCode.InvalidInput, blockReason.GetMessage(), policyReason: blockReason)
                    : new DownloaderException(DownloadErrorCode.InvalidUrl, "Invalid or unsupported URL address.");
                _dialogs?.ShowMessage(ExceptionTranslator.GetUserFriendlyMessage(ex));
                return;
            }

            // Starts at once only when neither queue flag is set. StartQueue adds the item and
            // then starts its whole queue.
            var start = !req.AddToQueue && !req.StartQueue;
            var item = await CreateQuickDownloadAsync(parsedUri!, req.Filename, req.Path, queueName: "Main queue", startNow: start);
            if (item is not null && req.StartQueue) {
                await TryStartQueueAsync(item.QueueName);
            }
        } catch (Exception ex) {
            _dialogs?.ShowMessage(ExceptionTranslator.GetUserFriendlyMessage(ex));
        }
    }

    private async Task AddAddressAsync(string? address) {
        try {
            if (!IngressPolicyFilter.IsUrlAllowed(address!, out var uri, out var policy)) {
                var ex = policy is not null
                    ? new DownloaderException(DownloadErrorCode.InvalidInput, policy.GetMessage(), policyReason: policy)
                    : new DownloaderException(DownloadErrorCode.InvalidUrl, "Invalid or unsupported URL address.");
                _dialogs?.ShowMessage(ExceptionTranslator.GetUserFriendlyMessage(ex));
                return;
            }

            await OnIntegrationNewDownloadAsync(uri!);
        } catch (Exception ex) {
            _dialogs?.ShowMessage(ExceptionTranslator.GetUserFriendlyMessage(ex));
        }
    }
}
