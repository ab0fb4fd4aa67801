using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;

namespace PelreZo.FileDropApp.WebServices;

/// <summary>
/// Service that serves the custom CSS configured in the settings
/// </summary>
public class CustomService : ViewService
{
    private readonly ILogger Logger;
    /// <summary>
    /// Constructs the service and registers the custom CSS route
    /// </summary>
    /// <param name="app">the web application the HTTP requests will call</param>
    /// <param name="logger">The logger</param>
    public CustomService(WebApplication app, ILogger logger)
    {
        Logger = logger;
        // The timestamp segment only varies the URL so each settings change gets a new address;
        // the handler never reads its value.
        app.MapGet("/custom/css/{timestamp}", CustomCss);
    }
    private async Task<IResult> CustomCss(HttpContext context,[FromRoute] long timestamp)
    {
        var service = Services.ServiceLoader.Load<PelreZo.Services.FileDropServices.FileDropSettingsService>();
        var settings = service.Get();
        // Prevent caching of dynamically generated CSS
        context.Response.Headers["Cache-Control"] = "no-store, no-cache, must-revalidate, max-age=0";
        context.Response.Headers["Pragma"] = "no-cache";
        context.Response.Headers["Expires"] = "0";
        
        return Results.Content(settings.CustomCss, "text/css");
    }
}
