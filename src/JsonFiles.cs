using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace IsoDungeons.Launcher;

/// <summary>The launcher's JSON, on disk and from the server, camelCase and source-generated so that nothing is left to reflection.</summary>
[JsonSourceGenerationOptions(JsonSerializerDefaults.Web, WriteIndented = true)]
[JsonSerializable(typeof(Settings))]
[JsonSerializable(typeof(Installed))]
[JsonSerializable(typeof(Latest))]
[JsonSerializable(typeof(Manifest))]
[JsonSerializable(typeof(LauncherRelease))]
internal sealed partial class JsonFiles : JsonSerializerContext
{
    /// <summary>The file read, or null when there is none yet.</summary>
    public static T? Load<T>(string path, JsonTypeInfo<T> type) where T : class
    {
        if (!File.Exists(path))
            return null;
        using FileStream file = File.OpenRead(path);
        // A file containing just null also yields null, which callers treat like a missing file.
        return JsonSerializer.Deserialize(file, type);
    }

    /// <summary>Writes next to the file and then moves over it, so that a launcher cut off halfway leaves the old file whole.</summary>
    public static void Save<T>(string path, T value, JsonTypeInfo<T> type)
    {
        // WriteAllBytes overwrites a ".new" file left by an earlier cut-off save.
        string next = path + ".new";
        File.WriteAllBytes(next, JsonSerializer.SerializeToUtf8Bytes(value, type));
        // Overwrite is needed because the old file usually exists.
        File.Move(next, path, true);
    }
}
