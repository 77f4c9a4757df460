/*
 * Hosts the server in the test process and talks to it over HTTP. The constructor starts it on
 * loopback with alice as editor. Register and Guide go through Call, which parses the JSON reply
 * of Send. Send adds the body and bearer token. Store reads the server's own store directly, and
 * ConsoleCapture buffers console output until disposed.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace Canevas.Tests.Program;

/// <summary>The server replacement, started in the test on a free loopback port.</summary>
sealed class TestServer : IDisposable
{
    static readonly HttpClient Http = new();
    readonly WebApplication _app;
    public string Url { get; }
    public CanevasServer.Store Store => _app.Services.GetRequiredService<CanevasServer.Store>();

    public TestServer(params string[] options)
    {
        // Port 0 lets the OS pick a free port. Extra options are appended after these defaults.
        _app = CanevasServer.Server.Build(new[] { "--urls", "http://127.0.0.1:0", "--editors", "alice" }.Concat(options).ToArray());
        _app.StartAsync().GetAwaiter().GetResult();
        // This is read after start, so it carries the bound port rather than 0.
        Url = _app.Urls.First();
    }

    /// <summary>An account made through the API, with its session token.</summary>
    public string Register(string username, string password = "motdepasse1", string displayName = null)
    {
        var answer = Call(HttpMethod.Post, "/api/auth/register", new { username, email = username + "@exemple.com", password, displayName = displayName ?? username });
        return answer.RootElement.GetProperty("token").GetString();
    }

    /// <summary>A guide written through the API by an editor; its id.</summary>
    public string Guide(string token, string title, string content) =>
        Call(HttpMethod.Post, "/api/guides", new { title, content }, token).RootElement.GetProperty("id").GetString();

    /// <summary>
    /// An empty reply body is parsed as the JSON literal null, since parsing an empty string would
    /// throw.
    /// </summary>
    public JsonDocument Call(HttpMethod method, string path, object body = null, string token = null) =>
        JsonDocument.Parse(Send(method, path, body, token).Content.ReadAsStringAsync().Result is { Length: > 0 } text ? text : "null");

    public HttpResponseMessage Send(HttpMethod method, string path, object body = null, string token = null)
    {
        var request = new HttpRequestMessage(method, Url + path);
        if (body != null) request.Content = JsonContent.Create(body);
        if (token != null) request.Headers.Authorization = new("Bearer", token);
        return Http.Send(request);
    }

    public void Dispose() => _app.StopAsync().GetAwaiter().GetResult();
}

/// <summary>What is printed on the console while it is open (the server's "mail").</summary>
sealed class ConsoleCapture : IDisposable
{
    readonly TextWriter _previous = Console.Out;
    readonly StringWriter _text = new();

    /// <summary>
    /// The writer is synchronized because server threads may print while the test reads Text.
    /// </summary>
    public ConsoleCapture() => Console.SetOut(TextWriter.Synchronized(_text));
    public string Text => _text.ToString();
    public void Dispose() => Console.SetOut(_previous);
}
