using System.Collections.Concurrent;
using System.Security.Cryptography;
using PelreZo.Common;
using PelreZo.Managers;
using PelreZo.Plugin;
using PelreZo.Shared;
using PelreZo.Shared.Models;
using PelreZo.ServerShared.Services;
using System.Security.Claims;
using System.Threading.Tasks;
using PelreZo.Helpers;
using PelreZo.ServerShared.Models;

namespace PelreZo.Services.FileDropServices;

/// <summary>
/// Service for file drop users
/// </summary>
public class FileDropUserService
{
    /// <summary>
    /// The claim type that marks a file drop user
    /// </summary>
    internal const string Claim_PelreZoFileDrop = "PelreZoFileDrop";

    private FileDropUserManager manager = new FileDropUserManager();

    /// <summary>
    /// Gets all file drop users
    /// </summary>
    /// <returns>a list of all the fileDrop users</returns>
    public async Task<List<FileDropUser>> GetAll() => await manager.GetAll();

    /// <summary>
    /// Gets a file drop user by UID
    /// </summary>
    /// <param name="uid">the UID of the user</param>
    /// <returns>the file drop user</returns>
    public async Task<FileDropUser> GetByUid(Guid uid) => await manager.GetByUid(uid);
    /// <summary>
    /// Gets a file drop user by email
    /// </summary>
    /// <param name="email">the email of the user</param>
    /// <returns>the file drop user</returns>
    public async Task<FileDropUser> GetByEmail(string email) => await manager.GetByEmail(email);

    /// <summary>
    /// Gets or creates a FileDrop user
    /// </summary>
    /// <param name="provider">the provider the user belongs to</param>
    /// <param name="providerUid">the UID of the provider</param>
    /// <param name="email">the email of the user</param>
    /// <param name="name">the name of the user</param>
    /// <param name="tokens">the tokens the user should have</param>
    /// <param name="auditDetails">The audit details</param>
    /// <returns>a result indicating of the login is successful, if success will be the FileDropUser</returns>
    public async Task<Result<FileDropUser>> GetOrCreateLocalUser(string provider, string providerUid, string email, string name, int tokens, AuditDetails auditDetails = null)
        => await manager.GetOrCreateLocalUser(provider, providerUid, email, name, tokens, GetMaxUsers(), auditDetails);

    /// <summary>
    /// With no FileDrop flag on the license the limit is 0, which makes the check in ValidateLogin
    /// fail every login whenever at least one user exists, and is passed on as the limit for
    /// creating users.
    /// </summary>
    private int GetMaxUsers() {
        var license = ServiceLoader.Load<LicenseService>().GetLicense(); 
        if(license.Flags.HasFlag(Flags.FileDrop) == false)
            return 0; // no licensed users
        return license.FileDropUsers;
    }

    /// <summary>
    /// Gets a FileDrop user
    /// </summary>
    /// <param name="principal">the Claims from a logged in user</param>
    /// <returns>a result indicating of the login is successful, if success will be the FileDropUser</returns>
    public async Task<Result<FileDropUser>> Get(ClaimsPrincipal principal)
    {
        // Only principals carrying the file drop claim are accepted, so a signed-in user without
        // it is rejected even when the identifier is valid.
        if (principal?.Claims?.Any(x => x.Type == Claim_PelreZoFileDrop) != true)
            return Result<FileDropUser>.Fail("Invalid principal");

        // The user UID is read from the standard name identifier claim and must parse as a Guid.
        string uid = principal?.Claims?.FirstOrDefault(x =>
                             x.Type == "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")
                         ?.Value ?? string.Empty;

        if (string.IsNullOrWhiteSpace(uid) || Guid.TryParse(uid, out Guid guidUid) == false)
            return Result<FileDropUser>.Fail("Invalid uid");

        var user = await manager.GetByUid(guidUid);
        if (user == null)
            return Result<FileDropUser>.Fail("User not found");

        return user;
    }

    /// <summary>
    /// Give tokens to a user
    /// </summary>
    /// <param name="fileDropUserUid">the UID of the user</param>
    /// <param name="tokens">the tokens to give</param>
    /// <returns>an awaited task</returns>
    public async Task GiveTokens(Guid fileDropUserUid, int tokens)
    {
        // Listeners receive the new balance returned by the manager, not the amount given.
        var total = await manager.GiveTokens(fileDropUserUid, tokens);
        OnTokensUpdated?.Invoke(fileDropUserUid, total);
    }

