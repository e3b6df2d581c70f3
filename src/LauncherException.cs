using System;

namespace IsoDungeons.Launcher;

/// <summary>A failure that's the player's to fix (the server, the Internet, a file in use) and gets said as plain words instead of a stack trace.</summary>
internal sealed class LauncherException(string message) : Exception(message);
