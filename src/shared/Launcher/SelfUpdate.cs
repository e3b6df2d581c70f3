namespace IsoDungeons.Launcher;

internal static partial class SelfUpdate
{
}
