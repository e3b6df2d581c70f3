/*
 * Holds the server address, user name and nullable password; Save writes this object to the given
 * path through JsonFiles.
 */
namespace IsoDungeons.Launcher;

internal sealed class Settings
{
    public string Server    { get; set; } = "https://builds.studio.example/";
    public string User      { get; set; } = "playtest";
    public string? Password { get; set; }

    public void Save(string path) => JsonFiles.Save(path, this, JsonFiles.Default.Settings);
}