    /// <summary>
    /// Set tokens to a user
    /// </summary>
    /// <param name="fileDropUserUid">the UID of the user</param>
    /// <param name="tokens">the tokens to give</param>
    /// <returns>an awaited task</returns>
    public async Task SetTokens(Guid fileDropUserUid, int tokens, bool autoTokens = false)
    {
        await manager.SetTokens(fileDropUserUid, tokens, autoTokens: autoTokens);
        // Here the set value itself is the new balance, so it is passed straight to listeners.
        OnTokensUpdated?.Invoke(fileDropUserUid, tokens);
    }
    
    public delegate void TokensUpdated(Guid fileDropUserUid, int totalTokens);
    
    public event TokensUpdated OnTokensUpdated;

    /// <summary>
    /// Attempt to take tokens
    /// </summary>
    /// <param name="fileDropUserUid">the UID of the user</param>
    /// <param name="tokens">the tokens to take</param>
    /// <returns>an awaited task</returns>
    public async Task<Result<int>> TakeTokens(Guid fileDropUserUid, int tokens)
    {
        var result = await manager.TakeTokens(fileDropUserUid, tokens);
        // On failure no event is raised and the manager's failure is returned unchanged.
        if (result.IsFailed)
            return result;
        OnTokensUpdated?.Invoke(fileDropUserUid, result.Value);
        return result.Value;
    }

    /// <summary>
    /// Deletes file drop users
    /// </summary>
    /// <param name="uids">the UIDs to delete</param>
    /// <param name="auditDetails">The audit details</param>
    /// <returns>an awaited task</returns>
    public async Task Delete(Guid[] uids, AuditDetails auditDetails)
    {
        await manager.Delete(uids, auditDetails);
    }

    /// <summary>
    /// Gets an email address from a user
    /// </summary>
    /// <param name="fduUid">the UID of the user</param>
    /// <returns>the email address</returns>
    public async Task<string> GetEmail(Guid fduUid)
        => await manager.GetEmail(fduUid);

    /// <summary>
    /// Get file drop user count
    /// </summary>
    /// <returns>total FileDropUsers</returns>
    public async Task<int> GetCount()
    {
        return await manager.GetCount();
    }

    /// <summary>
    /// In-memory per-user failure tracking: a static ConcurrentDictionary shared by all instances, so
    /// it resets on restart; concurrent failures of one user count on the same record under its lock.
    /// </summary>
    static ConcurrentDictionary<Guid, LoginAttempt> LoginAttempts = new();

    class LoginAttempt
    {
        public int Attempt { get; set; }
        public DateTime LockedOutUntilUtc { get; set; }
        public DateTime LastAttemptUtc { get; set; }
    }

    /// <summary>
    /// Validates a login and returns the roles belonging to the user
    /// </summary>
    /// <param name="email">the email address of the user</param>
    /// <param name="password">the user password</param>
    /// <param name="ipAddress">the IP address the user is logging in from</param>
    /// <returns>a result indicating of the login is successful, if success will be the FileDropUser</returns>
    public async Task<Result<FileDropUser>> ValidateLogin(string email, string password, string ipAddress)
    {
        var allUsers = await GetAll();
        // The lookup matches the stored Name against the email case-insensitively and accepts only
        // Forms users; an unknown email or another provider gets the same message as a wrong
        // password.
        var user = allUsers.FirstOrDefault(x => x.Name.Equals(email, StringComparison.OrdinalIgnoreCase));
        if (user?.Provider != "Forms")
            return Result<FileDropUser>.Fail("Invalid email address or password.");
        if (user.Enabled == false)
            return Result<FileDropUser>.Fail("User disabled.");

        var maxUsers = GetMaxUsers();

        // Users beyond the licensed count, by their position in the GetAll order, cannot log in;
        // with 5 users and a limit of 3, the users at index 3 and 4 are refused.
        if (allUsers.Count > maxUsers && allUsers.IndexOf(user) >= maxUsers)
            return Result<FileDropUser>.Fail("Exceeded licensed users.");

        // this helps prevent bad actors spamming logins
        LoginAttempts.TryGetValue(user.Uid, out var attempt);
        // While locked out, the password is not checked at all, so even a correct password fails.
        if((attempt?.LockedOutUntilUtc ?? DateTime.MinValue) > DateTime.UtcNow)
            return Result<FileDropUser>.Fail("You are currently locked out due to too many failed login attempts.");
        
        // password is not correct, record the failed login attempt and return invalid
        if (BCrypt.Net.BCrypt.Verify(password, user.PasswordHash,
                false, BCrypt.Net.HashType.SHA384) == false)
        {
            attempt ??= LoginAttempts.GetOrAdd(user.Uid, _ => new LoginAttempt());

            int resetMinutes = 20;
            lock (attempt)
            {
                // A failure more than 20 minutes after the previous one restarts the count, so only
                // failures close together add up to a lockout.
                if (attempt.LastAttemptUtc < DateTime.UtcNow.AddMinutes(0 - resetMinutes))
                    attempt.Attempt = 0; // they have waiting the reset time, reset it
                    

                attempt.Attempt++;
                attempt.LastAttemptUtc = DateTime.UtcNow;
                int lockOutAttempts = 10;
                // The 10th close failure sets a 20-minute lockout; every further failure during that
                // window extends it by resetting the time.
                if (attempt.Attempt >= lockOutAttempts)
                {
                    attempt.LockedOutUntilUtc = DateTime.UtcNow.AddMinutes(resetMinutes);
                }
            }

            LoginAttempts[user.Uid] = attempt;
            return Result<FileDropUser>.Fail("Invalid email address or password.");
        }

        // A successful login clears the record, so earlier failures do not carry over.
        if (attempt != null)
            LoginAttempts.TryRemove(user.Uid, out _);

        return user;
    }

