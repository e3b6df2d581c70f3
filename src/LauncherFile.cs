/*
 * Describes one file by its path, size and SHA-256 string.
 */
namespace IsoDungeons.Launcher;

internal sealed record LauncherFile(string Path, long Size, string Sha256);
