using PelreZo.Common;
using PelreZo.Services;
using PelreZo.Services.FileDropServices;
using PelreZo.Shared.Models;
using Microsoft.JSInterop;

namespace PelreZo.FileDropApp;

/// <summary>
/// Extension methods
/// </summary>
public static class FileDropExtensions
{
    /// <summary>
    /// Gets the FileDrop user
    /// </summary>
    /// <param name="context">the HTTP context</param>
    /// <returns>the user</returns>
    public static async Task<FileDropUser?> GetUser(this HttpContext context)
    {
        if (context.User == null || context.User.Identity?.IsAuthenticated != true)
            return null;

        var service = ServiceLoader.Load<FileDropUserService>();
        var userResult = await service.Get(context.User);
        // Any lookup failure is treated as having no user, and the failure message is discarded.
        if (userResult.Failed(out string _))
            return null;

        return userResult.Value;
    }

    /// <summary>
    /// Logs a toast from JS
    /// </summary>
    /// <param name="jsRuntime">the JS runtime</param>
    /// <param name="logType">the log type of toast</param>
    /// <param name="title">the toast title</param>
    /// <param name="message">the toast message</param>
    public static async Task Toast(this IJSRuntime jsRuntime, LogType logType, string title, string message)
    {
        // The enum name is lower-cased before it reaches the script function.
        await jsRuntime.InvokeVoidAsync("window.showToast", logType.ToString().ToLowerInvariant(), title, message);
    }

    /// <summary>
    /// Gets the actual IP of the client on the Request
    /// </summary>
    /// <param name="Request">the request</param>
    /// <returns>the IP of the client</returns>
    public static string GetActualIP(this HttpRequest Request)
    {

        try
        {
            // The array order sets precedence. The first header with a non-empty leading entry
            // wins.
            string[] headerNames = new[]
            {
                "True-Client-IP",        // Cloudflare, Akamai
                "CF-Connecting-IP",      // Cloudflare
                "X-Forwarded-For",
            };
            foreach (var header in headerNames)
            {
                if (Request.Headers.ContainsKey(header) && !string.IsNullOrEmpty(Request.Headers[header]))
                {
                    string? ip = Request.Headers[header].FirstOrDefault()?.Split(',', StringSplitOptions.RemoveEmptyEntries)?.FirstOrDefault();
                    if(string.IsNullOrEmpty(ip) == false)
                        return ip;
                }
            }

            // When none of the headers are present, the socket address is used, or an empty string
            // if it is unknown.
            return Request.HttpContext.Connection.RemoteIpAddress?.ToString() ?? string.Empty;
        }
        catch(Exception) { }
        // Any exception while reading headers also yields an empty string.
        return string.Empty;
    }
}
