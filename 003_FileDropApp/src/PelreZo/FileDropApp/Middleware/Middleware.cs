using System.Diagnostics;
using Microsoft.AspNetCore.Authentication;

namespace PelreZo.FileDropApp.Middleware;

/// <summary>
/// Logs each request with its status and time
/// </summary>
public class LoggingMiddleware(RequestDelegate next)
{
    public async Task InvokeAsync(HttpContext context)
    {
        var timer = Stopwatch.StartNew();
        await next(context);
        FileDropWebService.Logger.DLog($"{context.Request.Method} {context.Request.Path} {context.Response.StatusCode} {timer.ElapsedMilliseconds}ms");
    }
}

/// <summary>
/// Signs out a signed-in principal whose FileDrop user is gone or disabled and sends it to the login page
/// </summary>
public class UserValidationMiddleware(RequestDelegate next)
{
    public async Task InvokeAsync(HttpContext context)
    {
        if (context.User.Identity?.IsAuthenticated == true && FileDropWebService.IsAllowedPath(context.Request.Path) == false)
        {
            var user = await context.GetUser();
            if (user?.Enabled != true)
            {
                await context.SignOutAsync();
                context.Response.Redirect("/login");
                return;
            }
        }
        await next(context);
    }
}
