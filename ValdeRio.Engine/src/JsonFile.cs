using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValdeRio.Engine;

/// <summary>
/// How the configuration and the manifest are kept on disk, so both read and write their JSON the
/// same way.
/// </summary>
internal static class JsonFile
{
    /// <summary>
    /// Enums are written by name so a person can read and edit the file. Objects are filled in
    /// rather than replaced, so dictionaries keep the case-insensitive comparers the models give them.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
        PreferredObjectCreationHandling = JsonObjectCreationHandling.Populate,
    };

    /// <summary>The file's contents, or null when there is no file yet.</summary>
    public static async Task<T?> ReadAsync<T>(string path, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(path))
        {
            return default;
        }

        await using var stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<T>(stream, Options, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes a temporary file beside the target and then replaces the target with it, so a crash
    /// mid-write never leaves a half-written file behind.
    /// </summary>
    public static async Task WriteAsync<T>(string path, T value, CancellationToken cancellationToken = default)
    {
        var temporary = path + ".tmp";
        await using (var stream = File.Create(temporary))
        {
            await JsonSerializer.SerializeAsync(stream, value, Options, cancellationToken).ConfigureAwait(false);
        }

        File.Move(temporary, path, overwrite: true);
    }

    /// <summary>A deep copy through the file's own form.</summary>
    public static T Copy<T>(T value) =>
        JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value, Options), Options)!;
}
