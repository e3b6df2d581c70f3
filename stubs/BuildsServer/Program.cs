// Stands in for the studio's builds server, which can't be had here; see BuildsServer.cs and the README.
using IsoDungeons.BuildsServer;

switch (args)
{
    case ["serve", var folder, var port, var user, var password]:
        await using (var app = await BuildsServer.Start(folder, int.Parse(port), user, password, Console.WriteLine))
        {
            Console.WriteLine($"Serving {Path.GetFullPath(folder)} on {string.Join(", ", app.Urls)}; Ctrl+C stops it.");
            await app.WaitForShutdownAsync();
        }
        return 0;
    case ["build", var folder, var game, var version]:
        Console.WriteLine($"Published build {BuildsServer.PublishBuild(folder, game, version)}.");
        return 0;
    case ["launcher", var folder, var file, var commit]:
        BuildsServer.PublishLauncher(folder, file, commit);
        Console.WriteLine($"Published the launcher of {commit}.");
        return 0;
    default:
        Console.Error.WriteLine("""
            Usage: BuildsServer serve FOLDER PORT USER PASSWORD
                   BuildsServer build FOLDER GAME-FOLDER VERSION     (FOLDER/community for the community edition)
                   BuildsServer launcher FOLDER FILE COMMIT
            """);
        return 2;
}
