using PelreZo.Common;
using PelreZo.ServerShared.Models;
using PelreZo.Shared.Models;

namespace PelreZo.Managers;

/// <summary>
/// Which library files to get
/// </summary>
public class LibraryFileFilter
{
    public Guid? FileDropUserUid { get; set; }
    public Guid? FileDropFlowUid { get; set; }
    public FileStatus? Status { get; set; }

    /// <summary>
    /// The most files to get
    /// </summary>
    public int Rows { get; set; }
}

/// <summary>
/// Manages the library files
/// </summary>
public class LibraryFileManager
{
    /// <summary>
    /// Gets the files that match the filter, newest first
    /// </summary>
    public Task<List<LibraryFile>> GetAll(LibraryFileFilter filter)
        => Task.FromResult(JsonStore.LibraryFiles.Read()
            .Where(x => filter.FileDropUserUid == null || x.Additional?.FileDropUserUid == filter.FileDropUserUid)
            .Where(x => filter.FileDropFlowUid == null || x.Additional?.FileDropFlowUid == filter.FileDropFlowUid)
            .Where(x => filter.Status == null || x.Status == filter.Status)
            .OrderByDescending(x => x.DateCreated)
            .Take(filter.Rows)
            .ToList());
}

/// <summary>
/// Manages the FileDrop settings
/// </summary>
public class FileDropSettingsManager
{
    /// <summary>
    /// Creates the settings file with the defaults on first run
    /// </summary>
    public static Task Initialize()
    {
        if (JsonStore.Settings.Exists == false)
            JsonStore.Settings.Write(new FileDropSettings
            {
                DateCreated = DateTime.UtcNow,
                DateModified = DateTime.UtcNow,
                CustomPort = 5080,
                NewUserTokens = 10,
                SessionExpireInMinutes = 60,
                AllowRegistrations = true,
                RequireEmailVerification = true
            });
        return Task.CompletedTask;
    }

    public FileDropSettings Get() => JsonStore.Settings.Read();

    public Task Update(FileDropSettings model, AuditDetails? auditDetails)
    {
        model.DateModified = DateTime.UtcNow;
        JsonStore.Settings.Write(model);
        return Task.CompletedTask;
    }
}

/// <summary>
/// Manages the file drop users
/// </summary>
public class FileDropUserManager
{
    private const string UserLimitReached = "Cannot create any more users.";

    public Task<List<FileDropUser>> GetAll() => Task.FromResult(JsonStore.Users.Read());

    public Task<FileDropUser?> GetByUid(Guid uid)
        => Task.FromResult(JsonStore.Users.Read().FirstOrDefault(x => x.Uid == uid));

    public Task<FileDropUser?> GetByEmail(string email)
        => Task.FromResult(JsonStore.Users.Read().FirstOrDefault(x => x.Name.Equals(email, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Gets the user of a provider, creating it while there are fewer than maxUsers users
    /// </summary>
    public Task<Result<FileDropUser>> GetOrCreateLocalUser(string provider, string providerUid, string email, string name,
        int tokens, int maxUsers, AuditDetails? auditDetails)
        => Task.FromResult(JsonStore.Users.Change<Result<FileDropUser>>(users =>
        {
            var user = users.FirstOrDefault(x => x.Provider.Equals(provider, StringComparison.OrdinalIgnoreCase)
                                                 && x.ProviderUid == providerUid);
            if (user != null)
                return user;
            if (users.Count >= maxUsers)
                return Result<FileDropUser>.Fail(UserLimitReached);
            user = new FileDropUser
            {
                Uid = Guid.NewGuid(),
                Name = email,
                DisplayName = name,
                Provider = provider,
                ProviderUid = providerUid,
                Enabled = true,
                Tokens = tokens,
                LastAutoTokensUtc = DateTime.UtcNow
            };
            users.Add(user);
            return user;
        }));

    /// <summary>
    /// Adds a user while there are fewer than maxUsers users
    /// </summary>
    public Task<Result<bool>> AddUser(FileDropUser user, int maxUsers)
        => Task.FromResult(JsonStore.Users.Change<Result<bool>>(users =>
        {
            if (users.Count >= maxUsers)
                return Result<bool>.Fail(UserLimitReached);
            users.Add(user);
            return true;
        }));

    /// <summary>
    /// Gives tokens to a user
    /// </summary>
    /// <returns>the user's new total</returns>
    public Task<int> GiveTokens(Guid uid, int tokens)
        => Task.FromResult(JsonStore.Users.Change(users => users.First(x => x.Uid == uid).Tokens += tokens));

    /// <summary>
    /// Sets a user's tokens, recording the time when they are the automatic tokens
    /// </summary>
    public Task SetTokens(Guid uid, int tokens, bool autoTokens = false)
    {
        JsonStore.Users.Change(users =>
        {
            var user = users.First(x => x.Uid == uid);
            user.Tokens = tokens;
            if (autoTokens)
                user.LastAutoTokensUtc = DateTime.UtcNow;
            return user;
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Takes tokens from a user that has enough
    /// </summary>
    /// <returns>the user's new balance</returns>
    public Task<Result<int>> TakeTokens(Guid uid, int tokens)
        => Task.FromResult(JsonStore.Users.Change<Result<int>>(users =>
        {
            var user = users.FirstOrDefault(x => x.Uid == uid);
            if (user == null)
                return Result<int>.Fail("User not found.");
            if (user.Tokens < tokens)
                return Result<int>.Fail("Not enough tokens.");
            return user.Tokens -= tokens;
        }));

    public Task Delete(Guid[] uids, AuditDetails? auditDetails)
    {
        JsonStore.Users.Change(users => users.RemoveAll(x => uids.Contains(x.Uid)));
        return Task.CompletedTask;
    }

    public async Task<string> GetEmail(Guid uid) => (await GetByUid(uid))?.Name ?? string.Empty;

    public Task<int> GetCount() => Task.FromResult(JsonStore.Users.Read().Count);

    /// <summary>
    /// Stores a user's changes
    /// </summary>
    /// <param name="updateTokens">false keeps the stored tokens, which may have changed since the user was read</param>
    public Task Update(FileDropUser user, AuditDetails? auditDetails, bool updateTokens)
    {
        JsonStore.Users.Change(users =>
        {
            int index = users.FindIndex(x => x.Uid == user.Uid);
            if (index < 0)
                return false;
            if (updateTokens == false)
                user.Tokens = users[index].Tokens;
            users[index] = user;
            return true;
        });
        return Task.CompletedTask;
    }
}
