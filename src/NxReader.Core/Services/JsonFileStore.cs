/*
 * Base class for stores that keep one JSON file per key in a subfolder of the data directory.
 * Reads deserialize a whole file, and writes serialize the whole value to a temporary file that
 * then replaces the target. Only the work a subclass wraps in LockedAsync runs one at a time per
 * store instance.
 */
using System.Text.Json;

namespace NxReader.Core.Services;

/// <summary>A folder of JSON files under <see cref="NxReaderOptions.DataDirectory"/>, one per key, written whole.</summary>
public abstract class JsonFileStore
{
    private readonly string _folder;
    private readonly SemaphoreSlim _lock = new(1, 1);

    protected JsonFileStore(NxReaderOptions options, string folder)
        => _folder = Path.Combine(options.DataDirectory, folder);

    /// <summary>
    /// The key is escaped for the file name; for example, "a#b" becomes "a%23b.json".
    /// </summary>
    protected string PathOf(string key) => Path.Combine(_folder, Uri.EscapeDataString(key) + ".json");

    protected async Task<T?> ReadAsync<T>(string key)
    {
        var path = PathOf(key);
        // A missing file gives default, which is null for reference types.
        if (!File.Exists(path))
            return default;
        await using var stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<T>(stream);
    }

    protected async Task WriteAsync<T>(string key, T value)
    {
        Directory.CreateDirectory(_folder);
        var path = PathOf(key);
        var temp = path + ".tmp";
        await using (var stream = File.Create(temp))
            await JsonSerializer.SerializeAsync(stream, value);
        // The target is replaced only after the temporary file has been completely written and
        // closed.
        File.Move(temp, path, overwrite: true);
    }

    protected void Delete(string key) => File.Delete(PathOf(key));

    /// <summary>Runs a read-modify-write of the store's files one at a time.</summary>
    protected async Task LockedAsync(Func<Task> action)
    {
        // A single semaphore per store instance, so only calls through this method exclude one
        // another.
        await _lock.WaitAsync();
        try
        {
            await action();
        }
        finally
        {
            _lock.Release();
        }
    }
}
