using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using Microsoft.AspNetCore.Builder;
using Stub = IsoDungeons.BuildsServer.BuildsServer;

namespace IsoDungeons.Launcher.Tests;

/// <summary>
/// Output is standard output followed by standard error, not interleaved.
/// </summary>
public sealed record Run(int Exit, string Output);

/// <summary>One test's world: the stand-in builds server on 127.0.0.1 with a folder of its own, and a player's folder that the launcher, run as a process with its input redirected, keeps.</summary>
public sealed class World : IAsyncDisposable
{
    public const string Password = "s3cret";
    /// <summary>The stand-in game: it writes where it runs and its arguments, one a line, to started.txt.</summary>
    public const string Game = "#!/bin/sh\nprintf '%s\\n' \"$(pwd)\" \"$@\" > started.tmp && mv started.tmp started.txt\n";
    /// <summary>
    /// a.pak and b.pak share their content; maps/old exists only in this build.
    /// </summary>
    public static readonly Dictionary<string, string> FirstBuild = new()
    {
        ["IsoDungeons.exe"] = Game, ["data/a.pak"] = "same", ["data/b.pak"] = "same", ["maps/old/m1.map"] = "m1",
    };
    /// <summary>The launcher as the tests' build has it, and the commit that both were built from.</summary>
    public static readonly string Launcher = Path.Combine(AppContext.BaseDirectory, "IsoDungeonsLauncher.dll");
    /// <summary>
    /// The informational version is "version+commit"; without a '+' this throws.
    /// </summary>
    public static readonly string Commit = typeof(World).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion.Split('+')[1];

    public readonly string Root = Directory.CreateTempSubdirectory("isodungeons-").FullName;
    /// <summary>Each answer of the server: status, path and range.</summary>
    public readonly ConcurrentQueue<string> Requests = new();
    private WebApplication server = null!;

    /// <summary>
    /// Another password lets a test serve what the built-in password can't open.
    /// </summary>
    public static async Task<World> Start(string password = Password)
    {
        World world = new();
        // Port 0 lets the server pick a free port; Url reads it back.
        world.server = await Stub.Start(Directory.CreateDirectory(world.Site).FullName, 0, "playtest", password, world.Requests.Enqueue);
        return world;
    }

    /// <summary>
    /// Urls have no trailing slash.
    /// </summary>
    public string Url => server.Urls.First() + "/";
    public string Site => Path.Combine(Root, "site");
    public string Dir => Path.Combine(Root, "player");
    public string InGame(string path) => Path.Combine(Dir, "game", path);
    public string Started => InGame("started.txt");
    public string Installed => File.ReadAllText(Path.Combine(Dir, "installed.json"));
    public static Dictionary<string, string> WithPassword => new() { ["ISODUNGEONS_PASSWORD"] = Password };

    /// <summary>Publishes a build of these files, by path, on the server; returns its commit.</summary>
    public string Publish(string version, Dictionary<string, string> files, string folder = "")
    {
        string game = Path.Combine(Root, "builds", version);
        foreach ((string path, string text) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(game, path))!);
            File.WriteAllText(Path.Combine(game, path), text);
        }
        // An empty folder publishes into the site itself; "community" into its open folder.
        return Stub.PublishBuild(Path.Combine(Site, folder), game, version);
    }

    /// <summary>The launcher of the tests' build, as a player runs it, with the password in the environment.</summary>
    public Task<Run> Launch(params string[] args) => Run(Launcher, WithPassword, ["--server", Url, "--dir", Dir, .. args]);

    /// <summary>The first build, installed, and its game runnable as a Windows build can't make it.</summary>
    public async Task<string> Install()
    {
        string commit = Publish("1.0", FirstBuild);
        Assert.Equal(0, (await Launch("--no-launch")).Exit);
        // 0b111_101_101 is 0755: rwxr-xr-x.
        File.SetUnixFileMode(InGame("IsoDungeons.exe"), (UnixFileMode)0b111_101_101);
        return commit;
    }

    /// <summary>A launcher, a .dll through dotnet or a file of its own, with these variables set and no password but theirs.</summary>
    public static async Task<Run> Run(string launcher, Dictionary<string, string> environment, params string[] args)
    {
        // A .dll runs through dotnet; any other file, like a shell-script release, runs itself.
        ProcessStartInfo info = launcher.EndsWith(".dll") ? new("dotnet", [launcher, .. args]) : new(launcher, args);
        info.RedirectStandardInput = info.RedirectStandardOutput = info.RedirectStandardError = true;
        // An inherited ISODUNGEONS_PASSWORD would leak into every run, so only the given variables
        // count.
        info.Environment.Remove("ISODUNGEONS_PASSWORD");
        foreach ((string name, string value) in environment)
            info.Environment[name] = value;
        using Process process = Process.Start(info)!;
        // Closing input at once means the launcher never gets a typed answer.
        process.StandardInput.Close();
        // Both streams are read while waiting, so neither pipe can fill and stall the launcher.
        Task<string> output = process.StandardOutput.ReadToEndAsync(), errors = process.StandardError.ReadToEndAsync();
        using CancellationTokenSource timeout = new(TimeSpan.FromMinutes(1));
        // After a minute the wait throws; either way the process tree is killed.
        try { await process.WaitForExitAsync(timeout.Token); }
        finally { process.Kill(true); }
        return new(process.ExitCode, await output + await errors);
    }

    /// <summary>Waits for the game, which the launcher doesn't wait for, to say it started.</summary>
    public string[] GameStarted()
    {
        // Polls every 50 ms and fails after 20 seconds.
        for (Stopwatch clock = Stopwatch.StartNew(); !File.Exists(Started); Thread.Sleep(50))
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(20), "The game didn't start.");
        return File.ReadAllLines(Started);
    }

    public async ValueTask DisposeAsync()
    {
        // The server stops before its folder is deleted.
        await server.DisposeAsync();
        Directory.Delete(Root, true);
    }
}
