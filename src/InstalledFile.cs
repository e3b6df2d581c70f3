/*
 * Holds one installed file's size, modified value and SHA-256 string.
 */
namespace IsoDungeons.Launcher;

internal sealed record InstalledFile(long Size, long Modified, string Sha256);
