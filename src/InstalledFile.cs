namespace IsoDungeons.Launcher;

internal sealed record InstalledFile(long Size, long Modified, string Sha256)
{
    public long Size         { get; init; } = Size;
    public long Modified     { get; init; } = Modified;
    public string Sha256     { get; init; } = Sha256;
}
