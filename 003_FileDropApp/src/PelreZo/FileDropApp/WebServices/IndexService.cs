/*
 * Renders the home page at "/" for a signed-in user and sends anyone without a user to /login. It
 * collects the user's name, picture and tokens, the custom CSS link, a fresh antiforgery request
 * token and an HTML list of flows. It then fills the index view through Render.
 */
using System.Net;
using Microsoft.AspNetCore.Antiforgery;
using PelreZo.Services;
using PelreZo.Services.FileDropServices;
using PelreZo.Shared.Models;

namespace PelreZo.FileDropApp.WebServices;

/// <summary>
/// Serves the home page: the user, their tokens and the FileDrop flows
/// </summary>
public class IndexService : ViewService
{
    private readonly ILogger Logger;

    public IndexService(WebApplication app, ILogger logger)
    {
        Logger = logger;
        app.MapGet("/", Index);
    }

    private async Task<IResult> Index(IAntiforgery antiforgery, HttpContext context)
    {
        var user = await context.GetUser();
        if (user == null)
            return Results.Redirect("/login");

        // Only flows of the FileDrop type are listed. Each becomes a link to /flow/{Uid} followed
        // by its token cost; a flow without FileDropOptions shows 0 tokens. The flow name is
        // HTML-encoded here because the list is built as ready markup.
        var flows = (await ServiceLoader.Load<FlowService>().GetAllAsync()).Where(x => x.Type == FlowType.FileDrop);
        var content = Render("index", new
        {
            Name = user.DisplayName.EmptyAsNull() ?? user.Name,
            Picture = user.PictureBase64,
            user.Tokens,
            Css = await GetCss(ServiceLoader.Load<FileDropSettingsService>().Get()),
            Token = antiforgery.GetAndStoreTokens(context).RequestToken,
            Flows = string.Concat(flows.Select(x =>
                $"<li><a href=\"/flow/{x.Uid}\">{WebUtility.HtmlEncode(x.Name)}</a> ({x.FileDropOptions?.Tokens ?? 0} tokens)</li>"))
        });
        return Results.Content(content, "text/html");
    }
}
