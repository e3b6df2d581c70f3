/*
 * Immutable record grouping four strings: a version, a tag, a build and a manifest.
 */
namespace IsoDungeons.Launcher;

internal sealed record Latest(string Version, string Tag, string Build, string Manifest);
