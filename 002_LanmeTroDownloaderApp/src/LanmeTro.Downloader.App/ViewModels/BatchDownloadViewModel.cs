/*
 * Backs a batch-download dialog by turning either a numeric wildcard pattern or pasted multi-line
 * text into a list of URIs. The preview, health-check and accept commands all build that list
 * through the shared ResolveUris helper. Preview lists up to 100 entries, the health check shows
 * counts per link status, and Accept stores the list in ResolvedUris before raising CloseRequested
 * with true. Cancel raises it with false.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LanmeTro.Downloader.Core;
using LanmeTro.Downloader.App.Helpers;

namespace LanmeTro.Downloader.App.ViewModels;

public sealed partial class BatchDownloadViewModel : ObservableObject
{
    [ObservableProperty] private string patternUrl = "https://example.com/file_*.zip";
    [ObservableProperty] private int startNumber = 1;
    [ObservableProperty] private int endNumber = 10;
    [ObservableProperty] private int numberWidth = 2;
    [ObservableProperty] private string multiLineUrls = "";
    [ObservableProperty] private bool usePatternMode = true;
    [ObservableProperty] private bool startImmediately = false;
    [ObservableProperty] private string healthCheckStatus = "";
    [ObservableProperty] private bool isCheckingHealth = false;
    [ObservableProperty] private string errorText = "";

    public ObservableCollection<string> PreviewUrls { get; } = new();
    public IReadOnlyList<Uri> ResolvedUris { get; private set; } = Array.Empty<Uri>();

    public event Action<bool>? CloseRequested;

    [RelayCommand]
    private async Task CheckHealthAsync()
    {
        try
        {
            ErrorText = "";
            var uris = ResolveUris();

            // ResolveUris may already have put a specific failure message in ErrorText, so the
            // generic prompt is used only when it did not.
            if (uris.Count == 0)
            {
                if (string.IsNullOrWhiteSpace(ErrorText))
                    ErrorText = "Please enter valid URLs first.";
                return;
            }

            IsCheckingHealth = true;
            HealthCheckStatus = "Checking link health...";

            var report = await BatchLinkHealthChecker.CheckBatchLinksAsync(uris);

            HealthCheckStatus =
                $"Healthy: {report.HealthyCount} · Broken: {report.BrokenCount} · Auth Required: {report.AuthRequiredCount} · Redirects: {report.RedirectCount}";
        }
        catch (Exception ex)
        {
            HealthCheckStatus = ExceptionTranslator.GetUserFriendlyMessage(ex);
        }
        finally
        {
            // Runs on every exit path, including the early empty-list return and a failed check,
            // so the busy flag never stays set.
            IsCheckingHealth = false;
        }
    }

    [RelayCommand]
    private void Preview()
    {
        try
        {
            ErrorText = "";
            PreviewUrls.Clear();
            // Only the first 100 resolved URIs are shown, so a pattern from 1 to 500 previews just
            // 100 entries.
            foreach (var u in ResolveUris().Take(100))
                PreviewUrls.Add(u.AbsoluteUri);
        }
        catch (Exception ex)
        {
            ErrorText = ExceptionTranslator.GetUserFriendlyMessage(ex);
        }
    }

    [RelayCommand]
    private void Accept()
    {
        try
        {
            ErrorText = "";
            var uris = ResolveUris();

            if (uris.Count == 0)
            {
                if (string.IsNullOrWhiteSpace(ErrorText))
                    ErrorText = "Please enter at least one valid HTTP/HTTPS URL or wildcard pattern.";
                return;
            }

            // Stored before the event fires so a handler that closes the dialog can already read
            // the result.
            ResolvedUris = uris;
            CloseRequested?.Invoke(true);
        }
        catch (Exception ex)
        {
            ErrorText = ExceptionTranslator.GetUserFriendlyMessage(ex);
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        CloseRequested?.Invoke(false);
    }

    private IReadOnlyList<Uri> ResolveUris()
    {
        IReadOnlyList<Uri> uris;

        try
        {
            // Pattern mode always uses the Numeric wildcard with the start, end and width fields,
            // while the other mode extracts URLs from the free text.
            uris = UsePatternMode
                ? BatchUrlGenerator.ExpandPattern(new BatchPatternOptions(
                    PatternUrl,
                    BatchWildcardMode.Numeric,
                    StartNumber,
                    EndNumber,
                    NumberWidth,
                    'a',
                    'z'))
                : BatchUrlGenerator.ExtractUrlsFromText(MultiLineUrls);
            // A null result becomes an empty list so callers can test Count without a null check.
            uris ??= Array.Empty<Uri>();
        }
        catch (Exception ex)
        {
            // Failures are turned into an empty list plus an ErrorText message, so callers detect
            // them through Count == 0 instead of catching.
            ErrorText = ExceptionTranslator.GetUserFriendlyMessage(ex);
            uris = Array.Empty<Uri>();
        }

        return uris;
    }
}
