namespace LanmeTro.Downloader.Core;

/// <summary>
/// Parsed command-line request representation.
/// </summary>
/// <param name="Url">Download URL.</param>
/// <param name="Path">Target directory.</param>
/// <param name="Filename">Custom filename.</param>
/// <param name="ExitAfterCompletion">Whether the application should exit once the queue completes.</param>
/// <param name="AddToQueue">Whether the entry should be added to the queue.</param>
/// <param name="StartQueue">Whether the queue should start processing pending downloads.</param>
public sealed record CommandLineRequest(
    string? Url,
    string? Path,
    string? Filename,
    bool ExitAfterCompletion,
    bool AddToQueue,
    bool StartQueue);

/// <summary>
/// Parsed command-line request and errors list.
/// </summary>
/// <param name="Request">Parsed request, or <c>null</c> if parsing failed.</param>
/// <param name="Errors">List of human-readable error descriptions.</param>
public sealed record CommandLineParseResult(
    CommandLineRequest? Request,
    IReadOnlyList<string> Errors)
{
    /// <summary>
    /// Convenience flag indicating a parsed request without errors.
    /// </summary>
    public bool Success => Request is not null && Errors.Count == 0;
}
