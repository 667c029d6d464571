/*
 * Turns a command line into a CommandLineRequest or a list of error messages, either from a raw
 * string or from an argument list that is first re-quoted into one string. Tokenize splits the
 * text by Windows quoting rules and records whether each token contained quotes. Parse first tries
 * to read option-free input as a bare download target; otherwise it walks the tokens as
 * two-character /x options and collects every error rather than stopping at the first. Download
 * targets go through TryValidateDownloadTarget, which sends torrent sources to TorrentParser and
 * HTTP(S) URLs to SecurityValidator. A result carries a request only when its error list is empty.
 */
using System.Text;

namespace LanmeTro.Downloader.Core;

public static class CommandLineRequestParser
{
    /// <summary>
    /// Each argument is re-quoted so that Tokenize gives it back unchanged as one token, and so
    /// that every value counts as quoted, which /d, /p and /f require.
    /// </summary>
    public static CommandLineParseResult ParseArguments(IEnumerable<string> arguments)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        return Parse(string.Join(" ", arguments.Select(QuoteArgument)));
    }

    /// <summary>
    /// Errors are returned rather than thrown, so a caller can show every problem at once.
    /// </summary>
    public static CommandLineParseResult Parse(string? commandLine)
    {
        if (string.IsNullOrWhiteSpace(commandLine))
            return Failure("Command line is empty. Expected: /d \"URL\" [/p \"path\"] [/f \"filename\"] [/q] [/a] [/s].");

        var (tokens, tokenizationError) = Tokenize(commandLine);
        if (tokenizationError is not null)
            return Failure(tokenizationError);

        if (tokens.Count >= 1 && !tokens.Any(t => t.Value.StartsWith("/", StringComparison.Ordinal) && t.Value.Length == 2))
        {
            var directValue = tokens.Count == 1 ? tokens[0].Value : string.Join(" ", tokens.Select(t => t.Value)).Trim();
            if (TryValidateDownloadTarget(directValue, out var normalizedDirect, out var directTargetError))
                return new CommandLineParseResult(new CommandLineRequest(normalizedDirect!, null, null, false, false, false), Array.Empty<string>());

            // A failed torrent source returns its own specific message; any other failure falls
            // through to option parsing, which then reports the tokens as unexpected arguments and
            // /d as missing.
            if (TorrentParser.IsTorrentSource(directValue) && directTargetError is not null)
                return Failure(directTargetError);
        }

        var errors = new List<string>();
        var seenOptions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string? downloadTarget = null;
        string? savePath = null;
        string? fileName = null;
        var exitAfterCompletion = false;
        var addToQueue = false;
        var startQueue = false;

        for (var i = 0; i < tokens.Count; i++)
        {
            var token = tokens[i];
            // A token such as "/dx" or a bare URL is not an option; the loop records it and goes
            // on so that all errors are gathered.
            if (!token.Value.StartsWith("/", StringComparison.Ordinal) || token.Value.Length != 2)
            {
                errors.Add($"Unexpected argument '{token.Value}'. Expected an option such as /d, /p, /f, /q, /a, or /s.");
                continue;
            }

            var option = token.Value.ToLowerInvariant();
            if (option is not ("/d" or "/p" or "/f" or "/q" or "/a" or "/s"))
            {
                errors.Add($"Unknown option '{token.Value}'. Supported options are /d, /p, /f, /q, /a, and /s.");
                continue;
            }

            // The option was lowercased above, so "/D" after "/d" counts as a duplicate, and the
            // repeated value is not consumed here but is reported as an unexpected argument on the
            // next pass.
            if (!seenOptions.Add(option))
            {
                errors.Add($"Option '{token.Value}' was specified more than once.");
                continue;
            }

            if (option is "/q" or "/a" or "/s")
            {
                if (option == "/q")
                    exitAfterCompletion = true;
                else if (option == "/a")
                    addToQueue = true;
                else
                    startQueue = true;
                continue;
            }

            // Any next token starting with "/", quoted or not, counts as an option here, so a
            // value such as "/tmp" is not taken; the next token is left for the following
            // iteration.
            if (i + 1 >= tokens.Count || IsOptionToken(tokens[i + 1].Value))
            {
                errors.Add($"Option '{token.Value}' requires a quoted value.");
                continue;
            }

            // An unquoted value records an error but is still checked below, so one option can
            // produce two messages.
            var value = tokens[++i];
            if (!value.WasQuoted)
                errors.Add($"The value for '{token.Value}' must be enclosed in double quotes.");
            if (string.IsNullOrWhiteSpace(value.Value))
            {
                errors.Add($"The value for '{token.Value}' cannot be empty.");
                continue;
            }

            switch (option)
            {
                case "/d":
                    if (!TryValidateDownloadTarget(value.Value, out var normalizedTarget, out var targetError))
                        errors.Add(targetError ?? "The /d value must be an absolute HTTP/HTTPS URL, magnet: link, or existing .torrent file.");
                    else
                        downloadTarget = normalizedTarget!;
                    break;
                case "/p":
                    // Only control characters and " * < > ? | are rejected, so slashes,
                    // backslashes and colons are allowed in a save path.
                    if (value.Value.Any(IsInvalidWindowsPathCharacter))
                        errors.Add("The /p value contains invalid path characters.");
                    else
                        savePath = value.Value;
                    break;
                case "/f":
                    // Besides the path checks, a file name may not contain a separator or be "."
                    // or "..".
                    if (value.Value.Any(IsInvalidWindowsPathCharacter) ||
                        value.Value.IndexOfAny(['/', '\\']) >= 0 ||
                        value.Value is "." or "..")
                    {
                        errors.Add("The /f value must be a filename, not a path, and cannot contain invalid filename characters.");
                    }
                    else
                    {
                        fileName = value.Value;
                    }
                    break;
            }
        }

        // This tests whether /d appeared, not whether it was valid, so an invalid /d value yields
        // only its validation error.
        if (!seenOptions.Contains("/d"))
            errors.Add("Required option /d \"URL\" is missing.");

        if (errors.Count > 0 || downloadTarget is null)
            return new CommandLineParseResult(null, errors);

        return new CommandLineParseResult(new CommandLineRequest(downloadTarget, savePath, fileName, exitAfterCompletion, addToQueue, startQueue), Array.Empty<string>());
    }

    /// <summary>
    /// Follows the Windows argv escaping convention that Tokenize undoes: backslashes before a
    /// quote are doubled and one more is added to escape the quote, and trailing backslashes are
    /// doubled before the closing quote. Example: a\"b becomes "a\\\"b", and C:\dir\ becomes
    /// "C:\dir\\".
    /// </summary>
    private static string QuoteArgument(string value)
    {
        var result = new StringBuilder("\"");
        var backslashes = 0;
        foreach (var character in value)
        {
            if (character == '\\')
            {
                backslashes++;
            }
            else if (character == '"')
            {
                result.Append('\\', backslashes * 2 + 1);
                result.Append('"');
                backslashes = 0;
            }
            else
            {
                result.Append('\\', backslashes);
                result.Append(character);
                backslashes = 0;
            }
        }

        result.Append('\\', backslashes * 2);
        result.Append('"');
        return result.ToString();
    }

    /// <summary>
    /// On success normalizedTarget is the torrent's RawSource or the URL's AbsoluteUri; on failure
    /// error holds a message and normalizedTarget stays null.
    /// </summary>
    private static bool TryValidateDownloadTarget(string rawTarget, out string? normalizedTarget, out string? error)
    {
        normalizedTarget = null;
        error = null;

        if (string.IsNullOrWhiteSpace(rawTarget))
        {
            error = "Download target cannot be empty.";
            return false;
        }

        // Trim('"') strips every leading and trailing quote, so a value still wrapped in quotes
        // after tokenizing is accepted.
        var unquoted = rawTarget.Trim().Trim('"');

        if (TorrentParser.IsTorrentSource(unquoted))
        {
            if (TorrentParser.TryParseTorrentSource(unquoted, out var torrentSource, out var reason))
            {
                normalizedTarget = torrentSource!.RawSource;
                return true;
            }

            error = reason?.GetMessage() ?? $"BitTorrent file or magnet link could not be loaded: '{unquoted}'.";
            return false;
        }

        // Only absolute http or https URLs with a non-blank host pass; other schemes such as ftp
        // fail here.
        if (!Uri.TryCreate(unquoted, UriKind.Absolute, out var uri) ||
            ((uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) || string.IsNullOrWhiteSpace(uri.Host)))
        {
            error = "The /d value must be an absolute HTTP or HTTPS URL, magnet: link, or existing .torrent file.";
            return false;
        }

        if (!SecurityValidator.IsEthicalAndAuthorizedUri(uri, out var policyError))
        {
            error = policyError ?? "This URL is blocked by ethical/authorized download policy.";
            return false;
        }

        normalizedTarget = uri.AbsoluteUri;
        return true;
    }

    /// <summary>
    /// Broader than the option test in Parse: any leading slash counts, whatever the length.
    /// </summary>
    private static bool IsOptionToken(string value) => value.StartsWith("/", StringComparison.Ordinal);

    /// <summary>
    /// Covers characters below space and the listed punctuation; colon and both separators are not
    /// included.
    /// </summary>
    private static bool IsInvalidWindowsPathCharacter(char character) =>
        character < ' ' || character is '"' or '*' or '<' or '>' or '?' or '|';

    private static CommandLineParseResult Failure(string error) => new(null, new[] { error });

    /// <summary>
    /// On an unclosed quote, or text directly after a closing quote, the whole input is rejected
    /// and the token list is null.
    /// </summary>
    private static (List<CommandToken> Tokens, string? Error) Tokenize(string input)
    {
        var tokens = new List<CommandToken>();
        var index = 0;
        while (index < input.Length)
        {
            while (index < input.Length && char.IsWhiteSpace(input[index])) index++;
            if (index == input.Length) break;

            var token = new StringBuilder();
            var inQuotes = false;
            var sawQuotedText = false;
            var closedQuoteAtTokenBoundary = false;

            while (index < input.Length && (inQuotes || !char.IsWhiteSpace(input[index])))
            {
                // Example: "abc"def fails, while ab"cd" is accepted because text may come before
                // an opening quote.
                if (!inQuotes && closedQuoteAtTokenBoundary && !char.IsWhiteSpace(input[index]))
                    return (null!, "Invalid Windows quoting: non-whitespace text follows a closing quote.");

                if (input[index] == '\\')
                {
                    var backslashStart = index;
                    while (index < input.Length && input[index] == '\\') index++;
                    var backslashCount = index - backslashStart;
                    // Backslashes count only before a quote: each pair gives one backslash, and an
                    // odd one out makes the quote literal.
                    if (index < input.Length && input[index] == '"')
                    {
                        token.Append('\\', backslashCount / 2);
                        if (backslashCount % 2 == 1)
                        {
                            token.Append('"');
                            index++;
                        }
                        else if (inQuotes && index + 1 < input.Length && input[index + 1] == '"')
                        {
                            token.Append('"');
                            index += 2;
                        }
                        else
                        {
                            inQuotes = !inQuotes;
                            sawQuotedText = true;
                            closedQuoteAtTokenBoundary = !inQuotes;
                            index++;
                        }
                    }
                    else
                    {
                        // Backslashes not followed by a quote are kept as written, so C:\dir stays
                        // unchanged.
                        token.Append('\\', backslashCount);
                    }
                    continue;
                }

                if (input[index] == '"')
                {
                    // Inside quotes, "" is a literal quote and does not end the quoted section.
                    if (inQuotes && index + 1 < input.Length && input[index + 1] == '"')
                    {
                        token.Append('"');
                        index += 2;
                    }
                    else
                    {
                        inQuotes = !inQuotes;
                        sawQuotedText = true;
                        closedQuoteAtTokenBoundary = !inQuotes;
                        index++;
                    }
                    continue;
                }

                token.Append(input[index++]);
            }

            if (inQuotes)
                return (null!, "Invalid Windows quoting: a double quote was not closed.");

            // A token counts as quoted if any quote was toggled, so "" becomes an empty quoted
            // token, which Parse rejects as empty.
            tokens.Add(new CommandToken(token.ToString(), sawQuotedText));
        }

        return (tokens, null);
    }

    private sealed record CommandToken(string Value, bool WasQuoted);
}
