/*
 * Computes a file's SHA-256 as lowercase hex, reading it asynchronously through a 1 MiB buffer, so
 * it compares as text with a checksum string.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace IsoDungeons.Launcher;

internal static class Hashing
{
    public static async Task<string> File(string path, CancellationToken cancel = default)
    {
        await using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.Asynchronous);
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, cancel));
    }
}
