using PelreZo.Managers;
using PelreZo.Shared.Models;

namespace PelreZo.Services;

/// <summary>
/// Service for library files
/// </summary>
public class LibraryFileService
{
    /// <summary>
    /// Raised after a file is updated, such as when its processing ends
    /// </summary>
    public event Action<LibraryFile>? OnUpdated;

    /// <summary>
    /// Inserts a file as it is, stamping its creation date
    /// </summary>
    public Task InsertDirectly(LibraryFile file)
    {
        file.DateCreated = DateTime.UtcNow;
        JsonStore.LibraryFiles.Change(files => { files.Add(file); return true; });
        return Task.CompletedTask;
    }

    public Task<LibraryFile?> Get(Guid uid)
        => Task.FromResult(JsonStore.LibraryFiles.Read().FirstOrDefault(x => x.Uid == uid));

    public Task Delete(Guid uid)
    {
        JsonStore.LibraryFiles.Change(files => files.RemoveAll(x => x.Uid == uid));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Stores the changes to a file
    /// </summary>
    public Task Update(LibraryFile file)
    {
        JsonStore.LibraryFiles.Change(files => files[files.FindIndex(x => x.Uid == file.Uid)] = file);
        OnUpdated?.Invoke(file);
        return Task.CompletedTask;
    }
}

/// <summary>
/// Service for flows, read from the hand-written Flows.json
/// </summary>
public class FlowService
{
    public Task<Flow?> GetByUidAsync(Guid uid)
        => Task.FromResult(JsonStore.Flows.Read().FirstOrDefault(x => x.Uid == uid));

    public Task<List<Flow>> GetAllAsync() => Task.FromResult(JsonStore.Flows.Read());
}
