using System.Text.Json;

namespace Launcher.Infrastructure;

/// <summary>Reads and atomically writes the launcher's JSON files.</summary>
internal static class JsonFile
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    /// <summary>The file in the launcher's data directory.</summary>
    public static string InDataDirectory(string fileName) =>
        Path.Combine(LauncherProductProfile.Current.DataDirectory, fileName);

    /// <summary>Reads the file; a missing or invalid file gives null. Other IO errors propagate.</summary>
    public static T? Read<T>(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            return JsonSerializer.Deserialize<T>(stream, Options);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException or JsonException)
        {
            return default;
        }
    }

    /// <inheritdoc cref="Read{T}(string)"/>
    public static async Task<T?> ReadAsync<T>(string path, CancellationToken ct)
    {
        try
        {
            await using var stream = File.OpenRead(path);
            return await JsonSerializer.DeserializeAsync<T>(stream, Options, ct);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException or JsonException)
        {
            return default;
        }
    }

    /// <summary>
    /// Writes to a unique "&lt;path&gt;.&lt;random&gt;.tmp" file and moves it over the target, so
    /// readers never see a half-written file. The temp file is removed if writing fails.
    /// </summary>
    public static void Write<T>(string path, T value)
    {
        var temp = TempPathFor(path);
        try
        {
            using (var stream = File.Create(temp))
            {
                JsonSerializer.Serialize(stream, value, Options);
            }

            File.Move(temp, path, overwrite: true);
        }
        catch
        {
            File.Delete(temp);
            throw;
        }
    }

    /// <inheritdoc cref="Write{T}(string, T)"/>
    public static async Task WriteAsync<T>(string path, T value, CancellationToken ct)
    {
        var temp = TempPathFor(path);
        try
        {
            await using (var stream = File.Create(temp))
            {
                await JsonSerializer.SerializeAsync(stream, value, Options, ct);
            }

            File.Move(temp, path, overwrite: true);
        }
        catch
        {
            File.Delete(temp);
            throw;
        }
    }

    private static string TempPathFor(string path) => $"{path}.{Guid.NewGuid():N}.tmp";
}
