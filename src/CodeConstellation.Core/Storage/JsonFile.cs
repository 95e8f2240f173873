using System.Text.Json;
using System.Text.Json.Serialization;

namespace CodeConstellation.Core.Storage;

/// <summary>Reads and writes one JSON file of the app's data folder; enums are stored by name.</summary>
internal static class JsonFile
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>The stored value, or null when the file does not exist yet.</summary>
    public static async Task<T?> ReadAsync<T>(string path)
    {
        if (!File.Exists(path))
            return default;
        await using var stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<T>(stream, Options);
    }

    public static async Task WriteAsync<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await using var stream = File.Create(path);
        await JsonSerializer.SerializeAsync(stream, value, Options);
    }
}
