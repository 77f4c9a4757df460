// Replacement for the Canevas REST server, written from the client's calls (ApiClient.cs and their
// callers): ASP.NET Core minimal API, data in memory, JSON camelCase, Bearer tokens, errors as
// {"message": "…"} in French. The password-reset code is "mailed" by printing it on this console.
//
//   dotnet run --project stubs/CanevasServer -- [--urls http://localhost:5080] [--editors alice,bob]
//       [--minimum-client-version 1.2.0] [--download-url https://…] [--message "…"] [--release-version 1.2.0]
using System.Security.Cryptography;
using System.Text;
using Canevas.Core;
using Canevas.Update;

namespace CanevasServer;

public static class Server
{
    public const string ServerVersion = "1.0.0";

    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls(BuildInfo.DevServerUrl);
        var config = builder.Configuration;
        var editors = (config["editors"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var release = Release.Publish(config["release-version"], config["release-key"]);

        var store = new Store(editors)
        {
            MinimumClientVersion = config["minimum-client-version"] ?? "",
            DownloadUrl = config["download-url"] ?? "",
            Message = config["message"] ?? "",
        };
        builder.Services.AddSingleton(store);
        var app = builder.Build();
        var context = new Api(store);

        // Clients below the minimum version get 426 with the version information (not on /api/version,
        // which tells them the policy, nor on /health and /download/, which the update needs).
        app.Use(async (http, next) =>
        {
            var path = http.Request.Path.Value ?? "";
            if (path.StartsWith("/api/", StringComparison.Ordinal) && path != "/api/version"
                && http.Request.Headers.TryGetValue(AppVersion.HeaderName, out var client)
                && AppVersion.IsUpdateRequired(client.ToString(), store.MinimumClientVersion))
            {
                http.Response.StatusCode = StatusCodes.Status426UpgradeRequired;
                await http.Response.WriteAsJsonAsync(store.VersionInfo);
                return;
            }
            await next(http);
        });

        app.MapGet("/health", () => Results.Ok(new { status = "ok" }));
        app.MapGet("/api/version", () => Results.Ok(store.VersionInfo));
        app.MapGet("/download/{file}", (string file) => release.TryGetValue(file, out var content)
            ? Results.Bytes(content.Bytes, content.Type, file)
            : Api.Error(404, "Fichier introuvable."));

        context.MapAuth(app);
        context.MapCanvases(app);
        context.MapGuides(app);
        return app;
    }
}

/// <summary>
/// The release this server publishes under /download/: for each published channel, the signed envelope
/// and an installer of at least <see cref="UpdateValidator.MinInstallerSize"/> bytes, signed at start-up
/// with the release agent's key (stubs/release) through the project's own ReleaseSignature and SignedManifest.
/// </summary>
static class Release
{
    public static Dictionary<string, (byte[] Bytes, string Type)> Publish(string? version, string? keyPath)
    {
        var files = new Dictionary<string, (byte[], string)>();
        if (string.IsNullOrWhiteSpace(version)) return files;
        var key = File.ReadAllText(keyPath ?? Path.Combine(AppContext.BaseDirectory, "release-private-key.pem"));
        foreach (var channel in new[] { ReleaseChannel.Production, ReleaseChannel.Staging, ReleaseChannel.Preview })
        {
            var name = UpdateFiles.InstallerFileName(channel, version);
            var installer = new byte[UpdateValidator.MinInstallerSize];
            Encoding.UTF8.GetBytes($"Installateur de remplacement {name}").CopyTo(installer, 0);
            var manifest = new ReleaseManifest
            {
                Version = version,
                Channel = UpdateFiles.ChannelName(channel),
                Installer = name,
                Size = installer.Length,
                Sha256 = Convert.ToHexString(SHA256.HashData(installer)).ToLowerInvariant(),
            }.ToJsonBytes();
            var envelope = SignedManifest.Create(manifest, ReleaseSignature.Sign(manifest, key)).ToJson();
            files[UpdateFiles.EnvelopeFileName(channel)] = (Encoding.UTF8.GetBytes(envelope), "application/json");
            files[name] = (installer, "application/octet-stream");
        }
        return files;
    }
}
