using System.Diagnostics;

namespace IsoDungeons.Launcher;

/// <summary>Replaces the running launcher with the server's release and runs that instead, so that every launch is made by the newest launcher.</summary>
internal static partial class SelfUpdate
{
    /// <summary>The exit code of the new launcher that took this one's place; null to go on with this one.</summary>
    public static async Task<int?> Run(Server server, string[] args)
    {
        // Started as `dotnet IsoDungeonsLauncher.dll`, the process is the dotnet host, which must never be touched.
        if (Program.Version == "dev" || Environment.ProcessPath is not { } running || Path.GetFileNameWithoutExtension(running) != typeof(Program).Assembly.GetName().Name)
            return null;
        // The replaced launcher is moved aside under this name.
        string aside = running + ".old";
        // Removes the copy an earlier update moved aside.
        try { File.Delete(aside); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { } // The old launcher still runs, waiting on this one.

        LauncherRelease release;
        try { release = (await server.GetJson("launcher.json", JsonFiles.Default.LauncherRelease))!; }
        catch (Exception e) when (Server.Unreachable(e)) { return null; }
        // Program.Version holds at most seven characters of a commit, so a prefix match means the
        // same release. A release with no file for this platform keeps the current launcher.
        if (release.Commit.StartsWith(Program.Version) || !release.Files.TryGetValue(Platform.Current.Name, out LauncherFile? file))
            return null;

        Console.WriteLine($"Updating the launcher to {release.Commit[..7]}.");
        // Named by its content: a file another release left here can't pass for this one.
        string download = running + "." + file.Sha256;
        using (Progress progress = new("Downloading the launcher", file.Size))
            await server.Download(file.Path, file.Size, file.Sha256, download, progress, CancellationToken.None);
        // The new file inherits the running one's mode, including its execute bits.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(download, File.GetUnixFileMode(running));
        // Windows lets a running .exe be renamed, not overwritten.
        File.Move(running, aside, true);
        File.Move(download, running);

        using Process process = Process.Start(new ProcessStartInfo(running, args) { UseShellExecute = false })!;
        // Waits so the new launcher's exit code becomes this process's own.
        await process.WaitForExitAsync();
        return process.ExitCode;
    }
}
