/*
 * Lists a build's files; Install downloads them under Commit and then records Commit and Version.
 */
namespace IsoDungeons.Launcher;

internal sealed record Manifest(string Version, string Commit, string Platform, List<ManifestFile> Files);
