namespace IsoDungeons.Launcher;

internal sealed record LauncherFile(string Path, long Size, string Sha256)
{
    public string Path { get; init; } = Path;
    public long Size { get; init; } = Size;
    public string Sha256 { get; init; } = Sha256;
}
