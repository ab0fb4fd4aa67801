using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using PelreZo.Helpers;
using PelreZo.Managers;
using PelreZo.Shared.Models;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelreZo.Tests;

/// <summary>
/// Every test works in one temp base folder, set before any test runs
/// </summary>
public static class TestEnvironment
{
    [ModuleInitializer]
    internal static void Initialize()
    {
        DirectoryHelper.BaseDirectory = Path.Combine(Path.GetTempPath(), "pelrezo-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(DirectoryHelper.BaseDirectory);
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Puts a user in the store through the manager, as one from a licensed past
    /// </summary>
    public static FileDropUser AddUser(string provider = "Forms", bool enabled = true, int tokens = 10, string password = "old-password")
    {
        string email = $"user{Guid.NewGuid():N}@gmail.com";
        var user = new FileDropUser
        {
            Uid = Guid.NewGuid(),
            Name = email,
            DisplayName = "Test User",
            Provider = provider,
            ProviderUid = email,
            Enabled = enabled,
            Tokens = tokens,
            PasswordHash = BCrypt.Net.BCrypt.HashPassword(password)
        };
        new FileDropUserManager().AddUser(user, maxUsers: int.MaxValue).Wait();
        return user;
    }
}
