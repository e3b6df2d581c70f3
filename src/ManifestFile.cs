/*
 * One game file, judged stale by Size and Sha256; files with equal hashes download once.
 */
namespace IsoDungeons.Launcher;

internal sealed record ManifestFile(string Path, long Size, string Sha256, bool Executable);
