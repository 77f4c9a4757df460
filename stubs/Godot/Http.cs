// Stand-in for the Godot engine (GodotSharp 4.x names, only the members the project calls), headless.
// HttpRequest does real HTTP with System.Net.Http; its completion is delivered on the main loop, with
// the transport failures mapped to the engine's results (refused connection = CantConnect, ...).
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Godot;

public partial class HttpClient : RefCounted
{
    public enum Method { Get, Head, Post, Put, Delete, Options, Trace, Connect, Patch, Max }
}

public partial class HttpRequest : Node
{
    public enum Result
    {
        Success, ChunkedBodySizeMismatch, CantConnect, CantResolve, ConnectionError, TlsHandshakeError, NoResponse,
        BodySizeLimitExceeded, BodyDecompressFailed, RequestFailed, DownloadFileCantOpen, DownloadFileWriteError,
        RedirectLimitReached, Timeout,
    }

    public delegate void RequestCompletedEventHandler(long result, long responseCode, string[] headers, byte[] body);

    /// <summary>
    /// Redirects are followed by the .NET handler under its own limit, so this stub never gives
    /// RedirectLimitReached. Godot's HttpRequest stops with that result after MaxRedirects hops (8
    /// by default).
    /// </summary>
    private static readonly System.Net.Http.HttpClient Client = new(new SocketsHttpHandler { ConnectTimeout = TimeSpan.FromSeconds(10) })
    {
        Timeout = System.Threading.Timeout.InfiniteTimeSpan,
    };

    private bool _busy;

    /// <summary>Seconds before the request is abandoned with <see cref="Result.Timeout"/>; 0 = never.</summary>
    public double Timeout { get; set; }

    public event RequestCompletedEventHandler RequestCompleted { add => ConnectHandler("request_completed", value); remove => DisconnectHandler("request_completed", value); }

    public Error Request(string url, string[] customHeaders = null, HttpClient.Method method = HttpClient.Method.Get, string requestData = "")
    {
        var tree = GetTree();
        if (tree == null) return Error.Unconfigured;
        if (_busy) return Error.Busy;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != "http" && uri.Scheme != "https")) return Error.InvalidParameter;

        var message = new HttpRequestMessage(new HttpMethod(method.ToString().ToUpperInvariant()), uri);
        var contentType = "application/x-www-form-urlencoded";
        foreach (var header in customHeaders ?? System.Array.Empty<string>())
        {
            var colon = header.IndexOf(':');
            if (colon <= 0) continue;
            var name = header[..colon].Trim();
            var value = header[(colon + 1)..].Trim();
            if (name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) contentType = value;
            else message.Headers.TryAddWithoutValidation(name, value);
        }
        if (!string.IsNullOrEmpty(requestData) || method is HttpClient.Method.Post or HttpClient.Method.Put or HttpClient.Method.Patch)
        {
            message.Content = new ByteArrayContent(System.Text.Encoding.UTF8.GetBytes(requestData ?? ""));
            message.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
        }

        _busy = true;
        tree.RequestStarted();
        var timeout = Timeout;
        Task.Run(async () =>
        {
            Result result;
            long code = 0;
            string[] headers = System.Array.Empty<string>();
            byte[] body = System.Array.Empty<byte>();
            using var cts = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
            try
            {
                using var response = await Client.SendAsync(message, cts.Token);
                body = await response.Content.ReadAsByteArrayAsync(cts.Token);
                code = (long)response.StatusCode;
                // Each header becomes one « Name: v1, v2 » line, with repeated values joined into
                // it, where Godot passes the response's header lines as they were received.
                headers = response.Headers.Concat(response.Content.Headers).Select(h => h.Key + ": " + string.Join(", ", h.Value)).ToArray();
                result = Result.Success;
            }
            catch (OperationCanceledException) { result = Result.Timeout; }
            catch (HttpRequestException e) { result = Classify(e); }
            catch (IOException) { result = Result.ConnectionError; }
            finally { message.Dispose(); }
            tree.Post(() =>
            {
                tree.RequestEnded();
                _busy = false;
                if (IsInstanceValid(this)) Emit("request_completed", (long)result, code, headers, body);
            });
        });
        return Error.Ok;
    }

    private static Result Classify(HttpRequestException e)
    {
        for (Exception x = e; x != null; x = x.InnerException)
            if (x is SocketException s)
                return s.SocketErrorCode switch
                {
                    SocketError.ConnectionRefused or SocketError.NetworkUnreachable or SocketError.HostUnreachable or SocketError.TimedOut => Result.CantConnect,
                    SocketError.HostNotFound or SocketError.NoData or SocketError.TryAgain => Result.CantResolve,
                    _ => Result.ConnectionError,
                };
        return e.HttpRequestError switch
        {
            HttpRequestError.NameResolutionError => Result.CantResolve,
            HttpRequestError.ConnectionError => Result.CantConnect,
            HttpRequestError.ResponseEnded => Result.NoResponse,
            HttpRequestError.SecureConnectionError => Result.TlsHandshakeError,
            _ => Result.RequestFailed,
        };
    }
}