    /// <summary>
    /// Handles a forgot password for a user
    /// </summary>
    /// <param name="email">The email address of the user</param>
    /// <returns>an awaited task</returns>
    public async Task ForgotPassword(string email)
    {
        var user = await GetByEmail(email);
        // For Forms users the method does nothing further, so it completes the same way whether or
        // not the account exists.
        if (user?.Provider != "Forms")
            return;
    }

    /// <summary>
    /// Changes a password
    /// </summary>
    /// <param name="user">the FileDrop user</param>
    /// <param name="oldPassword">the old user password</param>
    /// <param name="newPassword">the new user password</param>
    /// <returns>true if the password was changed</returns>
    public async Task<bool> ChangePassword(FileDropUser user, string oldPassword, string newPassword)
    {
        // The old password is verified with SHA384 pre-hashing, while the new hash below is made
        // with the default HashPassword; the two settings must match for the new password to
        // verify at the next login.
        if (BCrypt.Net.BCrypt.Verify(oldPassword, user.PasswordHash,
                false, BCrypt.Net.HashType.SHA384) == false)
            return false;
        
        user.PasswordHash = BCrypt.Net.BCrypt.HashPassword(newPassword);
        await manager.Update(user, null, false);
        return true;
    }

    /// <summary>
    /// Resets a user password
    /// </summary>
    /// <param name="uid">the user UID</param>
    /// <param name="newPassword">the new user password</param>
    /// <returns>true if the password was changed</returns>
    public async Task<Result<bool>> ResetPassword(Guid uid, string newPassword)
    {
        // The hash is computed before the user lookup, so a non-Forms or unknown UID still costs
        // one hashing pass before failing.
        var hash = BCrypt.Net.BCrypt.HashPassword(newPassword);
        var user = await this.GetByUid(uid);
        if (user?.Provider != "Forms")
            return Result<bool>.Fail("Invalid user.");

        user.PasswordHash = hash;
        await manager.Update(user, null, false);
        return true;
    }

    /// <summary>
    /// Updates a user
    /// </summary>
    /// <param name="user">the FileDrop user to update</param>
    /// <param name="auditDetails">The audit details</param>
    /// <returns>an awaited task</returns>
    public async Task Update(FileDropUser user, AuditDetails auditDetails = null)
    {
        await manager.Update(user, auditDetails, false);
    }

    /// <summary>
    /// Registers a user using forms auth
    /// </summary>
    /// <param name="email">the email</param>
    /// <param name="password">the password</param>
    /// <returns>true if successfully registered, otherwise false.  On failure will return a reason</returns>
    public async Task<Result<bool>> RegisterFormsUser(string email, string password)
    {
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
            return Result<bool>.Fail($"Invalid email or password.");
        
        // The duplicate check goes by email only; AddUser also receives the licensed limit, so
        // registration can still fail there.
        FileDropUser existing = await GetByEmail(email);
        if (existing != null)
            return Result<bool>.Fail($"Email registered to an existing user.");

        // New users start with the configured NewUserTokens, and LastAutoTokensUtc is set to now
        // so the automatic token timing starts from registration.
        var settings = ServiceLoader.Load<FileDropSettingsService>().Get();

        var user = new FileDropUser()
        {
            Provider = "Forms",
            Name = email,
            Enabled = true,
            DisplayName = string.Empty,
            Uid = Guid.NewGuid(),
            PasswordHash = BCrypt.Net.BCrypt.HashPassword(password),
            Tokens = settings.NewUserTokens,
            ProviderUid = email,
            LastAutoTokensUtc = DateTime.UtcNow
        };

        var result = await manager.AddUser(user, maxUsers: GetMaxUsers());
        if (result.Failed(out var failureReason))
            return Result<bool>.Fail(failureReason);

        return true;
    }
    
}
