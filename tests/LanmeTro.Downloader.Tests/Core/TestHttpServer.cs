/*
 * A test helper that answers requests from a handler over a real HTTP connection on the loopback
 * address and counts them. It offers helpers to send whole bodies or single byte ranges. Each
 * incoming request is handled on its own task, so handlers can run concurrently.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace LanmeTro.Downloader.Tests.Core;

/// <summary>An HTTP server on 127.0.0.1 (free port) that answers every request with the test's handler until disposed.</summary>
public sealed class TestHttpServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Action<HttpListenerContext> _handler;
    private int _requests;

    public TestHttpServer(Action<HttpListenerContext> handler)
    {
        // Binding a TCP listener to port 0 makes the system choose a free port, which is released
        // again so HttpListener can claim it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUri = new Uri($"http://127.0.0.1:{port}/");
        _handler = handler;
        // HttpListener prefixes must end with a slash, which BaseUri's absolute form provides.
        _listener.Prefixes.Add(BaseUri.AbsoluteUri);
        _listener.Start();
        _ = Task.Run(LoopAsync);
    }

    public Uri BaseUri { get; }
    /// <summary>
    /// This is read with Volatile because the accept loop increments it from another thread.
    /// </summary>
    public int Requests => Volatile.Read(ref _requests);
    public Uri Url(string path) => new(BaseUri, path);

    /// <summary>
    /// Closing the listener makes the pending GetContextAsync throw, which ends the accept loop.
    /// </summary>
    public void Dispose() => _listener.Close();

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // Any failure here, including the one that follows Close, stops the loop without
            // reporting.
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            Interlocked.Increment(ref _requests);
            _ = Task.Run(() =>
            {
                // A handler exception becomes status 500 when headers can still be changed. The
                // response is closed in every case, so the client is never left waiting.
                try { _handler(context); }
                catch { try { context.Response.StatusCode = 500; } catch { } }
                finally { try { context.Response.Close(); } catch { } }
            });
        }
    }

    public static void Send(HttpListenerContext context, string body, int status = 200, string type = "text/html") =>
        Send(context, Encoding.UTF8.GetBytes(body), status, type);

    public static void Send(HttpListenerContext context, byte[] body, int status = 200, string type = "application/octet-stream")
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = type;
        // Content-Length is set even for HEAD, so a HEAD request learns the size without a body
        // being written.
        context.Response.ContentLength64 = body.Length;
        if (context.Request.HttpMethod != "HEAD") context.Response.OutputStream.Write(body);
    }

    /// <summary>Serves <paramref name="data"/> honouring a single "bytes=a-b" Range header with 206 Partial Content.</summary>
    public static void SendRanged(HttpListenerContext context, byte[] data)
    {
        context.Response.AddHeader("Accept-Ranges", "bytes");
        var range = context.Request.Headers["Range"];
        if (range is null || !range.StartsWith("bytes="))
        {
            Send(context, data);
            return;
        }

        // Only one range is read, and an end past the data is clamped to the last byte. For
        // example, "bytes=10-" on 100 bytes sets the end to 99, giving Content-Range "bytes
        // 10-99/100" and 90 bytes sent.
        var parts = range["bytes=".Length..].Split('-');
        long start = long.Parse(parts[0]), end = parts[1].Length == 0 ? data.Length - 1 : Math.Min(long.Parse(parts[1]), data.Length - 1);
        context.Response.AddHeader("Content-Range", $"bytes {start}-{end}/{data.Length}");
        Send(context, data[(int)start..(int)(end + 1)], 206);
    }
}
