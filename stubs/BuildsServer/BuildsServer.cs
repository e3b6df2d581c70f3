// Stands in for the studio's builds server, which can't be had here: serves a folder over HTTP on 127.0.0.1
// behind Basic auth (community/ open to all), and publishes game builds and launcher releases into it.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;

namespace IsoDungeons.BuildsServer;

public static class BuildsServer
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>Serves <c>folder</c> on 127.0.0.1:<c>port</c> (0 picks one) and tells <c>log</c> of each answer: status, path and range.</summary>
    public static async Task<WebApplication> Start(string folder, int port, string user, string password, Action<string> log)
    {
        WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        WebApplication app = builder.Build();
        string expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
        app.Use(async (context, next) =>
        {
            if (context.Request.Path.StartsWithSegments("/community") || context.Request.Headers.Authorization == expected)
                await next();
            else
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                context.Response.Headers.WWWAuthenticate = "Basic realm=\"builds\"";
            }
            log($"{context.Response.StatusCode} {context.Request.Path} {context.Request.Headers.Range}".TrimEnd());
        });
        app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(Path.GetFullPath(folder)), ServeUnknownFileTypes = true });
        await app.StartAsync();
        return app;
    }

    /// <summary>Publishes the game folder <c>game</c> as a new windows build: its files, its manifest, and latest.json pointing at it. Returns the build's commit.</summary>
    public static string PublishBuild(string folder, string game, string version)
    {
        var files = Directory.EnumerateFiles(game, "*", SearchOption.AllDirectories).Order().Select(path => new
        {
            Path = Path.GetRelativePath(game, path).Replace('\\', '/'),
            Size = new FileInfo(path).Length,
            Sha256 = Sha256(path),
            Executable = path.EndsWith(".exe"),
        }).ToList();
        string commit = Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(version + string.Concat(files.Select(f => $"\n{f.Path} {f.Sha256}")))));
        foreach (var file in files)
        {
            string target = Path.Combine(folder, "windows", commit, file.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(Path.Combine(game, file.Path), target, true);
        }
        Write(Path.Combine(folder, "windows", commit + ".json"), new { version, commit, platform = "windows", files });
        Write(Path.Combine(folder, "windows", "latest.json"), new { version, tag = "v" + version, build = commit, manifest = $"windows/{commit}.json" });
        return commit;
    }

    /// <summary>Publishes <c>launcher</c>, built from <c>commit</c>, as the launcher's release for windows.</summary>
    public static void PublishLauncher(string folder, string launcher, string commit)
    {
        string path = $"launcher/{commit}/{Path.GetFileName(launcher)}";
        Directory.CreateDirectory(Path.Combine(folder, "launcher", commit));
        File.Copy(launcher, Path.Combine(folder, path), true);
        Write(Path.Combine(folder, "launcher.json"), new { commit, files = new { windows = new { path, size = new FileInfo(launcher).Length, sha256 = Sha256(launcher) } } });
    }

    private static string Sha256(string path)
    {
        using FileStream file = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(file));
    }

    private static void Write(string path, object value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(value, Json));
    }
}
