/*
 * Runs the launcher as a separate process, the way a player would, against a fresh World for each
 * test. Each test publishes builds, launches, and checks the exit code, the output, the player's
 * folder and the server's log of answers. Several tests call Install first for a 1.0 install and
 * clear the log, so that later counts cover only the run under test.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace IsoDungeons.Launcher.Tests;

/// <summary>The launcher's jobs, each run as a player runs it against the stand-in builds server.</summary>
public sealed class Jobs
{
    /// <summary>
    /// Counts only 200 answers under the commit's folder, so partial 206 answers and the manifest
    /// and latest.json, which sit beside the folder, are not counted.
    /// </summary>
    private static int Downloads(World world, string commit) => world.Requests.Count(r => r.StartsWith("200 /windows/" + commit + "/"));

    [Fact]
    public async Task FirstInstallDownloadsEachContentOnce()
    {
        await using World world = await World.Start();
        string commit = world.Publish("1.0", World.FirstBuild);
        Run run = await world.Launch("--no-launch");
        Assert.Equal(0, run.Exit);
        Assert.Contains($"Installing IsoDungeons v1.0 ({commit[..7]})", run.Output);
        Assert.Contains("Downloading: ", run.Output);
        // FirstBuild has four files, but a.pak and b.pak both hold "same", so three downloads mean
        // that the shared content was fetched once for both paths.
        Assert.Equal(3, Downloads(world, commit));
        Assert.Equal("same", File.ReadAllText(world.InGame("data/b.pak")));
        Assert.Contains(commit, world.Installed);
        // With --no-launch, the game's started.txt is never written.
        Assert.False(File.Exists(world.Started));
    }

    [Fact]
    public async Task NothingNewDownloadsNothing()
    {
        await using World world = await World.Start();
        string commit = await world.Install();
        // Clears the answers to Install's launch so that the count covers only the second run.
        world.Requests.Clear();
        Run run = await world.Launch("--no-launch");
        Assert.Contains($"IsoDungeons v1.0 ({commit[..7]}) is up to date.", run.Output);
        Assert.Equal(0, Downloads(world, commit));
    }

    [Fact]
    public async Task NewerBuildDownloadsOnlyWhatChangedAndRemovesWhatWent()
    {
        await using World world = await World.Start();
        await world.Install();
        // Against 1.0, the exe is unchanged, both paks change to the same new content, and
        // maps/old/m1.map is gone, so exactly one download is expected.
        string commit = world.Publish("1.1", new() { ["IsoDungeons.exe"] = World.Game, ["data/a.pak"] = "new", ["data/b.pak"] = "new" });
        Run run = await world.Launch("--no-launch");
        Assert.Contains("Updating to IsoDungeons v1.1", run.Output);
        Assert.Equal(1, Downloads(world, commit));
        Assert.Equal("new", File.ReadAllText(world.InGame("data/a.pak")));
        // Checks that the emptied maps folder is removed as well, not just m1.map.
        Assert.False(Directory.Exists(world.InGame("maps")));
        Assert.Contains(commit, world.Installed);
    }

    [Fact]
    public async Task VerifyFindsWhatSizeAndTimeHide()
    {
        await using World world = await World.Start();
        await world.Install();
        string pak = world.InGame("data/a.pak");
        DateTime written = File.GetLastWriteTimeUtc(pak);
        // "SAME" has the same length as "same", and the old write time is restored, so size and
        // time alone can't reveal the change.
        File.WriteAllText(pak, "SAME");
        File.SetLastWriteTimeUtc(pak, written);
        // Without --verify, the file passes on size and time, and the edit survives.
        Assert.Contains("is up to date.", (await world.Launch("--no-launch")).Output);
        Assert.Equal("SAME", File.ReadAllText(pak));
        // --verify hashes all four files and restores a.pak from the server.
        Assert.Contains("1 of 4 files changed", (await world.Launch("--no-launch", "--verify")).Output);
        Assert.Equal("same", File.ReadAllText(pak));
    }

    [Fact]
    public async Task GameStartsInItsFolderWithTheArgumentsAfterDashes()
    {
        await using World world = await World.Start();
        await world.Install();
        // Everything after "--" goes to the game; "two words" has to arrive as one argument.
        Run run = await world.Launch("--", "--windowed", "two words");
        Assert.Contains("Starting IsoDungeons v1.0", run.Output);
        // The game writes its working folder first, so the first line shows that it was started in
        // the game folder.
        Assert.Equal([Path.Combine(world.Dir, "game"), "--windowed", "two words"], world.GameStarted());
    }

    [Fact]
    public async Task ServerDownStartsWhatIsInstalledOrSaysSo()
    {
        await using World world = await World.Start();
        await world.Install();
        // Binds port 0 to get a free port and stops listening at once, so connecting to it is
        // refused.
        TcpListener closed = new(IPAddress.Loopback, 0);
        closed.Start();
        string dead = $"http://127.0.0.1:{((IPEndPoint)closed.LocalEndpoint).Port}/";
        closed.Stop();
        // Without --no-launch, the installed 1.0 should still start even though the server is
        // down.
        Run run = await World.Run(World.Launcher, World.WithPassword, "--server", dead, "--dir", world.Dir);
        Assert.Contains("The server can't be reached, so IsoDungeons v1.0 stays as it is.", run.Output);
        Assert.Equal(0, run.Exit);
        world.GameStarted();
        // A folder with nothing installed has nothing to fall back on, so the run must fail with a
        // readable error and no stack trace lines.
        run = await World.Run(World.Launcher, World.WithPassword, "--server", dead, "--dir", Path.Combine(world.Root, "empty"));
        Assert.Equal(1, run.Exit);
        Assert.Contains("Connection refused", run.Output);
        Assert.DoesNotContain(" at ", run.Output);
    }

    [Fact]
    public async Task PasswordComesFromTheSettingsOrIsAskedForInATerminalOnly()
    {
        await using World world = await World.Start();
        world.Publish("1.0", World.FirstBuild);
        // World.Run closes the launcher's input and removes ISODUNGEONS_PASSWORD, so there is
        // neither a terminal to ask in nor a password.
        Run run = await World.Run(World.Launcher, [], "--server", world.Url, "--dir", world.Dir, "--no-launch");
        Assert.Equal(1, run.Exit);
        Assert.Contains("The launcher needs the play-test password: run it in a terminal once, or set ISODUNGEONS_PASSWORD.", run.Output);
        // Writes the settings file by hand; the second run passes neither --server nor a password,
        // so both must come from launcher.json.
        File.WriteAllText(Path.Combine(world.Dir, "launcher.json"), $$"""{"server": "{{world.Url}}", "password": "{{World.Password}}"}""");
        run = await World.Run(World.Launcher, [], "--dir", world.Dir, "--no-launch");
        Assert.Contains("Installing IsoDungeons v1.0", run.Output);
    }

    [Fact]
    public async Task SelfUpdateRunsTheServersReleaseInsteadOfAnotherCommit()
    {
        await using World world = await World.Start();
        world.Publish("1.0", World.FirstBuild);
        // Copies the launcher next to its own file named IsoDungeonsLauncher, so that a
        // self-update replaces this copy instead of the tests' build.
        string folder = Directory.CreateDirectory(Path.Combine(world.Root, "launcher")).FullName, launcher = Path.Combine(folder, "IsoDungeonsLauncher");
        foreach (string file in Directory.EnumerateFiles(AppContext.BaseDirectory, "IsoDungeonsLauncher*"))
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
        // A leftover .old file; the first run is expected to delete it.
        File.WriteAllText(launcher + ".old", "the launcher before");
        string release = Path.Combine(world.Root, "release");
        // The release is a shell script that echoes its arguments and exits with 7, so the test
        // can tell that it, and not the old launcher, ran.
        File.WriteAllText(release, "#!/bin/sh\necho \"The new launcher ran with $*.\"\nexit 7\n");

        // Published under the launcher's own commit, so the launcher must not fetch anything from
        // launcher/.
        IsoDungeons.BuildsServer.BuildsServer.PublishLauncher(world.Site, release, World.Commit);
        Run run = await World.Run(launcher, World.WithPassword, "--server", world.Url, "--dir", world.Dir, "--no-launch");
        Assert.Equal(0, run.Exit);
        Assert.DoesNotContain(world.Requests, r => r.Contains("/launcher/"));
        Assert.False(File.Exists(launcher + ".old"));

        // Forty f's never match the launcher's commit, so this run must download the release, put
        // it in the launcher's place and run it with the same arguments.
        IsoDungeons.BuildsServer.BuildsServer.PublishLauncher(world.Site, release, new string('f', 40));
        // No --server here; the first run saved the server in launcher.json.
        run = await World.Run(launcher, World.WithPassword, "--dir", world.Dir, "--no-launch");
        // Exit 7 is the script's, passed on by the launcher.
        Assert.Equal(7, run.Exit);
        Assert.Contains($"The new launcher ran with --dir {world.Dir} --no-launch.", run.Output);
        Assert.Equal(File.ReadAllText(release), File.ReadAllText(launcher));
    }

    [Fact]
    public async Task CommandLine()
    {
        // --version prints the first seven characters of the commit from the assembly's
        // informational version.
        Assert.Equal(World.Commit[..7], (await World.Run(World.Launcher, [], "--version")).Output.Trim());
        Assert.Contains("Usage: IsoDungeonsLauncher", (await World.Run(World.Launcher, [], "--help")).Output);
        Run run = await World.Run(World.Launcher, [], "--bogus");
        Assert.Equal(2, run.Exit);
        Assert.Contains("Unknown option --bogus.", run.Output);
        Assert.Contains("Usage: IsoDungeonsLauncher", run.Output);

        await using World world = await World.Start();
        world.Publish("1.0", World.FirstBuild);
        await world.Launch("--no-launch");
        // The first launch saves the server URL in the settings, and the next run relies on it
        // instead of --server.
        Assert.Contains(world.Url, File.ReadAllText(Path.Combine(world.Dir, "launcher.json")));
        run = await World.Run(World.Launcher, World.WithPassword, "--dir", world.Dir, "--no-launch");
        Assert.Contains("is up to date.", run.Output);
    }

    [Fact]
    public async Task OneLauncherPerFolder()
    {
        await using World world = await World.Start();
        world.Publish("1.0", World.FirstBuild);
        Directory.CreateDirectory(world.Dir);
        // Holds launcher.lock open with FileShare.None, so the launcher can't take the lock and
        // must exit with 1.
        using (File.Open(Path.Combine(world.Dir, "launcher.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        {
            Run run = await world.Launch("--no-launch");
            Assert.Equal(1, run.Exit);
            Assert.Contains("Another launcher is already running.", run.Output);
        }
    }

    [Fact]
    public async Task BrokenDownloadIsResumedAndABadOneTriedAgain()
    {
        await using World world = await World.Start();
        // 100,000 random bytes become 133,336 base64 characters, far larger than the 40,000
        // written in advance.
        string content = Convert.ToBase64String(RandomNumberGenerator.GetBytes(100_000));
        string commit = world.Publish("1.0", new() { ["data/big.pak"] = content });
        string served = Path.Combine(world.Site, "windows", commit, "data/big.pak");
        // Partial downloads are staged as the content's SHA-256 plus .part, so the launcher treats
        // this file as a download cut off after 40,000 bytes.
        string sha256 = Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(content)));
        Directory.CreateDirectory(Path.Combine(world.Dir, "staging"));
        File.WriteAllText(Path.Combine(world.Dir, "staging", sha256 + ".part"), content[..40_000]);
        Assert.Equal(0, (await world.Launch("--no-launch")).Exit);
        // The launcher resumes from byte 40000, and the server answers 206.
        Assert.Contains($"206 /windows/{commit}/data/big.pak bytes=40000-", world.Requests);
        Assert.Equal(content, File.ReadAllText(world.InGame("data/big.pak")));

        // Uppercasing keeps the length but changes the hash, so the first download of this round
        // fails its checksum.
        File.WriteAllText(served, content.ToUpperInvariant());
        File.Delete(world.InGame("data/big.pak"));
        world.Requests.Clear();
        Task<Run> launch = world.Launch("--no-launch");
        // The server logs an answer only after it has been sent, so once big.pak shows up, the bad
        // bytes are out and the good ones can be restored for the retry.
        while (!world.Requests.Any(r => r.Contains("big.pak")))
            await Task.Delay(20);
        File.WriteAllText(served, content);
        Run run = await launch;
        Assert.Contains("The download doesn't match its checksum. Trying again.", run.Output);
        Assert.Equal(content, File.ReadAllText(world.InGame("data/big.pak")));
    }
}
