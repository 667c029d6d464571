/*
 * Runs a browser native-messaging host: Main reads framed messages from standard input until end
 * of stream, answers "ping" itself, and passes every other message to
 * ForwardMessageToDesktopAsync. That method filters the URLs and file name, wraps the cleaned
 * message in a JSON argument array, and sends it as one line over a named pipe to the desktop app.
 * If nothing answers on the pipe, it starts the desktop executable and polls the pipe again. A
 * framed response then tells the browser whether forwarding worked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LanmeTro.Downloader.Core;

internal class Program
{
    static async Task Main(string[] args)
    {
        Stream inputStream = Console.OpenStandardInput();
        Stream outputStream = Console.OpenStandardOutput();

        try
        {
            while (true)
            {
                BrowserNativeMessage? message = await BrowserNativeMessagingProtocol.ReadFramedAsync(inputStream);
                if (message == null)
                {
                    break; // EOF
                }

                // The heartbeat is recorded before the type check, so pings are recorded too.
                BrowserIntegrationService.RecordHandshakeHeartbeat(message.UserAgent, message.Type);

                // Ping is matched case-insensitively and answered without contacting the desktop
                // app or starting it.
                if (string.Equals(message.Type, "ping", StringComparison.OrdinalIgnoreCase))
                {
                    BrowserNativeResponse pingResponse = new BrowserNativeResponse(
                        Ok: true,
                        Message: "LanmeTro Downloader Native Host Ready (v1.1)",
                        Version: "1.0.0"
                    );
                    await BrowserNativeMessagingProtocol.WriteFramedAsync(outputStream, pingResponse);
                    continue;
                }

                // A single call can block the loop for a long time: 400 ms for the first try, then
                // 15 rounds of 250 ms delay plus up to 400 ms per attempt, so about 10 s in the
                // worst case.
                bool forwarded = await ForwardMessageToDesktopAsync(message);

                BrowserNativeResponse response = new BrowserNativeResponse(
                    Ok: forwarded,
                    Message: forwarded ? "Forwarded to LanmeTro Downloader." : "Failed to reach LanmeTro Downloader desktop app.",
                    Version: "1.0.0"
                );
                await BrowserNativeMessagingProtocol.WriteFramedAsync(outputStream, response);
            }
        }
        catch (Exception ex)
        {
            try
            {
                BrowserNativeResponse response = new BrowserNativeResponse(
                    Ok: false,
                    Message: ex.Message,
                    Version: "1.0.0"
                );
                await BrowserNativeMessagingProtocol.WriteFramedAsync(outputStream, response);
            }
            catch
            {
                // ignored
            }
        }
    }

    internal static async Task<bool> ForwardMessageToDesktopAsync(BrowserNativeMessage message)
    {
        // Validate the single URL with the ingress policy filter
        string? validatedUrl = null;
        // A rejected URL leaves validatedUrl null, and the block reason is discarded.
        if (IngressPolicyFilter.IsUrlAllowed(message.Url, out Uri? allowedUri, out PolicyBlockReason _))
        {
            validatedUrl = allowedUri!.AbsoluteUri;
        }

        // Validate the batch URLs
        List<string>? validatedUrls = IngressPolicyFilter.FilterBatchUrls(message.Urls, out int _)
            .Select(u => u.AbsoluteUri)
            .ToList();

        // Sanitize the file name with SecurityValidator
        string? validatedFileName = string.IsNullOrWhiteSpace(message.FileName)
            ? null
            : SecurityValidator.SanitizeFileName(message.FileName, "download.bin", 200);

        // A file name alone is not enough. Without a surviving URL, nothing is sent and no app is
        // launched.
        if (validatedUrl == null && (validatedUrls == null || validatedUrls.Count == 0))
        {
            return false;
        }

        // This builds a copy of the message with only these three fields replaced. All other
        // fields pass through as received.
        BrowserNativeMessage sanitized = message with
        {
            Url = validatedUrl,
            Urls = validatedUrls,
            FileName = validatedFileName
        };

        string serializedMessage = BrowserNativeMessagingProtocol.SerializeMessage(sanitized);

        // Serialize args for forwarding to single-instance desktop app
        string[] args = new string[]
        {
            "--browser-json",
            serializedMessage
        };
        // JsonSerializer escapes newlines inside strings, so the payload stays on one line for the
        // line-based pipe protocol.
        string argsJson = JsonSerializer.Serialize(args);

        // Try the pipe of a running desktop app first
        bool connected = await TryPipeCommandAsync(argsJson, timeoutMs: 400);
        if (connected)
        {
            return true;
        }

        // Launch desktop host process if not running
        LaunchDesktopApp(serializedMessage);

        // Poll pipe up to 15 times (15 * 250 = 3.75s) to await app initialization
        for (int i = 0; i < 15; i++)
        {
            await Task.Delay(250);
            if (await TryPipeCommandAsync(argsJson, timeoutMs: 400))
            {
                return true;
            }
        }

        return false;
    }

    internal static async Task<bool> TryPipeCommandAsync(string linePayload, int timeoutMs)
    {
        try
        {
            await using NamedPipeClientStream pipe = new NamedPipeClientStream(
                ".",
                "LanmeTroDownloader.SingleInstance",
                PipeDirection.InOut,
                PipeOptions.Asynchronous);

            using CancellationTokenSource cts = new CancellationTokenSource(timeoutMs);
            // The same token also bounds the reply read, so the whole exchange is limited to about
            // timeoutMs from the token's creation.
            await pipe.ConnectAsync(timeoutMs, cts.Token);

            using StreamReader reader = new StreamReader(pipe, Encoding.UTF8, false, -1, leaveOpen: true);
            // UTF8Encoding(false) writes no byte-order mark, so the line starts directly with the
            // JSON.
            await using StreamWriter writer = new StreamWriter(pipe, new UTF8Encoding(false), -1, leaveOpen: true)
            {
                AutoFlush = true
            };

            await writer.WriteLineAsync(linePayload);
            string? response = await reader.ReadLineAsync(cts.Token);

            // Only an exact "OK" counts as success. A closed pipe yields null and so false.
            return string.Equals(response, "OK", StringComparison.Ordinal);
        }
        catch
        {
            // Expected if pipe is unavailable/closed
            return false;
        }
    }

    internal static void LaunchDesktopApp(string serializedMessage)
    {
        try
        {
            string baseDir = AppContext.BaseDirectory;
            // The desktop executable is expected in the same directory as this host.
            string desktopExePath = Path.Combine(baseDir, "LanmeTroDownloader.exe");

            if (!File.Exists(desktopExePath))
            {
                // Missing desktop exe. Dead end gracefully.
                return;
            }

            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = desktopExePath,
                UseShellExecute = false,
                WorkingDirectory = baseDir
            };

            // Start desktop host; the caller polls the pipe until it is ready.
            Process.Start(psi)?.Dispose();
        }
        catch
        {
            // Silently fail if launch blocked.
        }
    }
}
