using System.Text.Json;
using System.Text.Json.Serialization;
using PelreZo.Helpers;
using PelreZo.Shared.Models;

namespace PelreZo.Managers;

/// <summary>
/// One kind of data kept as a JSON file in the data folder; each read and change holds a lock
/// shared by every store of that kind, so concurrent requests do not lose changes
/// </summary>
internal class JsonStore<T>(string fileName) where T : new()
{
    private static readonly object FileLock = new();

    private string FilePath => Path.Combine(DirectoryHelper.DataDirectory, fileName);

    public bool Exists => File.Exists(FilePath);

    public T Read()
    {
        lock (FileLock)
            return Exists ? JsonSerializer.Deserialize<T>(File.ReadAllText(FilePath), JsonStore.Options) ?? new() : new();
    }

    /// <summary>
    /// Reads the data, changes it and writes it back
    /// </summary>
    public TResult Change<TResult>(Func<T, TResult> change)
    {
        lock (FileLock)
        {
            var data = Read();
            var result = change(data);
            Write(data);
            return result;
        }
    }

    public void Write(T data)
    {
        lock (FileLock)
        {
            Directory.CreateDirectory(DirectoryHelper.DataDirectory);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(data, JsonStore.Options));
        }
    }
}

internal static class JsonStore
{
    internal static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    internal static readonly JsonStore<List<FileDropUser>> Users = new("FileDropUsers.json");
    internal static readonly JsonStore<List<LibraryFile>> LibraryFiles = new("LibraryFiles.json");
    internal static readonly JsonStore<List<Flow>> Flows = new("Flows.json");
    internal static readonly JsonStore<FileDropSettings> Settings = new("FileDropSettings.json");
}
