/*
 * Immutable record pairing a commit with launcher files keyed by string.
 */
namespace IsoDungeons.Launcher;

internal sealed record LauncherRelease(string Commit, Dictionary<string, LauncherFile> Files);
