using PelreZo.FileDropApp;

/// <summary>
/// Middleware to disable caching for JavaScript, CSS, and specific HTML files.
/// </summary>
public class DisableCacheMiddleware
{
    private readonly RequestDelegate _next;

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="next">next delegate to call</param>
    public DisableCacheMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    /// <summary>
    /// Middleware entry point, called by Kestrel
    /// </summary>
    /// <param name="context">the HTTP context</param>
    /// <returns>an awaited task</returns>
    public async Task InvokeAsync(HttpContext context)
    {
        FileDropWebService.Logger.ILog("Entering DisableCacheMiddleware");
        // Get the requested file path
        string path = context.Request.Path.ToString();

        // List of files that should not be cached
        if(path != "/scripts/htmx.min.js" &&
           path != "/scripts/sse.js" &&
           path != "/styles/fontawesome.css")
        {
        // The three listed paths are exact, case-sensitive matches and keep whatever caching
        // applies by default. Every other path ending in .js, .css or .html gets the no-cache
        // headers.
        if (path.EndsWith(".js") || path.EndsWith(".css") || path.EndsWith(".html"))
        {
                // Set headers to prevent caching
                context.Response.Headers["Cache-Control"] = "no-store, no-cache, must-revalidate, max-age=0";
                context.Response.Headers["Pragma"] = "no-cache";
                context.Response.Headers["Expires"] = "0";
        }
        }

        FileDropWebService.Logger.ILog("Exiting DisableCacheMiddleware");
        // Headers are set before passing on, because they become read-only once the response has
        // started.
        await _next(context);
    }
}
