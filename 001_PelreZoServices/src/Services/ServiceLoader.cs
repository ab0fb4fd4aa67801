using System.Collections.Concurrent;
using PelreZo.Common;

namespace PelreZo.Services;

/// <summary>
/// Gives the one shared instance of each service
/// </summary>
public static class ServiceLoader
{
    private static readonly ConcurrentDictionary<Type, object> Services = new();

    /// <summary>
    /// Loads a service, creating it on first use; an interface must have been registered first
    /// </summary>
    public static T Load<T>() => (T)Services.GetOrAdd(typeof(T), type => Activator.CreateInstance(type)!);

    /// <summary>
    /// Hands in the instance to load for a type, such as the class of an interface
    /// </summary>
    public static void Register<T>(T service) where T : notnull => Services[typeof(T)] = service;
}

/// <summary>
/// Sends e-mail
/// </summary>
public interface IEmailService
{
    Task<Result<bool>> Send(string[] to, string subject, string body, bool isHtml = false);
}

[Flags]
public enum Flags
{
    None = 0,
    FileDrop = 1
}

/// <summary>
/// What the licence allows
/// </summary>
public class License
{
    public Flags Flags { get; set; }

    /// <summary>
    /// The number of file drop users allowed
    /// </summary>
    public int FileDropUsers { get; set; }
}
