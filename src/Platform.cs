namespace IsoDungeons.Launcher;

/// <summary>The operating system the launcher installs builds for, and the game's executable there.</summary>
internal sealed record Platform(string Name, string Executable)
{
    /// <summary>
    /// Always Windows here, whatever system the launcher actually runs on.
    /// </summary>
    public static Platform Current { get; } = new("windows", "IsoDungeons.exe");
}
