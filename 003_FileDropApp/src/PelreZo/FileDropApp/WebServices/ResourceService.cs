/*
 * Serves files from the Resources folder beside the app at /resource/{name}, with a content type
 * taken from the file's extension.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;

namespace PelreZo.FileDropApp.WebServices;

/// <summary>
/// Serves the app's own CSS and JavaScript from its Resources folder
/// </summary>
public class ResourceService
{
    private readonly ILogger Logger;
    private readonly FileExtensionContentTypeProvider contentTypes = new();

    public ResourceService(WebApplication app, ILogger logger)
    {
        Logger = logger;
        app.MapGet("/resource/{name}", Resource);
    }

    private IResult Resource([FromRoute] string name)
    {
        // Path.GetFileName keeps only what follows the last directory separator in name, and the
        // lookup is made under Resources with that part.
        string path = Path.Combine(AppContext.BaseDirectory, "Resources", Path.GetFileName(name));
        if (File.Exists(path) == false)
        {
            Logger.WLog($"Resource '{name}' not found");
            return Results.NotFound();
        }
        // For an unknown extension TryGetContentType leaves contentType null, and the file goes
        // out as application/octet-stream.
        contentTypes.TryGetContentType(path, out var contentType);
        return Results.File(path, contentType ?? "application/octet-stream");
    }
}
