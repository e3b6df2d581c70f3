/*
 * Builds the launcher twice, as the community edition and with the play-test password compiled in,
 * then runs each build against its own server to check which folder it reads, where it installs
 * and which password it sends. Builds is an xunit class fixture, so both builds run once before
 * the Editions tests, and their temp folder is deleted after the last one.
 */
using System.Diagnostics;

namespace IsoDungeons.Launcher.Tests;

/// <summary>The launcher built as the community edition and with a password compiled in, each into a folder of its own.</summary>
public sealed class Builds : IDisposable
{
    private readonly string artifacts = Directory.CreateTempSubdirectory("isodungeons-builds-").FullName;
    public readonly string Community, WithPassword;

    public Builds()
    {
        Community = Build("-p:Edition=community");
        WithPassword = Build("-p:BuildsPassword=" + World.Password);
    }

    private string Build(string property)
    {
        string project = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src/IsoDungeonsLauncher.csproj"));
        // Names the output folder after the property: "-p:Edition=community" gives Edition and
        // "-p:BuildsPassword=s3cret" gives BuildsPassword, so the password never lands in a path.
        string output = Path.Combine(artifacts, property.Split('=')[0].TrimStart('-', 'p', ':'));
        using Process build = Process.Start(new ProcessStartInfo("dotnet", ["build", project, property, "-o", output, "--artifacts-path", output + ".obj", "--disable-build-servers"]) { RedirectStandardOutput = true })!;
        // Reads the build's output to its end before waiting, because a full output pipe would
        // otherwise stall dotnet build; the log then serves as the failure message.
        string log = build.StandardOutput.ReadToEnd();
        build.WaitForExit();
        Assert.True(build.ExitCode == 0, log);
        return Path.Combine(output, "IsoDungeonsLauncher.dll");
    }

    public void Dispose() => Directory.Delete(artifacts, true);
}

public sealed class Editions(Builds builds) : IClassFixture<Builds>
{
    [Fact]
    public async Task CommunityEditionInstallsFromItsOpenFolderIntoItsOwn()
    {
        await using World world = await World.Start();
        world.Publish("1.0", World.FirstBuild, "community");
        string data = Directory.CreateDirectory(Path.Combine(world.Root, "data")).FullName;
        // No password is set, and the build is published under community/, which the server lets
        // through without Basic auth; with no --dir, XDG_DATA_HOME decides the data folder.
        Run run = await World.Run(builds.Community, new() { ["XDG_DATA_HOME"] = data }, "--server", world.Url, "--no-launch");
        Assert.StartsWith($"IsoDungeons community edition launcher ({World.Commit[..7]})", run.Output);
        Assert.Contains("Installing IsoDungeons v1.0", run.Output);
        Assert.True(File.Exists(Path.Combine(data, "IsoDungeons-community", "game", "IsoDungeons.exe")));
        Assert.False(Directory.Exists(Path.Combine(data, "IsoDungeons")));
        Assert.DoesNotContain(world.Requests, r => r.StartsWith("401"));
    }

    [Fact]
    public async Task BuiltInPasswordIsTriedAfterTheEnvironmentsOne()
    {
        await using (World world = await World.Start())
        {
            world.Publish("1.0", World.FirstBuild);
            Assert.Contains("Installing IsoDungeons v1.0", (await World.Run(builds.WithPassword, [], "--server", world.Url, "--dir", world.Dir, "--no-launch")).Output);
        }
        // This server wants "another" while the compiled-in password is s3cret, so a run with no
        // 401 shows that the environment's password was sent first.
        await using (World world = await World.Start("another"))
        {
            world.Publish("1.0", World.FirstBuild);
            Run run = await World.Run(builds.WithPassword, new() { ["ISODUNGEONS_PASSWORD"] = "another" }, "--server", world.Url, "--dir", world.Dir, "--no-launch");
            Assert.Contains("Installing IsoDungeons v1.0", run.Output);
            Assert.DoesNotContain(world.Requests, r => r.StartsWith("401"));
        }
    }
}
