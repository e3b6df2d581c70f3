/*
 * Runs one launch from the command line. Options are parsed first, then the install folder, named
 * per edition, gets its settings, with any server override saved into them. Next come a
 * self-update, a lock on the folder, the newest manifest and the update, before the game starts
 * with the arguments after --. Failures of the kinds the player can act on print only their
 * message, and any other prints the whole exception. Exit codes are 0 when done or printed, 2 for
 * a bad option, 1 for a failure, or the exit code of the self-updated launcher.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace IsoDungeons.Launcher;

internal static partial class Program
{
    /// <summary>
    /// Taken from the informational version's text after the '+' and cut to seven characters, or
    /// "dev" when there is none; SelfUpdate skips itself on "dev" and compares the server's commit
    /// against this prefix.
    /// </summary>
    public static string Version { get; } = LauncherVersion();

    /// <summary>"community" when this compile is the community edition: names the folder and the console's title, so the two installs stay apart and say which one they are. Compiled in as assembly metadata.</summary>
    public static string? Edition { get; } = Metadata("Edition");

    /// <summary>The edition's folder on the server, with a trailing slash; empty when there's no edition.</summary>
    public static string ServerFolder { get; } = Edition is { } e ? e + "/" : "";

    /// <summary>The builds server's password, compiled in as assembly metadata; the environment's password is tried before it.</summary>
    public static string? BuiltInPassword { get; } = Metadata("BuildsPassword");

    private const string Help = """
        Usage: IsoDungeonsLauncher [options] [-- arguments for the game]

          --verify        hash every installed file instead of trusting the sizes and times of the last check
          --no-launch     update, but don't start the game
          --dir FOLDER    where the game and the launcher's settings go
          --server URL    the build server (kept in the settings)
          --version       print the launcher's version

        The password can also come from ISODUNGEONS_PASSWORD.
        """;

    /// <summary>
    /// A key that's missing and one whose value is empty both give null, so Edition and
    /// BuiltInPassword are never empty strings.
    /// </summary>
    private static string? Metadata(string key) => typeof(Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(a => a.Key == key)?.Value is { Length: > 0 } value ? value : null;

    private static async Task<int> Main(string[] args)
    {
        // Without --dir, each edition gets its own folder under local app data, for example
        // IsoDungeons-community beside the plain IsoDungeons.
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            Edition is null ? "IsoDungeons" : "IsoDungeons-" + Edition);
        string? serverOverride = null;
        bool verify = false, launch = true, selfUpdate = true;
        List<string> gameArguments = [];

        for (int i = 0; i < args.Length; i++)
            switch (args[i])
            {
                case "--verify": verify = true; break;
                case "--no-launch": launch = false; break;
                case "--no-self-update": selfUpdate = false; break;
                // The when guard needs a following value: a trailing --dir or --server with
                // nothing after it falls through to default and is reported as an unknown option,
                // with exit code 2.
                case "--dir" when i + 1 < args.Length: folder = Path.GetFullPath(args[++i]); break;
                case "--server" when i + 1 < args.Length: serverOverride = args[++i]; break;
                // Everything after -- goes to the game untouched, and setting i to the length ends
                // the loop.
                case "--": gameArguments.AddRange(args[(i + 1)..]); i = args.Length; break;
                case "--version":
                    Console.WriteLine(Version);
                    return 0;
                case "-h" or "--help":
                    Console.WriteLine(Help);
                    return 0;
                default:
                    Console.Error.WriteLine($"Unknown option {args[i]}.\n\n{Help}");
                    return 2;
            }

        try
        {
            Console.WriteLine(Console.Title = Edition is null ? $"IsoDungeons launcher ({Version})" : $"IsoDungeons {Edition} edition launcher ({Version})");
            Directory.CreateDirectory(folder);
            string settingsPath = Path.Combine(folder, "launcher.json");
            Settings settings = JsonFiles.Load<Settings>(settingsPath, JsonFiles.Default.Settings) ?? new Settings();
            // The override is written into the settings file, so later runs without --server keep
            // using it.
            if (serverOverride is not null && serverOverride != settings.Server)
            {
                settings.Server = serverOverride;
                settings.Save(settingsPath);
            }
            using Server server = new(settings, settingsPath);

            // The launcher updates itself before it's trusted to update anything else.
            if (selfUpdate && await SelfUpdate.Run(server, args) is { } exitCode)
                return exitCode;

            // One per folder: two could at the same time update the same files.
            using FileStream onlyOne = Lock(folder)
                ?? throw new LauncherException("Another launcher is already running.");
            Install install = new(folder, Platform.Current);
            // Null only when the server is unreachable and a version is installed; the update is
            // then skipped and the installed build launches.
            Manifest? remote = await Manifest(server, install);
            if (remote is not null)
                await install.Update(server, remote, verify);
            if (launch)
                install.Launch(gameArguments);
            return 0;
        }
        catch (Exception e)
        {
            // Expected kinds show just their message; anything else prints the full exception with
            // its stack trace.
            bool expected = e is LauncherException or HttpRequestException or IOException or UnauthorizedAccessException;
            Console.Error.WriteLine(expected ? $"\n{e.Message}" : $"\n{e}");
            // Holds the window open so the message can be read, unless input is redirected and no
            // one could press Enter.
            if (!Console.IsInputRedirected)
            {
                Console.Error.WriteLine("Press Enter to close.");
                Console.ReadLine();
            }
            return 1;
        }
    }

    /// <summary>The newest build's manifest; null when the server can't be reached and a complete build is installed, which then starts as it is.</summary>
    private static async Task<Manifest?> Manifest(Server server, Install install)
    {
        try
        {
            // Two requests: the platform's latest.json names the manifest's path, which is then
            // fetched relative to the edition's server folder.
            Latest latest = (await server.GetJson($"{Platform.Current.Name}/latest.json", JsonFiles.Default.Latest))!;
            return await server.GetJson(latest.Manifest, JsonFiles.Default.Manifest);
        }
        catch (Exception e) when (Server.Unreachable(e) && install.Version is not null)
        {
            Console.WriteLine($"The server can't be reached, so IsoDungeons v{install.Version} stays as it is.");
            return null;
        }
    }

    private static FileStream? Lock(string folder)
    {
        // FileShare.None makes a second launcher's open fail with IOException, which gives null;
        // the lock lasts as long as Main keeps the stream open.
        try { return new(Path.Combine(folder, "launcher.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) { return null; }
    }

    private static string LauncherVersion()
    {
        string? informational = typeof(Program).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        int plus = informational?.IndexOf('+') ?? -1;
        // For example, "1.2.0+abc1234ef" has its '+' at 5, leaving "abc1234ef", which is cut to
        // min(7, 9) = 7 characters: "abc1234"; a shorter suffix stays whole.
        return plus < 0 ? "dev" : informational![(plus + 1)..][..Math.Min(7, informational.Length - plus - 1)];
    }
}
