/*
 * Reads and writes module JSON files with one shared options instance, so reading and writing use
 * the same camelCase names and null handling.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GoldBox.Data.Module;

/// <summary>
/// Shared JSON policy for user-owned module overlays.
///
/// Hand-edited files are allowed to carry comments and trailing commas.
/// </summary>
public static class ModuleJson
{
    public static JsonSerializerOptions Options { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented        = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    public static T Read<T>(string path)
    {
        string json = File.ReadAllText(path);
        // A file holding the JSON literal null deserializes to null and is reported as a
        // FormatException naming the path.
        return JsonSerializer.Deserialize<T>(json, Options)
            ?? throw new FormatException(path + ": empty JSON");
    }

    public static void Write<T>(string path, T value)
    {
        // Parent directories are created first, so writing into a new folder does not fail.
        string? directory = Path.GetDirectoryName(Path.GetFullPath(path));
        if (directory is not null) Directory.CreateDirectory(directory);
        File.WriteAllText(path, JsonSerializer.Serialize(value, Options) + "\n");
    }
}
