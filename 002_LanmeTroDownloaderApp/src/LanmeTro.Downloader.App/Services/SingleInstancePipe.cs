/*
 * Lets a second launch hand its command-line arguments to the running instance over a local named
 * pipe. RunServerAsync loops and accepts one connection at a time. It reads one UTF-8 line holding
 * a JSON string array, raises ArgumentsReceived, and answers OK or INVALID. ForwardAsync is the
 * client side: it sends that line and reports true only for an OK reply.
 */
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace LanmeTro.Downloader.App.Services;

/// <summary>
/// Named-pipe channel through which a second launch forwards its command-line
/// arguments to the running instance. UTF-8, JSON single-line message protocol.
/// </summary>
public sealed class SingleInstancePipe
{
    public const string PipeName = "LanmeTroDownloader.SingleInstance";
    public event Action<IReadOnlyList<string>>? ArgumentsReceived;

    public async Task RunServerAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // A fresh server stream is made for each connection, with no limit on instances of
                // this pipe name.
                await using var pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
                using (var reader = new StreamReader(pipe, Encoding.UTF8, false, -1, leaveOpen: true))
                await using (var writer = new StreamWriter(pipe, new UTF8Encoding(false), -1, leaveOpen: true) { AutoFlush = true })
                {
                    var message = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
                    // A blank line gets no reply, so the client reads null and returns false.
                    if (!string.IsNullOrWhiteSpace(message))
                    {
                        try
                        {
                            var args = JsonSerializer.Deserialize<string[]>(message) ?? Array.Empty<string>();
                            // Handlers run on a thread-pool continuation, not the UI thread. An
                            // exception from a handler sends no reply and falls to the retry catch
                            // below.
                            ArgumentsReceived?.Invoke(args);
                            await writer.WriteLineAsync("OK").ConfigureAwait(false);
                        }
                        catch (JsonException)
                        {
                            await writer.WriteLineAsync("INVALID").ConfigureAwait(false);
                        }
                    }
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { break; }
            catch (Exception) when (!cancellationToken.IsCancellationRequested)
            {
                // Any other error waits 100 ms and then opens a new server. Cancellation during
                // the wait ends the loop.
                try { await Task.Delay(100, cancellationToken).ConfigureAwait(false); }
                catch { break; }
            }
        }
    }

    public static async Task<bool> ForwardAsync(IEnumerable<string> arguments, CancellationToken cancellationToken = default)
    {
        // The payload is serialised once, and every attempt sends the same line.
        var payload = JsonSerializer.Serialize(arguments.ToArray());
        // The primary instance may still be creating its named-pipe server when a shell
        // association starts another process. A very short retry closes that window
        // without waiting long enough to perceptibly delay a second launch.
        for (var attempt = 0; attempt < 10; attempt++)
        {
            try
            {
                await using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                // The 300 ms connect timeout throws TimeoutException, which the retry catch
                // handles. The worst case is about 10 × 300 ms plus 9 × 100 ms, roughly 3.9 s,
                // before the method gives up.
                await pipe.ConnectAsync(300, cancellationToken).ConfigureAwait(false);
                using (var reader = new StreamReader(pipe, Encoding.UTF8, false, -1, leaveOpen: true))
                await using (var writer = new StreamWriter(pipe, new UTF8Encoding(false), -1, leaveOpen: true) { AutoFlush = true })
                {
                    await writer.WriteLineAsync(payload).ConfigureAwait(false);
                    var response = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
                    // Returns from the first attempt that connects, so INVALID or a closed pipe
                    // yields false without a retry.
                    return string.Equals(response, "OK", StringComparison.Ordinal);
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception)
            {
                if (attempt == 9) break;
                try { await Task.Delay(100, cancellationToken).ConfigureAwait(false); }
                catch { break; }
            }
        }
        return false;
    }
}
