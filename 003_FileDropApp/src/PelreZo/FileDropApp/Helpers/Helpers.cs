using System.Security.Cryptography;

namespace PelreZo.FileDropApp.Helpers;

/// <summary>
/// The rule passwords must meet
/// </summary>
public static class PasswordHelper
{
    private const int MinimumLength = 8;

    public static Result<bool> MeetsRequirements(string password)
        => password.Length >= MinimumLength ? true : Result<bool>.Fail($"Password must be at least {MinimumLength} characters.");

    /// <summary>
    /// Generates a random password that meets the rule
    /// </summary>
    public static string GeneratePassword()
        => RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789", 16);
}

public static class FileOpenHelper
{
    /// <summary>
    /// Opens a file to read while others may still write, move or delete it
    /// </summary>
    public static FileStream OpenRead_NoLocks(string path)
        => new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
}
