// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// HttpRequest runs the request with System.Net.Http on a worker task and raises
// RequestCompleted on the main thread (as a deferred call of its tree). A host that does not
// resolve gives Result.CantResolve, a refused connection CantConnect, an elapsed Timeout
// (seconds, 0 = none) Result.Timeout. With DownloadFile set the body goes to that file and
// RequestCompleted gets an empty body.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Godot;

public partial class HttpClient : RefCounted
{
    public enum Method : long
    {
        Get = 0,
        Head = 1,
        Post = 2,
        Put = 3,
        Delete = 4,
        Options = 5,
        Trace = 6,
        Connect = 7,
        Patch = 8,
        Max = 9,
    }
}

public partial class HttpRequest : Node
{
    public enum Result : long
    {
        Success = 0,
        ChunkedBodySizeMismatch = 1,
        CantConnect = 2,
        CantResolve = 3,
        ConnectionError = 4,
        TlsHandshakeError = 5,
        NoResponse = 6,
        BodySizeLimitExceeded = 7,
        BodyDecompressFailed = 8,
        RequestFailed = 9,
        DownloadFileCantOpen = 10,
        DownloadFileWriteError = 11,
        RedirectLimitReached = 12,
        Timeout = 13,
    }

    public delegate void RequestCompletedEventHandler(long result, long responseCode, string[] headers, byte[] body);

    public event RequestCompletedEventHandler? RequestCompleted;

    /// <summary>
    /// When more than eight redirects occur, .NET returns the last 3xx response. RequestCompleted
    /// then gets Success with that code here, instead of Godot's RedirectLimitReached.
    /// </summary>
    private static readonly System.Net.Http.HttpClient Client = new(new SocketsHttpHandler { MaxAutomaticRedirections = 8 })
    {
        Timeout = System.Threading.Timeout.InfiniteTimeSpan,
    };

    private volatile bool _busy;
    private long _bodySize = -1;
    private long _downloaded;

    public HttpRequest() { }

    public string DownloadFile { get; set; } = "";

    public double Timeout { get; set; }

    public int GetBodySize() => (int)Interlocked.Read(ref _bodySize);

    public int GetDownloadedBytes() => (int)Interlocked.Read(ref _downloaded);

    public Error Request(string url, string[] customHeaders = null!, HttpClient.Method method = HttpClient.Method.Get, string requestData = "")
    {
        if (!IsInsideTree()) return Error.Unconfigured;
        if (_busy) return Error.Busy;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != "http" && uri.Scheme != "https"))
            return Error.InvalidParameter;
        var message = new HttpRequestMessage(new HttpMethod(method.ToString().ToUpperInvariant()), uri);
        // StringContent gives the body a "text/plain; charset=utf-8" Content-Type, which Godot's
        // HTTPRequest does not add on its own.
        if (!string.IsNullOrEmpty(requestData)) message.Content = new StringContent(requestData);
        foreach (var h in customHeaders ?? System.Array.Empty<string>())
        {
            int colon = h.IndexOf(':');
            // A header line with no colon, or one that begins with the colon, is dropped here,
            // while Godot sends custom header lines as given.
            if (colon <= 0) continue;
            string name = h[..colon].Trim(), value = h[(colon + 1)..].Trim();
            if (!message.Headers.TryAddWithoutValidation(name, value))
                message.Content?.Headers.TryAddWithoutValidation(name, value);
        }
        _busy = true;
        Interlocked.Exchange(ref _bodySize, -1);
        Interlocked.Exchange(ref _downloaded, 0);
        string file = string.IsNullOrEmpty(DownloadFile) ? "" : ProjectSettings.GlobalizePath(DownloadFile);
        double timeout = Timeout;
        _ = Task.Run(async () =>
        {
            (Result, long, string[], byte[]) done;
            try
            {
                done = await Run(message, file, timeout).ConfigureAwait(false);
            }
            catch (Exception)
            {
                done = (Result.RequestFailed, 0, System.Array.Empty<string>(), System.Array.Empty<byte>());
            }
            var (result, code, headers, body) = done;
            SceneTree.QueueDeferred(this, () =>
            {
                _busy = false;
                if (!IsInstanceValid(this)) return;
                RequestCompleted?.Invoke((long)result, code, headers, body);
            });
        });
        return Error.Ok;
    }

    private async Task<(Result, long, string[], byte[])> Run(HttpRequestMessage message, string file, double timeout)
    {
        using var cts = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
        var empty = System.Array.Empty<byte>();
        HttpResponseMessage response;
        try
        {
            response = await Client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return (Result.Timeout, 0, System.Array.Empty<string>(), empty);
        }
        catch (HttpRequestException e)
        {
            var result = e.HttpRequestError switch
            {
                HttpRequestError.NameResolutionError => Result.CantResolve,
                HttpRequestError.ConnectionError => Result.CantConnect,
                HttpRequestError.SecureConnectionError => Result.TlsHandshakeError,
                _ => Result.ConnectionError,
            };
            return (result, 0, System.Array.Empty<string>(), empty);
        }
        using (response)
        {
            long code = (long)response.StatusCode;
            var headers = response.Headers.Concat(response.Content.Headers)
                .SelectMany(h => h.Value.Select(v => h.Key + ": " + v)).ToArray();
            if (response.Content.Headers.ContentLength is long length) Interlocked.Exchange(ref _bodySize, length);
            Stream output;
            try
            {
                output = file.Length > 0 ? new FileStream(file, FileMode.Create, System.IO.FileAccess.Write) : new MemoryStream();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                return (Result.DownloadFileCantOpen, code, headers, empty);
            }
            using (output)
            {
                try
                {
                    using var input = await response.Content.ReadAsStreamAsync(cts.Token).ConfigureAwait(false);
                    var buffer = new byte[65536];
                    int n;
                    while ((n = await input.ReadAsync(buffer, cts.Token).ConfigureAwait(false)) > 0)
                    {
                        try
                        {
                            await output.WriteAsync(buffer.AsMemory(0, n), cts.Token).ConfigureAwait(false);
                        }
                        catch (IOException)
                        {
                            return (Result.DownloadFileWriteError, code, headers, empty);
                        }
                        Interlocked.Add(ref _downloaded, n);
                    }
                }
                catch (OperationCanceledException)
                {
                    return (Result.Timeout, code, headers, empty);
                }
                catch (Exception e) when (e is IOException or HttpRequestException)
                {
                    return (Result.ConnectionError, code, headers, empty);
                }
                var body = output is MemoryStream ms ? ms.ToArray() : empty;
                return (Result.Success, code, headers, body);
            }
        }
    }
}
