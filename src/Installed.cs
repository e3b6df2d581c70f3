/*
 * Records an installed build's identifiers, signed flag and per-file entries keyed by string;
 * Files starts empty.
 */
namespace IsoDungeons.Launcher;

internal sealed class Installed
{
    public string? Build   { get; set; }
    public string? Version { get; set; }
    public bool Signed     { get; set; }
    public Dictionary<string, InstalledFile> Files { get; set; } = new();
}
